using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Mivolix.IO.Imaging.Tests {
	/// <summary>
	/// Writes a PDF in the layout that PDFDecoder.ReadFile reads: object 1 is the catalog,
	/// 2 the Info dictionary and 3 the root of the page tree.
	/// </summary>
	class TestPdf {
		readonly List<byte[]> objects = new List<byte[]>();
		
		public TestPdf(string producer = "Mivolix Scan") {
			Add("<</Type/Catalog/Pages 3 0 R>>");
			Add("<</Producer(" + producer + ")>>");
			Reserve();
		}
		
		public int Reserve() {
			objects.Add(null);
			return objects.Count;
		}
		
		public int Add(string text) {
			objects.Add(Encoding.ASCII.GetBytes(text));
			return objects.Count;
		}
		
		public void Set(int id, string text) {
			objects[id - 1] = Encoding.ASCII.GetBytes(text);
		}
		
		/// <summary>
		/// Sets a page tree node; type is "/Type/Pages" or empty.
		/// </summary>
		public void SetNode(int id, string type, params int[] kids) {
			Set(id, "<<" + type + "/Kids[" + string.Join(" ", kids.Select(k => k + " 0 R")) + "]/Count " + kids.Length + ">>");
		}
		
		/// <summary>
		/// Adds a stream object whose /Length is an indirect reference.
		/// </summary>
		public int AddStream(string entries, byte[] data) {
			int length = Add(data.Length.ToString());
			byte[] head = Encoding.ASCII.GetBytes("<<" + entries + "/Length " + length + " 0 R>>\nstream\n");
			byte[] tail = Encoding.ASCII.GetBytes("\nendstream");
			objects.Add(head.Concat(data).Concat(tail).ToArray());
			return objects.Count;
		}
		
		public int AddImage(string filter, int width, int height, byte[] data, string extra = "") {
			return AddStream("/Type/XObject/Subtype/Image/Width " + width + "/Height " + height + "/Filter/" + filter + extra, data);
		}
		
		public int AddJpeg(Bitmap bmp, string extra = "") {
			return AddImage("DCTDecode", bmp.Width, bmp.Height, Save(bmp, ImageFormat.Jpeg), extra);
		}
		
		/// <summary>
		/// Adds a page listing the images as /Im0, /Im1, ... whose content draws the first
		/// `drawn` of them in turn, each "/ImN Do" on a line of its own.
		/// </summary>
		public int AddPage(int parent, string mediaBox, int drawn, params int[] images) {
			int resources = Add("<</XObject<<" + string.Concat(images.Select((id, i) => "/Im" + i + " " + id + " 0 R")) + ">>>>");
			string content = "q\n" + string.Concat(Enumerable.Range(0, drawn).Select(i => "/Im" + i + " Do\n")) + "Q\n";
			int contents = AddStream("/Filter/FlateDecode", Zlib(Encoding.ASCII.GetBytes(content)));
			return Add("<</Type/Page/Parent " + parent + " 0 R" + mediaBox + "/Resources " + resources + " 0 R/Contents " + contents + " 0 R>>");
		}
		
		public string Save(string path, string trailerExtra = "") {
			using (FileStream fs = new FileStream(path, FileMode.Create)) {
				List<long> offsets = new List<long>();
				Write(fs, "%PDF-1.4\n");
				for (int i = 0; i < objects.Count; i++) {
					offsets.Add(fs.Position);
					Write(fs, (i + 1) + " 0 obj\n");
					fs.Write(objects[i], 0, objects[i].Length);
					Write(fs, "\nendobj\n");
				}
				long xref = fs.Position;
				Write(fs, "xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
				foreach (long offset in offsets) {
					Write(fs, offset.ToString("D10") + " 00000 n \n");
				}
				Write(fs, "trailer\n<</Size " + (objects.Count + 1) + "/Root 1 0 R/Info 2 0 R" + trailerExtra + ">>\nstartxref\n" + xref + "\n%%EOF\n");
			}
			return path;
		}
		
		public static byte[] Save(Image image, ImageFormat format) {
			using (MemoryStream ms = new MemoryStream()) {
				image.Save(ms, format);
				return ms.ToArray();
			}
		}
		
		static void Write(Stream s, string text) {
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			s.Write(bytes, 0, bytes.Length);
		}
		
		static byte[] Zlib(byte[] data) {
			using (MemoryStream ms = new MemoryStream()) {
				ms.WriteByte(0x78);
				ms.WriteByte(0x9C);
				using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true)) {
					ds.Write(data, 0, data.Length);
				}
				uint a = 1, b = 0;
				foreach (byte d in data) {
					a = (a + d) % 65521;
					b = (b + a) % 65521;
				}
				ms.Write(BitConverter.GetBytes((b << 16) | a).Reverse().ToArray(), 0, 4);
				return ms.ToArray();
			}
		}
	}
}
