// Stand-in for the doorbell camera, a device that is not on this machine. It serves one still
// picture as the camera's raw 320x240 Bayer frame, and sends doorbell control messages typed on
// its standard input. Usage: Camera.exe picture [address [port]] (127.0.0.2 20000 by default).
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Camera
{
	class Program
	{
		const int ImgWidth = 320;
		const int ImgHeight = 240;
		const int ChunkSize = 4800;

		static Socket skt;
		static EndPoint monitor = new IPEndPoint(IPAddress.Loopback, 20000);

		static void Main(string[] args)
		{
			byte[] frame = ToFrame(new Bitmap(Image.FromFile(args[0]), ImgWidth, ImgHeight));
			IPAddress address = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.2");
			int port = args.Length > 2 ? int.Parse(args[2]) : 20000;

			skt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			skt.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
			skt.Bind(new IPEndPoint(address, port));
			Console.WriteLine("Camera at " + skt.LocalEndPoint + "; type a number to send a control message");

			Thread input = new Thread(ReadControls);
			input.IsBackground = true;
			input.Start();

			byte[] buffer = new byte[65536];
			while (true)
			{
				EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				int count = skt.ReceiveFrom(buffer, ref sender);
				if (count == 1 && buffer[0] == 0)
				{
					monitor = sender;
					Console.WriteLine("Request from " + sender);
					SendFrame(frame, sender);
				}
				else if (count == 1 && buffer[0] == 1)
					Console.WriteLine("Stop from " + sender);
				else
					Console.WriteLine("From " + sender + ": " + BitConverter.ToString(buffer, 0, count).Replace('-', ' '));
			}
		}

		/// <summary>One byte a pixel: red at even x and y, blue at odd x and y, green elsewhere.</summary>
		static byte[] ToFrame(Bitmap picture)
		{
			byte[] frame = new byte[ImgWidth * ImgHeight];
			for (int y = 0; y < ImgHeight; y++)
				for (int x = 0; x < ImgWidth; x++)
				{
					Color c = picture.GetPixel(x, y);
					frame[y * ImgWidth + x] = (x & 1) == 0 && (y & 1) == 0 ? c.R : (x & 1) == 1 && (y & 1) == 1 ? c.B : c.G;
				}
			return frame;
		}

		/// <summary>Each datagram holds a 4-byte little-endian offset, then the frame's bytes from there.</summary>
		static void SendFrame(byte[] frame, EndPoint to)
		{
			for (int off = 0; off < frame.Length; off += ChunkSize)
			{
				byte[] chunk = new byte[4 + ChunkSize];
				BitConverter.GetBytes(off).CopyTo(chunk, 0);
				Array.Copy(frame, off, chunk, 4, ChunkSize);
				skt.SendTo(chunk, to);
				Thread.Sleep(1);
			}
			Console.WriteLine("Sent a frame to " + to);
		}

		/// <summary>A number N on a line sends the control message FF FF FF FF N.</summary>
		static void ReadControls()
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				byte type;
				if (!byte.TryParse(line.Trim(), out type))
					continue;
				skt.SendTo(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, type }, monitor);
				Console.WriteLine("Sent control message " + type + " to " + monitor);
			}
		}
	}
}
