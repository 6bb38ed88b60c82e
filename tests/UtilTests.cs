/*
 * Checks Util's text-to-bytes parser and its little-endian and hex helpers. CloseDialogs closes
 * any message box the parser opens, so the test does not wait on it.
 */
using System.Windows.Forms;
using Xunit;

namespace Monitor.Tests
{
	public class UtilTests
	{
		[Fact]
		public void Text2BytesReadsHexQuotedTextAndSkipsComments()
		{
			TextBox box = new TextBox();
			box.Text = "4 1\t42\r\n\"Hi\" // 43\n/* 44 // */ 0a \"//\" 5";
			byte[] bytes = null;
			MainFormTests.CloseDialogs(() => bytes = Util.Text2Bytes(box));
			Assert.Equal(new byte[] { 0x41, 0x42, 0x48, 0x69, 0x0A, 0x2F, 0x2F }, bytes);
		}

		[Fact]
		public void Text2BytesStopsAtACorruptCharacter()
		{
			TextBox box = new TextBox();
			box.Text = "41 4x";
			byte[] bytes = null;
			Assert.Equal(1, MainFormTests.CloseDialogs(() => bytes = Util.Text2Bytes(box)));
			// The 0x41 read before the bad character is not returned.
			Assert.Empty(bytes);
			Assert.Equal(4, box.SelectionStart);
			Assert.Equal(1, box.SelectionLength);
		}

		[Fact]
		public void HexHelpersReadLittleEndianAndPrintHex()
		{
			Assert.Equal(1, Util.Bytes2Int(new byte[] { 1, 0, 0, 0 }));
			Assert.Equal(-1, Util.Bytes2Int(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }));
			Assert.Equal("41 42 ", Util.ToHexString(new byte[] { 0x40, 0x41, 0x42 }, 1, 2));
		}
	}
}
