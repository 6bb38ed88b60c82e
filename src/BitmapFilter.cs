using System.Drawing;
using System.Drawing.Imaging;

namespace Monitor
{
	public class BitmapFilter
	{
		System.Drawing.Bitmap bitmap;

		int width;

		BitmapData bitmapData = null;

		unsafe System.Byte* pBase = null;

		/// <summary>
		///  Constructor which takes a Bitmap which it will change.
		/// </summary>
		/// <param name="bitmap"></param>
		public BitmapFilter( Bitmap bitmap ) 
		{    
			this.bitmap = bitmap;
		}
        
		/// <summary>
		/// Saves the bitmap to the given file name.
		/// </summary>
		/// <param name="filename"></param>
		public void Save(string filename)
		{
			bitmap.Save(filename, ImageFormat.Jpeg);
		}

		/// <summary>
		/// Disposes of the bitmap.
		/// </summary>
		public void Dispose()
		{
			bitmap.Dispose();
		}

		/// <summary>
		/// A property to return the bitmap.
		/// </summary>
		public Bitmap Bitmap
		{
			get 
			{
				return bitmap;
			}
		}

		/// <summary>
		/// Property to return the size of the bitmap as a point.
		/// </summary>
		public Point PixelSize
		{
			get
			{
				GraphicsUnit unit = GraphicsUnit.Pixel;
				RectangleF bounds = bitmap.GetBounds(ref unit);

				// The float bounds are truncated to whole pixels.
				return new Point((int)bounds.Width, (int)bounds.Height);
			}
		}

		/// <summary>
		/// Use GetPixel and SetPixel to make the image black and white.
		/// </summary>
		public void MakeGrey()
		{
			Point s = PixelSize;

			for (int x = 0; x < s.X; x++)
			{
				for (int y = 0; y < s.Y; y++)
				{
					System.Drawing.Color inputColor = bitmap.GetPixel(x, y);

					// Using the RGB avg is the fastest way to get the
					// intensity, but not the best!  If you want the best
					// display, convert to NTSC color space and take the
					// Y value.

					int avg = ( inputColor.R + inputColor.G + inputColor.B ) / 3;

					bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(avg, avg, avg));
				}
			}   
		}

		/// <summary>
		/// Makes the image black and white using a more efficient algorithm with direct pixel access.
		/// </summary>
		public unsafe void MakeGreyUnsafe()
		{
			Point s = PixelSize;

			LockBitmap();
            
			for (int x = 0; x < s.X; x++)
			{
				for (int y = 0; y < s.Y; y++)
				{
					PixelData* p = PixelAt(x, y);

					int avg = ( p->red + p->green + p->blue ) / 3;

					p->red = p->green = p->blue = (byte)avg;
				}
			}   

			UnlockBitmap();
		}

		/// <summary>
		/// Makes the image black and white using a faster algorithm with direct pixel access using byte pointers to sequential memory.
		/// </summary>
		public unsafe void MakeGreyUnsafeFaster()
		{
			Point s = PixelSize;

			LockBitmap();

			PixelData* p;
			for (int y = 0; y < s.Y; y++)
			{
				// Rows are entered through PixelAt so that row padding is skipped. Inside a row,
				// pixels are consecutive.
				p = PixelAt(0, y);

				for (int x = 0; x < s.X; x++)
				{
					byte avg = (byte) ( ( p->red + p->green + p->blue ) / 3 );

					p->red = p->green = p->blue = avg;

					p++;
				}
			}

			UnlockBitmap();
		}

		public unsafe void StreamToImage(byte[] bs)
		{
			Point s = PixelSize; // image size
			// The cast to long keeps X*Y from overflowing int on very large images. One byte per
			// pixel is needed.
			if (bs.Length < (long) s.X * s.Y)
				throw new System.ArgumentException("Byte stream is shorter than the image.", "bs");

			LockBitmap();

			// Byte i of the stream is pixel i in row-major order; the pointer walks the locked
			// pixels in the same order from the first row.
			PixelData* p = (PixelData*) pBase;
			// Pinning stops the garbage collector from moving the array while pb walks it.
			fixed (byte* myBytes = &bs[0])
			{
				byte* pb = myBytes; // pointer to byte array

				for (int y = 0; y < s.Y; y++)
				{
					for (int x = 0; x < s.X; x++)
					{
						p->blue = p->red = p->green = 0x00;

						// Even x with even y is red, odd x with odd y is blue, and the other two
						// sites are green. The two unsampled channels stay zero.
						if (( x & 0x01 ) == 0)
						{
							if (( y & 0x01 ) == 0)
								p->red = *pb; // red
							else
								p->green = *pb; // green
						}
						else
						{
							if (( y & 0x01 ) == 0)
								p->green = *pb; // green
							else
								p->blue = *pb; // blue
						}

						p++;
						pb++;
					}
				}
			}

			UnlockBitmap();
		}

		public unsafe void VikFilter(byte[] bs)
		{
			// StreamToImage locks and unlocks on its own, so the bitmap is locked again below and
			// the length check is done there.
			StreamToImage(bs);

			Point s = PixelSize;
			LockBitmap();

			// Skipping the outer row and column keeps every neighbour at x ± 1 and y ± 1 inside
			// the image.
			for (int y = 1; y < s.Y - 1; y++)
			{
				// p1 starts at x = 1 and rises with x, so it always equals s.X * y + x, the byte
				// for this pixel.
				int p1 = s.X * y + 1;

				for (int x = 1; x < s.X - 1; x++)
				{
					// Diagonal neighbours get a quarter of the sample and side neighbours get
					// half. For a sample of 200 that is 50 and 100.
					byte leakage = (byte) ( bs[p1] / 4 );

					// recall, top left coordinates is 0,0
					if (( x & 0x01 ) == 0)
					{
						if (( y & 0x01 ) == 0)
						{
							PixelData* p = PixelAt(x - 1, y - 1);
							// The byte cast keeps only the low 8 bits of the sum, so 200 + 100 is
							// stored as 44.
							p->red = (byte) ( p->red + leakage );

							p = PixelAt(x + 1, y + 1);
							p->red = (byte) ( p->red + leakage );

							p = PixelAt(x + 1, y - 1);
							p->red = (byte) ( p->red + leakage );

							p = PixelAt(x - 1, y + 1);
							p->red = (byte) ( p->red + leakage );

							leakage = (byte) ( bs[p1] / 2 );

							p = PixelAt(x - 1, y);
							p->red = (byte) ( p->red + leakage );

							p = PixelAt(x + 1, y);
							p->red = (byte) ( p->red + leakage );

							p = PixelAt(x, y - 1);
							p->red = (byte) ( p->red + leakage );

							p = PixelAt(x, y + 1);
							p->red = (byte) ( p->red + leakage );
						}
						else
						{
							// Green sites only spread a quarter to the four side neighbours.
							PixelData* p = PixelAt(x - 1, y);
							p->green = (byte) ( p->green + leakage );

							p = PixelAt(x + 1, y);
							p->green = (byte) ( p->green + leakage );

							p = PixelAt(x, y - 1);
							p->green = (byte) ( p->green + leakage );

							p = PixelAt(x, y + 1);
							p->green = (byte) ( p->green + leakage );
						}
					}
					else
					{
						if (( y & 0x01 ) == 0)
						{
							PixelData* p = PixelAt(x - 1, y);
							p->green = (byte) ( p->green + leakage );

							p = PixelAt(x + 1, y);
							p->green = (byte) ( p->green + leakage );

							p = PixelAt(x, y - 1);
							p->green = (byte) ( p->green + leakage );

							p = PixelAt(x, y + 1);
							p->green = (byte) ( p->green + leakage );
						}
						else
						{
							PixelData* p = PixelAt(x - 1, y - 1);
							p->blue = (byte) ( p->blue + leakage );

							p = PixelAt(x + 1, y + 1);
							p->blue = (byte) ( p->blue + leakage );

							p = PixelAt(x + 1, y - 1);
							p->blue = (byte) ( p->blue + leakage );

							p = PixelAt(x - 1, y + 1);
							p->blue = (byte) ( p->blue + leakage );

							leakage = (byte) ( bs[p1] / 2 );

							p = PixelAt(x - 1, y);
							p->blue = (byte) ( p->blue + leakage );

							p = PixelAt(x + 1, y);
							p->blue = (byte) ( p->blue + leakage );

							p = PixelAt(x, y - 1);
							p->blue = (byte) ( p->blue + leakage );

							p = PixelAt(x, y + 1);
							p->blue = (byte) ( p->blue + leakage );
						}
					}

					p1++;
				}
			}

			UnlockBitmap();
		}

		public unsafe void HalfShiftFilter(byte[] bs)
		{
			Point s = PixelSize; // image size
			if (bs.Length < (long) s.X * s.Y)
				throw new System.ArgumentException("Byte stream is shorter than the image.", "bs");

			LockBitmap();

			PixelData* p = (PixelData*) pBase;
			fixed (byte* myBytes = &bs[0])
			{
				byte* pb = myBytes; // pointer to byte array
				byte* n1 = pb + s.X; // next line pointer

				// Each output pixel reads a 2x2 block from this row (pb) and the next (n1).
				// Stopping one short in x and y keeps n1 + 1 inside the stream, and the last row
				// and column are never written.
				for (int y = 0; y < s.Y - 1; y++)
				{
					for (int x = 0; x < s.X - 1; x++)
					{
						// recall, top left coordinates is 0,0
						if (( x & 0x01 ) == 0)
						{
							if (( y & 0x01 ) == 0)
							{
								// At (0,0) red is bs[0], green is the average of bs[1] and bs[X],
								// and blue is bs[X+1].
								p->red = *( pb ); // red
								p->green = (byte) ( ( *( pb + 1 ) + *( n1 ) ) / 2 ); // green avg
								p->blue = *( n1 + 1 ); // blue
							}
							else
							{
								p->red = *( n1 ); // red
								p->green = (byte) ( ( *( pb ) + *( n1 + 1 ) ) / 2 ); // green avg
								p->blue = *( pb + 1 ); // blue
							}
						}
						else
						{
							if (( y & 0x01 ) == 0)
							{
								p->red = *( pb + 1 ); // red
								p->green = (byte) ( ( *( pb ) + *( n1 + 1 ) ) / 2 ); // green avg
								p->blue = *( n1 ); // blue
							}
							else
							{
								p->red = *( n1 + 1 ); // red
								p->green = (byte) ( ( *( pb + 1 ) + *( n1 ) ) / 2 ); // green avg
								p->blue = *( pb ); // blue
							}
						}

						p++;
						pb++;
						n1++;
					}

					// shift double to skip last pixel of that line
					p++;
					// This realigns pb and n1 with the start of their next rows.
					pb++;
					n1++;
				}
			}

			UnlockBitmap();
		}

		/// <summary>
		/// Lock the bitmap into system memory.
		/// </summary>
		public unsafe void LockBitmap()
		{
			GraphicsUnit unit = GraphicsUnit.Pixel;
			RectangleF boundsF = bitmap.GetBounds(ref unit);

			Rectangle bounds = new Rectangle((int) boundsF.X, (int)boundsF.Y, (int)boundsF.Width, (int)boundsF.Height);

			// Figure out the number of bytes in a row
			// This is rounded up to be a multiple of 4
			// bytes, since a bitmap row is strided to 4 byte boundaries
			width = (int)boundsF.Width * sizeof( PixelData );
			if (width % 4 != 0) 
			{
				width = 4 * ( width / 4 + 1);
			}

			bitmapData = 
				bitmap.LockBits( bounds, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb );
                
			pBase = (byte*) bitmapData.Scan0.ToPointer();
		}

		/// <summary>
		/// Given the x and y value returns a pointer to the PixelData in the bitmap.  Note that 0,0 is in the top left corner.
		/// </summary>
		/// <param name="x">X value of the pixel.</param>
		/// <param name="y">Y value of the pixel.</param>
		/// <returns>Pointer to the pixel data.</returns>
		public unsafe PixelData* PixelAt(int x, int y)
		{
			// This is only valid between LockBitmap and UnlockBitmap, while pBase points at locked
			// memory.
			return (PixelData*) ( pBase + y * width + x * sizeof( PixelData ) );
		}

		/// <summary>
		/// Unlocks the bitmap from system memory.
		/// </summary>
		public unsafe void UnlockBitmap()
		{
			bitmap.UnlockBits(bitmapData);
			// Clearing these stops the released pointer from being used after unlocking.
			bitmapData = null;
			pBase = null;
		}
	}
}
