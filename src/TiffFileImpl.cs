/*
 * Writes a single-strip, little-endian TIFF and reads through the first directory of an existing
 * one. WriteStream lays out an 8-byte header, then the caller's raw strip bytes at offset 8, then
 * an 11-entry directory whose values come from the public properties, which must be set first. The
 * two resolution rationals follow the directory. Open reads the header and the directory entries
 * one after another from a file.
 */
using System;
using System.IO;

namespace Mivolix.IO.Imaging {
	
	/// <summary>
	/// The values are the codes stored in the Compression directory entry; the Compression property
	/// carries one of them as an int.
	/// </summary>
	enum TiffCompression : int {
		IFD_CompressionNone = 1,
		IFD_CompressionG3 = 3,
		IFD_CompressionG4= 4,
		IFD_CompressionLZW = 5
	}
	
	class TiffFileImpl {
		
		/// <summary>
		/// Tag ids are shorts, so BinaryWriter emits each as the 2-byte entry ID field.
		/// </summary>
		const short IFD_ImageWidth              = 0x100;
		const short IFD_ImageLength             = 0x101;
		const short IFD_BitsPerSample           = 0x102;
		const short IFD_Compression             = 0x103;
		const short IFD_PhotometricInterpretation = 0x106;
		const short IFD_StripOffsets            = 0x111;
		const short IFD_RowsPerStrip            = 0x116;
		const short IFD_StripByteCounts         = 0x117;
		const short IFD_XResolusion             = 0x11A;
		const short IFD_YResolusion             = 0x11B;
		const short IFD_PlanarConfiguration     = 0x11C;
		const short IFD_ResolutionUnit          = 0x128;
		const short IFD_SamplesPerPixel         = 0x115;

		const int PlanarPixel = 1;
		const int PlanarPlane = 2;
		
		private byte[] intelByteOrder = new byte[] {0x49, 0x49};
		private byte[] motorolaByteOrder = new byte[] {0x4D, 0x4D};
		
		/// <summary>
		/// Field type codes are declared short, so each is written as the 2-byte entry type.
		/// </summary>
		public short IFD_TypeShort = 3;
		public short IFD_TypeLong = 4;
		public short IFD_TypeRational = 5;
		
		public int ImageWidth {get;set;}
		public int ImageHeight {get;set;}
		public int BitsPerSample {get;set;}
		public int Compression {get;set;}
		public short PhotometricInterpretation {get;set;}
		public int SamplesPerPixel {get;set;}
		public int XResolusion {get;set;}
		public int YResolusion {get;set;}
		
		
		public void Open(string fileName) {
			// Scratch buffer reused by every read; only its first four bytes are ever filled.
			byte[] tiffHeader = new byte[1024];
			
			using(FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				// Reads advance the stream in order, and BitConverter decodes each value in the
				// host's byte order.
				fs.Read(tiffHeader, 0, 2);
				fs.Read(tiffHeader, 0, 2); //TIFF id
				fs.Read(tiffHeader, 0, 4); //first IFD offset
				
				int ifdOffset = BitConverter.ToInt32(tiffHeader, 0);
				// The offset counts from the start of the file, so the directory is reached by
				// seeking from Begin.
				fs.Seek(ifdOffset, SeekOrigin.Begin);
				
				fs.Read(tiffHeader, 0, 2);
				var numOfEntry = BitConverter.ToInt16(tiffHeader, 0);
				for (int i =0; i < numOfEntry; i++) {
					/* entry struct is 12 bytes
					 * 2 byte -> entry ID
					 * 2 byte -> entry type
					 * 4 byte -> entry value count
					 * 4 byte -> entry value
					*/
					
					fs.Read(tiffHeader, 0, 2);
					var entryID = BitConverter.ToInt16(tiffHeader, 0);
					
					fs.Read(tiffHeader, 0, 2);
					var entryType = BitConverter.ToInt16(tiffHeader, 0);
					
					
					fs.Read(tiffHeader, 0, 4);
					var entryCount = BitConverter.ToInt32(tiffHeader, 0);
					
					fs.Read(tiffHeader, 0, 4);
					var entryVal = BitConverter.ToInt32(tiffHeader, 0);
				}
				
				fs.Read(tiffHeader, 0, 4); //next IFD offset
				var nextIfdOffset = BitConverter.ToInt32(tiffHeader, 0);
			}
			
		}
		
		public void WriteStream(Stream outStream, byte[] rawStripData) {
			
			// The writer is not disposed, so outStream stays open and the caller closes it. All
			// offsets below are absolute, so the stream should start at position 0.
			BinaryWriter bw = new BinaryWriter(outStream);
			
			//File header
			outStream.Write(intelByteOrder, 0, 2);
			
			//TIFF ID
			bw.Write((short)42);
			
			//First IFD offset
			bw.Write(8 + rawStripData.Length);
			
			//Strip data
			outStream.Write(rawStripData, 0, rawStripData.Length);

			// The count of 11 must match the entry blocks below. Adding an entry also shifts the
			// offsets computed for the two resolution rationals.
			bw.Write((short)0xB);

			// Each entry is an id, a type, a count and a 4-byte value. A 16-bit value written as
			// an int lands in the first two bytes: for example, width 640 becomes 80 02 00 00, so
			// values must fit in 16 bits.
			bw.Write(IFD_ImageWidth);
			bw.Write(IFD_TypeShort);
			bw.Write(1);
			bw.Write(ImageWidth);

			bw.Write(IFD_ImageLength);
			bw.Write(IFD_TypeShort);
			bw.Write(1);
			bw.Write(ImageHeight);

			bw.Write(IFD_BitsPerSample);
			bw.Write(IFD_TypeShort);
			bw.Write(1);
			bw.Write(BitsPerSample);

			bw.Write(IFD_Compression);
			bw.Write(IFD_TypeShort);
			bw.Write(1);
			bw.Write(Compression);

			bw.Write(IFD_PhotometricInterpretation);   
			bw.Write(IFD_TypeShort);
			bw.Write(1);
			// The cast keeps the value field at 4 bytes; writing the short directly would shift
			// every later entry by two bytes.
			bw.Write((int)PhotometricInterpretation);
			
			bw.Write(IFD_StripOffsets);
			bw.Write(IFD_TypeLong);
			bw.Write(1);
			// Strip data starts right after the 8-byte header.
			bw.Write(8);
			
			bw.Write(IFD_SamplesPerPixel);
			bw.Write(IFD_TypeShort);
			bw.Write(1);
			bw.Write(SamplesPerPixel);
			
			bw.Write(IFD_RowsPerStrip);
			bw.Write(IFD_TypeShort);
			bw.Write(1);
			// Rows per strip equals the height, so the whole image is one strip.
			bw.Write(ImageHeight);

			bw.Write(IFD_StripByteCounts);
			bw.Write(IFD_TypeLong);
			bw.Write(1);
			bw.Write(rawStripData.Length);	

			bw.Write(IFD_XResolusion);
			bw.Write(IFD_TypeRational);
			bw.Write(1);
			// Position here is at this entry's value field; +20 skips that field, the 12-byte Y
			// entry and the next-IFD word to reach the X rational. With 100 strip bytes, the IFD
			// is at 108, the X rational at 246 and the Y rational at 254.
			bw.Write((int)outStream.Position + 20);

			bw.Write(IFD_YResolusion);
			bw.Write(IFD_TypeRational);
			bw.Write(1);
			// +16 skips this value field, the next-IFD word and the 8-byte X rational.
			bw.Write((int)outStream.Position + 16);
			
			// A zero next-directory offset ends the chain. Each resolution then follows as its
			// numerator over a denominator of 1.
			bw.Write(0);
			bw.Write(XResolusion);
			bw.Write(1);
			bw.Write(YResolusion);
			bw.Write(1);
		
		}
		
		public void WriteFile(string fileName, byte[] stripData) {
			// FileMode.Create replaces any existing file, and the using block closes the stream
			// that WriteStream leaves open.
			using(FileStream tiffOut = new FileStream(fileName, FileMode.Create)) {
				WriteStream(tiffOut, stripData);
			}
		}
		
		
	}

}
