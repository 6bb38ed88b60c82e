using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share UDP port 20000, Settings.txt and the photo folders, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Monitor.Tests
{
	public class MainFormTests
	{
		/// <summary>Opens the program's window as Main does, with no saved settings.</summary>
		static MainForm Open()
		{
			File.Delete("Settings.txt");
			Control.CheckForIllegalCrossThreadCalls = true; // as under a debugger: a control is used on its own thread only
			MainForm form = new MainForm();
			form.Show();
			return form;
		}

		/// <summary>Opens the window with Advanced Controls on and a port of the test's own saved in
		/// Settings.txt, which it binds as it starts, as a restarted program does: a closed form keeps
		/// port 20000 bound, and may be the one that gets its datagrams.</summary>
		static MainForm Open(int port)
		{
			MainForm form = Open();
			Find<CheckBox>(form, "cbAdvanced").Checked = true;
			Find<TextBox>(form, "tbPort").Text = port.ToString();
			form.Close();
			form = new MainForm();
			form.Show();
			return form;
		}

		internal static T Find<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		/// <summary>Runs the action, closing each message box it opens; returns how many it closed.</summary>
		internal static int CloseDialogs(Action action)
		{
			int closed = 0;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToArray())
				{
					dialog.Close();
					closed++;
				}
			};
			timer.Start();
			action();
			timer.Dispose();
			return closed;
		}

		/// <summary>Keeps the window's messages going until the condition holds, for 10 seconds at most.</summary>
		internal static void WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			while (!condition() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.True(condition());
		}

		/// <summary>A socket where the camera stand-in sits: Server:Port as App.config sets them.</summary>
		static Socket Camera()
		{
			Socket camera = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			camera.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
			camera.ReceiveTimeout = 5000;
			camera.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 20000));
			return camera;
		}

		/// <summary>Sends a frame to the monitor as the camera does: each datagram holds a 4-byte
		/// offset, then the frame's bytes from there.</summary>
		static void SendFrame(int port, byte[] frame)
		{
			using (UdpClient camera = new UdpClient())
				for (int off = 0; off < frame.Length; off += 4800)
				{
					SendChunk(camera, port, off, frame.Skip(off).Take(4800).ToArray());
					Thread.Sleep(1); // paced as the camera is, within the monitor's receive buffer
				}
		}

		static void SendChunk(UdpClient camera, int port, int off, byte[] bytes)
		{
			byte[] chunk = BitConverter.GetBytes(off).Concat(bytes).ToArray();
			camera.Send(chunk, chunk.Length, new IPEndPoint(IPAddress.Loopback, port));
		}

		static void AssertPixel(Image image, int x, int y, int red, int green, int blue)
		{
			Assert.Equal(Color.FromArgb(red, green, blue).ToArgb(), ((Bitmap)image).GetPixel(x, y).ToArgb());
		}

		static string LastLog(MainForm form)
		{
			ListBox log = Find<ListBox>(form, "lbLog");
			return log.Items.Count == 0 ? "" : (string)log.Items[log.Items.Count - 1];
		}

		[Fact]
		public void StartShowsTheConfiguredServerAndFilter()
		{
			MainForm form = Open();
			Assert.True(form.Visible);
			Assert.Equal("127.0.0.2", Find<TextBox>(form, "tbIp").Text);
			Assert.Equal("1/2 Pixel Shift", Find<ComboBox>(form, "cbFilter").Text);
			form.Close();
		}

		[Fact]
		public void AdvancedControlsShowAndHideTheServerBarAndLog()
		{
			MainForm form = Open();
			CheckBox advanced = Find<CheckBox>(form, "cbAdvanced");
			advanced.Checked = true;
			Assert.True(Find<Panel>(form, "pnTop").Visible && Find<Panel>(form, "pnBottom").Visible);
			advanced.Checked = false;
			Assert.False(Find<Panel>(form, "pnTop").Visible || Find<Panel>(form, "pnBottom").Visible);
			form.Close();
		}

		[Fact]
		public void SendSendsTheTypedBytesToTheServer()
		{
			using (Socket camera = Camera())
			{
				MainForm form = Open();
				Find<CheckBox>(form, "cbAdvanced").Checked = true;
				Find<TextBox>(form, "tbSend").Text = "01 02 \"AB\"";
				Find<Button>(form, "btSend").PerformClick();

				byte[] received = new byte[16];
				int count = camera.Receive(received);
				Assert.Equal(new byte[] { 1, 2, 0x41, 0x42 }, received.Take(count));
				Assert.Equal("Sent 4 bytes", LastLog(form));
				form.Close();
			}
		}

		[Fact]
		public void SettingsAreSavedOnCloseAndLoadedByTheNextForm()
		{
			MainForm form = Open();
			Find<TextBox>(form, "tbIp").Text = "127.0.0.3";
			Find<TextBox>(form, "tbPort").Text = "20001";
			Find<CheckBox>(form, "cbAdvanced").Checked = true;
			Find<TextBox>(form, "tbSend").Text = "41\r\n42";
			form.Close();

			form = new MainForm();
			Assert.Equal("127.0.0.3", Find<TextBox>(form, "tbIp").Text);
			Assert.Equal("20001", Find<TextBox>(form, "tbPort").Text);
			Assert.True(Find<CheckBox>(form, "cbAdvanced").Checked);
			Assert.Equal("41\r\n42", Find<TextBox>(form, "tbSend").Text);
			form.Dispose();

			// Lines read before the one that fails to parse are kept; the rest keep their defaults.
			File.WriteAllText("Settings.txt", "127.0.0.4\n20000\nwide\n");
			Assert.Equal(1, CloseDialogs(() => form = new MainForm()));
			Assert.Equal("127.0.0.4", Find<TextBox>(form, "tbIp").Text);
			Assert.False(Find<CheckBox>(form, "cbAdvanced").Checked);
			Assert.StartsWith("00 00 12 00", Find<TextBox>(form, "tbSend").Text);
			form.Dispose();
		}

		[Fact]
		public void SizeScalesThePictureAndRefusesANonNumber()
		{
			MainForm form = Open();
			ComboBox size = Find<ComboBox>(form, "cbSize");
			size.SelectedIndex = size.Items.IndexOf("200%");
			PictureBox screen = Find<PictureBox>(form, "pbScreen");
			Assert.Equal(640, screen.Width);
			Assert.Equal(480, screen.Height);

			size.Text = "big";
			bool valid = true;
			Assert.Equal(1, CloseDialogs(() => valid = form.ValidateChildren()));
			Assert.False(valid);
			size.Text = "100%";
			form.Close();
		}

		[Fact]
		public void AFrameSentInChunksIsShownAndAfterListenAChunkPastItsEndIsDropped()
		{
			MainForm form = Open(20003);
			Find<ComboBox>(form, "cbFilter").SelectedIndex = 0; // No Processing
			PictureBox screen = Find<PictureBox>(form, "pbScreen");
			byte[] frame = Enumerable.Range(0, 320 * 240).Select(i => (byte)(i * 7)).ToArray();
			SendFrame(20003, frame);
			WaitFor(() => screen.Image != null);
			AssertPixel(screen.Image, 0, 0, frame[0], 0, 0);
			AssertPixel(screen.Image, 1, 0, 0, frame[1], 0);
			AssertPixel(screen.Image, 101, 121, 0, 0, frame[121 * 320 + 101]);

			Find<TextBox>(form, "tbPort").Text = "20006";
			Find<Button>(form, "btListen").PerformClick();
			Image shown = screen.Image;
			using (UdpClient camera = new UdpClient())
				SendChunk(camera, 20006, 76000, Enumerable.Repeat((byte)0xEE, 801).ToArray());
			SendFrame(20006, frame);
			WaitFor(() => screen.Image != shown);
			AssertPixel(screen.Image, 319, 239, 0, 0, frame[76799]);
			form.Close();
		}

		[Fact]
		public void StartRequestsFramesFromTheServerAndStopEndsThem()
		{
			using (Socket camera = Camera())
			{
				MainForm form = Open();
				Button start = Find<Button>(form, "btStart");
				byte[] received = new byte[16];
				start.PerformClick();
				Assert.Equal(new byte[] { 0 }, received.Take(camera.Receive(received)));
				Assert.Equal(new byte[] { 0 }, received.Take(camera.Receive(received)));
				Assert.StartsWith("Started at", LastLog(form));
				Assert.True(Find<Button>(form, "btCapture").Enabled);

				start.PerformClick();
				Assert.Equal(new byte[] { 1 }, received.Take(camera.Receive(received)));
				Assert.StartsWith("Stoped at", LastLog(form));
				form.Close();
			}
		}

		/// <summary>Today's photo folder as the program names it, emptied.</summary>
		static string EmptyFolder(string dir)
		{
			string today = dir + "\\" + DateTime.Now.ToString("yyyy-MM-dd");
			if (Directory.Exists(today))
				Directory.Delete(today, true);
			return today;
		}

		[Fact]
		public void ARingSavesAndCountsAVisitorPhotoAndOtherMessagesAreLogged()
		{
			string today = EmptyFolder("Visitors");
			MainForm form = Open(20004);
			using (UdpClient camera = new UdpClient())
			{
				camera.Send(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 10 }, 5, new IPEndPoint(IPAddress.Loopback, 20004));
				WaitFor(() => LastLog(form).StartsWith("Visitor(1): "));
				Assert.Single(Directory.GetFiles(today, "*.jpg"));
				Assert.Equal("Today's Visitors (1)", Find<LinkLabel>(form, "llTodaysVisitors").Text);

				camera.Send(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 5 }, 5, new IPEndPoint(IPAddress.Loopback, 20004));
				WaitFor(() => LastLog(form) == "Header: 5");
				Assert.Single(Directory.GetFiles(today, "*.jpg"));
			}
			form.Close();
		}

		[Fact]
		public void CaptureSavesTheShownPictureUnderAFreeName()
		{
			string today = EmptyFolder("Photos");
			// Whichever of these seconds the capture falls in, its plain name is taken.
			Directory.CreateDirectory(today);
			for (int s = 0; s < 10; s++)
				File.WriteAllText(Path.Combine(today, DateTime.Now.AddSeconds(s).ToString("HH-mm-ss") + ".jpg"), "");
			MainForm form = Open(20005);
			PictureBox screen = Find<PictureBox>(form, "pbScreen");
			SendFrame(20005, Enumerable.Repeat((byte)128, 320 * 240).ToArray());
			WaitFor(() => screen.Image != null);

			Button start = Find<Button>(form, "btStart");
			start.PerformClick();
			Find<Button>(form, "btCapture").PerformClick();
			start.PerformClick();
			string photo = Directory.GetFiles(today, "*[0].jpg").Single();
			using (Bitmap saved = new Bitmap(photo))
				Assert.InRange(saved.GetPixel(160, 120).G, 120, 136);
			form.Close();
		}
	}
}
