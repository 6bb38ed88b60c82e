/*
 * Checks how BitmapFilter turns a stream of Bayer samples, one byte per pixel in row order, into
 * colour pixels on its Bitmap. Each test feeds a small bitmap and reads pixels back through
 * AssertPixel, so every expected value can be traced by hand from the input bytes.
 */
using System;
using System.Drawing;
using Xunit;

namespace Monitor.Tests
{
	public class BitmapFilterTests
	{
		static void AssertPixel(BitmapFilter bf, int x, int y, int red, int green, int blue)
		{
			Assert.Equal(Color.FromArgb(red, green, blue).ToArgb(), bf.Bitmap.GetPixel(x, y).ToArgb());
		}

		[Fact]
		public void StreamToImagePutsEachByteOnItsBayerSite()
		{
			BitmapFilter bf = new BitmapFilter(new Bitmap(4, 2));
			// The byte for (x, y) is at y * 4 + x, so (3,1) reads byte 8 and (0,1) reads byte 5.
			bf.StreamToImage(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
			AssertPixel(bf, 0, 0, 1, 0, 0);
			AssertPixel(bf, 1, 0, 0, 2, 0);
			AssertPixel(bf, 2, 0, 3, 0, 0);
			AssertPixel(bf, 0, 1, 0, 5, 0);
			AssertPixel(bf, 3, 1, 0, 0, 8);
		}

		[Fact]
		public void VikFilterLeaksEachSampleToItsNeighbours()
		{
			BitmapFilter bf = new BitmapFilter(new Bitmap(4, 4));
			byte[] bs = new byte[16];
			bs[2 * 4 + 2] = 200; // red at (2,2): half to the sides, a quarter to the corners
			bs[1 * 4 + 1] = 80;  // blue at (1,1): likewise
			bs[2 * 4 + 1] = 40;  // green at (1,2): a quarter to the sides
			bf.VikFilter(bs);
			AssertPixel(bf, 2, 2, 200, 10, 20);
			AssertPixel(bf, 1, 1, 50, 10, 80);
			AssertPixel(bf, 1, 2, 100, 40, 40);
			// The corner (0,0) touches only one non-zero sample, the 80 at (1,1), so it gets a
			// quarter of it: 20.
			AssertPixel(bf, 0, 0, 0, 0, 20);
		}

		[Fact]
		public void HalfShiftFilterColoursEachPixelFromItsTwoByTwoBlock()
		{
			BitmapFilter bf = new BitmapFilter(new Bitmap(4, 3));
			// Each pixel takes red, blue and the mean of two greens from the 2x2 block whose
			// top-left corner it is. For (1,0), that is red 30, blue 60 and green (20 + 70) / 2 =
			// 45.
			bf.HalfShiftFilter(new byte[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110, 120 });
			AssertPixel(bf, 0, 0, 10, 35, 60);
			AssertPixel(bf, 1, 0, 30, 45, 60);
			AssertPixel(bf, 0, 1, 90, 75, 60);
			AssertPixel(bf, 1, 1, 110, 85, 60);
		}

		[Fact]
		public void FiltersRefuseAStreamShorterThanTheImage()
		{
			BitmapFilter bf = new BitmapFilter(new Bitmap(4, 2));
			// Seven bytes are one short of the 4x2 bitmap's eight pixels.
			Assert.Throws<ArgumentException>(() => bf.StreamToImage(new byte[7]));
			Assert.Throws<ArgumentException>(() => bf.HalfShiftFilter(new byte[7]));
		}

		[Fact]
		public void GreyConversionsAverageEveryPixelOfAPaddedBitmap()
		{
			foreach (Action<BitmapFilter> makeGrey in new Action<BitmapFilter>[] {
				bf => bf.MakeGrey(), bf => bf.MakeGreyUnsafe(), bf => bf.MakeGreyUnsafeFaster() })
			{
				// Three pixels of three bytes leave three bytes of padding at the end of each row.
				BitmapFilter bf = new BitmapFilter(new Bitmap(3, 2));
				for (int x = 0; x < 3; x++)
				{
					bf.Bitmap.SetPixel(x, 0, Color.FromArgb(30 * x, 90, 150));
					bf.Bitmap.SetPixel(x, 1, Color.FromArgb(0, 0, 3 * x));
				}
				makeGrey(bf);
				for (int x = 0; x < 3; x++)
				{
					// Row 0 averages (30x + 90 + 150) / 3 = 80 + 10x, and row 1 averages 3x / 3 =
					// x.
					AssertPixel(bf, x, 0, 80 + 10 * x, 80 + 10 * x, 80 + 10 * x);
					AssertPixel(bf, x, 1, x, x, x);
				}
			}
		}
	}
}
