using System;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace Monitor
{
	/// <summary>
	/// Static helpers for turning typed input into bytes, printing bytes as hex, reading integers
	/// and playing alerts.
	/// </summary>
	public class Util
	{
		[Flags]
		public enum SoundFlags
		{
			SND_ASYNC = 1,
			SND_FILENAME = 131072
		}
		[DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
		private static extern bool PlaySound(string pszSound, IntPtr hMod, SoundFlags sf);
		/// <summary>
		/// Hex digits pair into bytes and quoted text goes in as ASCII; on bad input it selects the
		/// failing character and returns an empty array.
		/// </summary>
		public static byte[] Text2Bytes(TextBox tbText)
		{
			MemoryStream memoryStream = new MemoryStream();
			string text = tbText.Text;
			int i = 0;
			
			//pattern for removing /**/ comments
            Regex regex = new Regex(@"/\*.*?\*/", RegexOptions.Singleline);
            // Block comments go first so that a // inside one is dropped with the rest of it. Each
            // comment becomes as many spaces, so that i below is also its place in the box.
            text = regex.Replace(text, m => new string(' ', m.Length));
			
			//pattern for removing // comments
            // Quoted text is matched too and kept whole, so a // inside it is not a comment.
            regex = new Regex(@"""[^""]*""|//.*?(?:\n|$)", RegexOptions.Singleline);
            text = regex.Replace(text, m => m.Value[0] == '"' ? m.Value : new string(' ', m.Length));
			
			
			StringBuilder stringBuilder = new StringBuilder();
			byte[] bytes;
			try
			{
				for (; i < text.Length; i++)
				{
					char c = text[i];
					// Whitespace can sit between the two digits of a byte, so "4 1" gives 0x41.
					if (c == '\t' || c == '\n' || c == '\r' || c == ' ')
					{
						continue;
					}
					else
					{
						if (c == '"')
						{
							int end = ++i;
							// With no closing quote this runs past the end and the catch reports
							// the error.
							while (text[end] != '"')
								end++;
							bytes = Encoding.ASCII.GetBytes(text.Substring(i, end - i));
							memoryStream.Write(bytes, 0, bytes.Length);
							i = end;
						}
						else
						{
							stringBuilder.Append(text[i]);
							if (stringBuilder.Length == 2)
							{
								memoryStream.WriteByte(byte.Parse(stringBuilder.ToString(), System.Globalization.NumberStyles.HexNumber));
								stringBuilder.Length = 0;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Corrupt data at " + i + ": " + ex.Message);
				tbText.Select(i, 1);
				tbText.Focus();
				return new byte[0];
			}
			// A single digit left over at the end is dropped.
			return memoryStream.ToArray();
		}
		public static string ToHexString(byte[] b, int offset, int length)
		{
			StringBuilder stringBuilder = new StringBuilder(length * 3);
			for (int i = offset; i < offset + length; i++)
			{
				stringBuilder.Append(b[i].ToString("X2") + " ");
			}
			return stringBuilder.ToString();
		}
        public static int Bytes2Int(byte[] bs)
        {
            int ret = 0;
            // Little-endian: bytes 01 00 00 00 give 1.
            for(int i=3;i>=0;i--)
            {
                ret = ret << 8;
                ret |= bs[i];
            }

            return ret;
        }
		public static void Play(string wav)
		{
			if (!File.Exists(wav))
			{
				MessageBox.Show("Cannot find the audio file: " + wav);
				return;
			}
			// Async, so the alert does not block the UI.
			PlaySound(wav, IntPtr.Zero, SoundFlags.SND_ASYNC | SoundFlags.SND_FILENAME);
		}
	}
}
