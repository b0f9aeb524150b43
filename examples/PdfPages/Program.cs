/*
 * Reads the PDF given first with PDFDecoder and saves each page's bitmap as a PNG in the folder
 * given second, creating the folder if needed. It returns 2 for a wrong argument count, 1 after
 * printing any exception's type and message, and 0 on success.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Mivolix.IO.Imaging;

namespace PdfPages {
	/// <summary>
	/// Opens a scanned PDF and saves each of its pages as a PNG.
	/// </summary>
	class Program {
		static int Main(string[] args) {
			if (args.Length != 2) {
				Console.Error.WriteLine("usage: PdfPages <file.pdf> <output folder>");
				return 2;
			}
			try {
				PDFDecoder decoder = new PDFDecoder();
				decoder.ReadFile(args[0]);
				Console.WriteLine("{0}: {1} page(s)", decoder.FileName, decoder.PageCount);
				Directory.CreateDirectory(args[1]);
				for (int i = 0; i < decoder.PageCount; i++) {
					using (IPdfPage page = decoder.GetImage(i)) {
						Bitmap bmp = page.Bitmap;
						// File names count from 1, so index 0 is saved as page-1.png.
						bmp.Save(Path.Combine(args[1], "page-" + (i + 1) + ".png"), ImageFormat.Png);
						Console.WriteLine("page {0}: {1} x {2} {3}", i + 1, bmp.Width, bmp.Height, bmp.PixelFormat);
					}
				}
				return 0;
			}
			catch (Exception ex) {
				Console.Error.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
				return 1;
			}
		}
	}
}
