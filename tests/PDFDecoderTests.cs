/*
 * Builds small PDFs with TestPdf in a temporary folder, reads them back with PDFDecoder and checks
 * page order, JPEG and CCITT decoding, resolution, masked overlays, refusal of other files and the
 * parsers. xUnit makes a new instance for each test, so each test gets a fresh folder, and Dispose
 * deletes it with everything in it. Read always writes scan.pdf there, so a second call in one
 * test replaces the first file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Xunit;

namespace Mivolix.IO.Imaging.Tests {
	public class PDFDecoderTests : IDisposable {
		// A 40 x 20 CCITT G4 strip, black in the rectangle x 10..29, y 5..14, white elsewhere.
		static readonly byte[] G4Strip = { 0xF9, 0x38, 0x68, 0xFF, 0xFF, 0xFF, 0xF1, 0xF8, 0x00, 0x80, 0x08 };
		
		/// <summary>
		/// A GUID in N format (32 hex digits, no hyphens) gives each test instance its own folder.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "pdfdecoder-" + Guid.NewGuid().ToString("N"));
		
		public PDFDecoderTests() {
			Directory.CreateDirectory(dir);
		}
		
		public void Dispose() {
			Directory.Delete(dir, true);
		}
		
		static Bitmap Filled(int width, int height, Color color) {
			Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			using (Graphics g = Graphics.FromImage(bmp)) {
				g.Clear(color);
			}
			return bmp;
		}
		
		/// <summary>
		/// Allows a difference below 24 on each channel because JPEG encoding shifts colours; with
		/// 200 expected, 177 passes and 176 fails.
		/// </summary>
		static void AssertColor(Color expected, Color actual) {
			Assert.True(Math.Abs(expected.R - actual.R) < 24 && Math.Abs(expected.G - actual.G) < 24 && Math.Abs(expected.B - actual.B) < 24,
				"expected " + expected + ", got " + actual);
		}
		
		PDFDecoder Read(TestPdf pdf, string trailerExtra = "") {
			PDFDecoder decoder = new PDFDecoder();
			decoder.ReadFile(pdf.Save(Path.Combine(dir, "scan.pdf"), trailerExtra));
			return decoder;
		}
		
		[Fact]
		public void PageTreeGivesEveryPageInOrder() {
			TestPdf pdf = new TestPdf();
			int typed = pdf.Reserve();
			int untyped = pdf.Reserve();
			int[] pages = new int[4];
			for (int i = 0; i < pages.Length; i++) {
				using (Bitmap bmp = Filled(8 + 8 * i, 8, Color.Gray)) {
					// Page 0 sits under the root, page 1 under the typed node, and pages 2 and 3
					// under the untyped one.
					pages[i] = pdf.AddPage(i == 0 ? 3 : i == 1 ? typed : untyped, "", 1, pdf.AddJpeg(bmp));
				}
			}
			pdf.SetNode(3, "/Type/Pages", pages[0], typed, untyped);
			pdf.SetNode(typed, "/Type/Pages", pages[1]);
			// A node without /Type must still be walked as an intermediate node, or pages 2 and 3
			// would not be found.
			pdf.SetNode(untyped, "", pages[2], pages[3]);
			
			PDFDecoder decoder = Read(pdf);
			
			Assert.Equal(Path.Combine(dir, "scan.pdf"), decoder.FileName);
			Assert.Equal(4, decoder.PageCount);
			for (int i = 0; i < 4; i++) {
				using (IPdfPage page = decoder.GetImage(i)) {
					// Widths of 8, 16, 24 and 32 show that the pages come back in tree order.
					Assert.Equal(8 + 8 * i, page.Bitmap.Width);
				}
			}
		}
		
		[Fact]
		public void JpegPageGivesItsBitmapUntilDisposed() {
			TestPdf pdf = new TestPdf();
			using (Bitmap bmp = Filled(24, 16, Color.FromArgb(200, 40, 90))) {
				pdf.SetNode(3, "/Type/Pages", pdf.AddPage(3, "/MediaBox[0 0 612 792]", 1, pdf.AddJpeg(bmp)));
			}
			string path = pdf.Save(Path.Combine(dir, "scan.pdf"), "/ID [<0A1B> <2C3D>]");
			PDFDecoder decoder = new PDFDecoder();
			// Another reader holding the file open shares it for reading only.
			using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				// ReadFile must succeed while this read-only, read-sharing handle is open, so it
				// cannot open the file for writing.
				decoder.ReadFile(path);
			}
			Assert.Equal(1, decoder.PageCount);
			
			IPdfPage page = decoder.GetImage(0);
			Bitmap result = page.Bitmap;
			Assert.Equal(new Size(24, 16), result.Size);
			AssertColor(Color.FromArgb(200, 40, 90), result.GetPixel(12, 8));
			// Disposing the page disposes the bitmap it handed out, so reading Width afterwards
			// throws.
			page.Dispose();
			Assert.Throws<ArgumentException>(() => result.Width);
		}
		
		[Fact]
		public void JpegOverFourMiBIsReadInChunks() {
			TestPdf pdf = new TestPdf();
			using (Bitmap noise = new Bitmap(2000, 1500, PixelFormat.Format24bppRgb)) {
				BitmapData data = noise.LockBits(new Rectangle(Point.Empty, noise.Size), ImageLockMode.WriteOnly, noise.PixelFormat);
				byte[] bytes = new byte[data.Stride * data.Height];
				// A fixed seed gives the same noise on every run, and quality 100 keeps that noise
				// from compressing below 4 MiB, which the assert below checks.
				new Random(1).NextBytes(bytes);
				Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
				noise.UnlockBits(data);
				
				ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
				EncoderParameters quality = new EncoderParameters(1);
				quality.Param[0] = new EncoderParameter(Encoder.Quality, 100L);
				using (MemoryStream ms = new MemoryStream()) {
					noise.Save(ms, jpeg, quality);
					Assert.True(ms.Length > 4 * 1024 * 1024);
					pdf.SetNode(3, "/Type/Pages", pdf.AddPage(3, "", 1, pdf.AddImage("DCTDecode", 2000, 1500, ms.ToArray())));
				}
			}
			
			using (IPdfPage page = Read(pdf).GetImage(0)) {
				Assert.Equal(new Size(2000, 1500), page.Bitmap.Size);
			}
		}
		
		[Fact]
		public void CcittPageIsDecodedAtTheMediaBoxResolution() {
			TestPdf pdf = new TestPdf();
			// K -1 selects Group 4 coding, and Columns and Rows match the 40 x 20 strip.
			string parms = "/DecodeParms<</K -1/Columns 40/Rows 20>>";
			int withBox = pdf.AddPage(3, "/MediaBox[0 0 100 50]", 1, pdf.AddImage("CCITTFaxDecode", 40, 20, G4Strip, parms));
			int withoutBox = pdf.AddPage(3, "", 1, pdf.AddImage("CCITTFaxDecode", 40, 20, G4Strip, parms));
			pdf.SetNode(3, "/Type/Pages", withBox, withoutBox);
			PDFDecoder decoder = Read(pdf);
			
			using (IPdfPage page = decoder.GetImage(0)) {
				Bitmap bmp = page.Bitmap;
				Assert.Equal(new Size(40, 20), bmp.Size);
				for (int y = 0; y < 20; y++) {
					for (int x = 0; x < 40; x++) {
						// Exact ARGB equality allows no gray, so the bilevel decode must give pure
						// black and pure white.
						bool black = x >= 10 && x < 30 && y >= 5 && y < 15;
						Assert.Equal(black ? Color.Black.ToArgb() : Color.White.ToArgb(), bmp.GetPixel(x, y).ToArgb());
					}
				}
				// 40 pixels over 100 points is 28.8 dpi, rounded.
				Assert.Equal(29, Math.Round(bmp.HorizontalResolution));
			}
			using (IPdfPage page = decoder.GetImage(1)) {
				// The page without a MediaBox is expected at 300 dpi.
				Assert.Equal(300, Math.Round(page.Bitmap.HorizontalResolution));
			}
		}
		
		[Fact]
		public void OverlayIsDrawnThroughItsMaskAtTheMasksSize() {
			TestPdf pdf = new TestPdf();
			// Mask bits are 1 in x 4..15. libgdiplus opens a 1-bit PNG as 1bpp, as GDI+
			// opens a CCITT mask; any filter but CCITTFaxDecode hands the stream to GDI+ as it is.
			byte[] png;
			using (Bitmap mask = new Bitmap(32, 32, PixelFormat.Format1bppIndexed)) {
				BitmapData data = mask.LockBits(new Rectangle(0, 0, 32, 32), ImageLockMode.WriteOnly, mask.PixelFormat);
				for (int y = 0; y < 32; y++) {
					// Rows are written at Scan0 plus y times Stride because rows may be padded; in
					// 1bpp the high bit is the leftmost pixel.
					Marshal.Copy(new byte[] { 0x0F, 0xFF, 0, 0 }, 0, data.Scan0 + y * data.Stride, 4);
				}
				mask.UnlockBits(data);
				png = TestPdf.Save(mask, ImageFormat.Png);
			}
			int maskId = pdf.AddImage("FlateDecode", 32, 32, png);
			using (Bitmap baseImage = Filled(16, 16, Color.Red))
			using (Bitmap overlay = Filled(16, 16, Color.Blue)) {
				int baseId = pdf.AddJpeg(baseImage);
				int overlayId = pdf.AddJpeg(overlay, "/SMask " + maskId + " 0 R");
				// drawn is 2, so the content draws the base and then the overlay; the mask is
				// listed as /Im2 but is never drawn on its own.
				pdf.SetNode(3, "/Type/Pages", pdf.AddPage(3, "", 2, baseId, overlayId, maskId));
			}
			
			using (IPdfPage page = Read(pdf).GetImage(0)) {
				// The result takes the mask's 32 x 32 size, although both images are 16 x 16.
				Assert.Equal(new Size(32, 32), page.Bitmap.Size);
				// Samples straddle the mask edges: x 1 and 16 have clear bits and show the red
				// base, while x 6 and 15 have set bits and show the blue overlay.
				AssertColor(Color.Red, page.Bitmap.GetPixel(1, 20));
				AssertColor(Color.Blue, page.Bitmap.GetPixel(6, 20));
				AssertColor(Color.Blue, page.Bitmap.GetPixel(15, 3));
				AssertColor(Color.Red, page.Bitmap.GetPixel(16, 3));
				AssertColor(Color.Red, page.Bitmap.GetPixel(28, 28));
			}
		}
		
		[Fact]
		public void OtherFilesAreRefused() {
			// Text and an empty file are both refused, unlike the missing file below.
			string text = Path.Combine(dir, "notes.txt");
			File.WriteAllText(text, "just some text\n");
			string empty = Path.Combine(dir, "empty.pdf");
			File.WriteAllBytes(empty, new byte[0]);
			Assert.Throws<NotSupportedException>(() => new PDFDecoder().ReadFile(text));
			Assert.Throws<NotSupportedException>(() => new PDFDecoder().ReadFile(empty));
			
			// Only the Producer in the Info dictionary differs from a good file, so that alone
			// must cause the refusal.
			TestPdf pdf = new TestPdf("Other Scan");
			using (Bitmap bmp = Filled(8, 8, Color.Gray)) {
				pdf.SetNode(3, "/Type/Pages", pdf.AddPage(3, "", 1, pdf.AddJpeg(bmp)));
			}
			Assert.Throws<NotSupportedException>(() => Read(pdf));
			
			pdf = new TestPdf();
			pdf.SetNode(3, "/Type/Pages");
			int encrypt = pdf.Add("<</Filter/Standard/V 1>>");
			// An /Encrypt entry in the trailer must make reading throw CryptographicException;
			// this root node has no kids.
			Assert.Throws<CryptographicException>(() => Read(pdf, "/Encrypt " + encrypt + " 0 R"));
			
			PDFDecoder missing = new PDFDecoder();
			// A file that does not exist is not an error: ReadFile returns and PageCount stays 0.
			missing.ReadFile(Path.Combine(dir, "missing.pdf"));
			Assert.Equal(0, missing.PageCount);
		}
		
		[Fact]
		public void ParsersGiveEachValueItsType() {
			Dictionary<string, object> d = new Dictionary<string, object>();
			PDFDecoder.ParseDictionary("/Type/XObject/Width 640/Offset -12/Parent 7 0 R/Open true/Title(Scan 1)/Id<0A1B>" +
				"/Parms<</K -1>>/Arr[3 /Name 12 0 R 5]", d);
			
			Assert.Equal("XObject", ((ElementName)d["Type"]).Value);
			Assert.Equal(640, d["Width"]);
			Assert.Equal(-12, d["Offset"]);
			Assert.Equal(7, ((Reference)d["Parent"]).ReferenceId);
			Assert.Equal(true, d["Open"]);
			// Literal strings lose their parentheses, while the hex string stays as hex text and
			// is not turned into bytes.
			Assert.Equal("Scan 1", d["Title"]);
			Assert.Equal("0A1B", d["Id"]);
			Assert.Equal(-1, ((Dictionary<string, object>)d["Parms"])["K"]);
			PDFArray arr = (PDFArray)d["Arr"];
			// 12 0 R counts as one item, so the array has 4 items, not 6.
			Assert.Equal(4, arr.Count);
			Assert.Equal(3, arr.GetItem(0));
			Assert.Equal("Name", ((ElementName)arr.GetItem(1)).Value);
			Assert.Equal(12, ((Reference)arr.GetItem(2)).ReferenceId);
			Assert.Equal(5, arr.GetItem(3));
			
			// GetValue gives a Reference for 5 0 R and a boxed int for a bare number.
			Assert.Equal(5, ((Reference)PDFDecoder.GetValue("5 0 R", 0)).ReferenceId);
			Assert.Equal(12, PDFDecoder.GetValue("12", 0));
		}
	}
}
