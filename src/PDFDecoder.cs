using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Drawing;

using System.IO.Compression;

using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Mivolix.IO.Imaging
{
    /// <summary>
    ///  Provides a PDF file decoder.
    /// </summary>
    public class PDFDecoder
    {
        /// <summary>
        /// One PDFPageInfo per page, in the order pages are reached by the Kids walk; PageCount
        /// returns its count and GetImage indexes into it by page number.
        /// </summary>
        private List<PDFPageInfo> images = new List<PDFPageInfo>();

        /// <summary>
        /// Holds the text after "%PDF-" on the first line, for example "1.4" for a "%PDF-1.4"
        /// header.
        /// </summary>
        private string pdfVersion;
        private Dictionary<int, string> objDictionary = new Dictionary<int, string>();
        /// <summary>
        /// Maps an object number to its byte offset from the xref table. Every lookup uses the
        /// indexer, so a missing object number throws KeyNotFoundException, which ReadFile turns
        /// into NotSupportedException.
        /// </summary>
        private Dictionary<int, long> objPositionDictionary = new Dictionary<int, long>();
        /// <summary>
        /// Replaced by ReadDictionary with the parsed trailer; later code reads its Root and Info
        /// entries as Reference values, so both must be indirect references.
        /// </summary>
        private Dictionary<string, object> trailerDictionary = new Dictionary<string, object>();
        private const string PDFHeader = "%PDF";
        private const string EofMarker = "%%EOF";
        private const string TralerHeader = "trailer";
        private const string DictionaryBracket_Begin = "<<";
        private const string DictionaryBracket_End = ">>";
        private const string RootKey = "Root";
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes; ReadJPEGImage reads smaller images with one Read call
        /// and larger ones in 1024-byte chunks.
        /// </summary>
        private const int BigImageSize = 1024 * 1024 * 4;

        /// <summary>
        /// Holds a parsed image XObject dictionary together with its resource name, its object
        /// number and Count. Count is the number of characters GetDictionary read from the object
        /// start up to the closing '&gt;', and ReadPage adds it to the object offset to find where
        /// scanning for the stream keyword begins.
        /// </summary>
        private class PdfXObject
        {
            Dictionary<string, object> xObj;

            public PdfXObject(string name, int count, Dictionary<string, object> value, int objectId)
            {
                this.xObj = value;
                this.Name = name;
                this.Count = count;
                this.Id = objectId;
            }

            public string Name { get; protected set; }
            public int Id { get; protected set; }
            public int Count { get; protected set; }

            /// <summary>
            /// Throws KeyNotFoundException for a missing key; callers check ContainsKey first for
            /// optional entries such as DecodeParms and SMask.
            /// </summary>
            public object this[string index]
            {
                get
                {
                    return xObj[index];
                }
            }

            internal bool ContainsKey(string key)
            {
                return xObj.ContainsKey(key);
            }
        }

        /// <summary>
        /// Return the file name of the PDF data, if it is an file.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Return the page count of the PDF file.
        /// </summary>
        public int PageCount
        {
            get { return images.Count; }
        }

        /// <summary>
        /// Reads a PDF file.
        /// </summary>
        /// <param name="fileName">The name of the PDF file to read.</param>
        public void ReadFile(string fileName)
        {
            // Stored before parsing because GetImage reopens the file by this name each time it
            // decodes an image.
            this.FileName = fileName;
            // Clearing first means a failed or repeated read does not mix pages from an earlier
            // file into PageCount.
            images.Clear();

            // Exception handling: an IOException, such as a missing file, is swallowed and leaves
            // PageCount at whatever was collected (zero if opening failed). A
            // CryptographicException raised for an encrypted trailer reaches the caller. Any other
            // parse failure reaches the caller as NotSupportedException.
            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    // Decoded as ASCII so that one character stands for one byte; GetDictionary's
                    // character count is then added to byte offsets. Bytes above 127 only ever
                    // appear inside streams, which are read through fs.
                    StreamReader sr = new StreamReader(fs, System.Text.Encoding.ASCII);
                    // ReadPDFRoot must run first: it fills objPositionDictionary and
                    // trailerDictionary, which ReadInfo and every later lookup depend on.
                    ReadPDFRoot(fs, sr);
                    ReadInfo(fs, sr);

                    // get ROOT pos
                    long rootPos = objPositionDictionary[((Reference)trailerDictionary[RootKey]).ReferenceId];

                    // read root object
                    fs.Seek(rootPos, SeekOrigin.Begin);
                    // The reader buffers ahead of the stream, so after each Seek its buffer must
                    // be discarded or the next read would return text from the old position.
                    sr.DiscardBufferedData();

                    // GetObjectString gathers the lines from "n g obj" through endobj;
                    // TrimObjString then leaves only the object body, such as "<< /Type /Catalog
                    // /Pages 2 0 R >>".
                    string objString = GetObjectString(sr);

                    if (!string.IsNullOrEmpty(objString))
                    {
                        objString = TrimObjString(objString);

                        // The catalog body starts with "<<", so GetValue returns a dictionary; its
                        // Pages entry must be a Reference or the cast throws.
                        Dictionary<string, object> objects = (Dictionary<string, object>)GetValue(objString, 0);
                        long pagesPos = this.objPositionDictionary[((Reference)objects["Pages"]).ReferenceId];

                        fs.Seek(pagesPos, SeekOrigin.Begin);
                        sr.DiscardBufferedData();
                        objString = TrimObjString(GetObjectString(sr));

                        // ReadPagesObject walks the Kids tree and appends one PDFPageInfo to
                        // images for each page it reaches.
                        objString = ReadPagesObject(fs, sr, objString);
                    }
                }
            }
            catch (IOException)
            {
                // file cannot open or don't find.
            }
            catch (CryptographicException ce)
            {
                throw ce;
            }
            catch (Exception /*ex*/)
            {
                // failed to parse.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Requires an Info reference in the trailer. The Producer entry, upper-cased with the
        /// invariant culture, must equal one fixed name; a missing key, a non-string value or a
        /// different name all end as NotSupportedException.
        /// </summary>
        private void ReadInfo(FileStream fs, StreamReader sr)
        {
            long infoPos = objPositionDictionary[((Reference)trailerDictionary["Info"]).ReferenceId];

            // Each object is read by seeking to its xref offset and discarding the reader buffer,
            // the same pattern used throughout this class.
            fs.Seek(infoPos, SeekOrigin.Begin);
            sr.DiscardBufferedData();

            string objString = GetObjectString(sr);
            objString = TrimObjString(objString);

            Dictionary<string, object> objects = (Dictionary<string, object>)GetValue(objString, 0);
            try
            {
                string producer = (string)objects["Producer"];
                if (producer.ToUpper(CultureInfo.InvariantCulture)!= "MIVOLIX SCAN")
                {
                    throw new NotSupportedException();
                }
            }
            catch (Exception /*ex*/)
            {
                throw new NotSupportedException();
            }
        }

        private void ReadPDFRoot(FileStream fs, StreamReader sr)
        {
            // The reader is still at the start of the file here, so the first line must begin with
            // "%PDF".
            string versionLine = sr.ReadLine();

            if (versionLine.IndexOf(PDFHeader) != 0)
            {
                // not valid PDF
                throw new NotSupportedException();
            }

            // A header line of exactly "%PDF" is shorter than "%PDF-" and makes Substring throw,
            // which ReadFile reports as NotSupportedException.
            this.pdfVersion = versionLine.Substring("%PDF-".Length);

            // find Xrefpos
            long xRefPos = FindXrefPos(fs, sr, 1);
            if (xRefPos < 0)
            {
                xRefPos = FindXrefPos(fs, sr, 0);
            }
            if (xRefPos < 0)
            {
                xRefPos = FindXrefPos(fs, sr, 2);
            }

            // read xref table
            ReadXref(sr, xRefPos);

            // read trailer
            FindTrailer(sr);

            // ReadDictionary continues from the line after "trailer" and parses the outer << >>
            // block.
            trailerDictionary = ReadDictionary(sr);

            // Encrypted files are rejected with CryptographicException, which ReadFile lets
            // through unchanged.
            if (trailerDictionary.ContainsKey("Encrypt"))
            {
                throw new CryptographicException();
            }

            if (!trailerDictionary.ContainsKey(RootKey))
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Parses a Pages node whose Kids entry must be a PDFArray, and hands each Reference kid to
        /// ReadPages; kids that are not references are skipped. The given string is returned
        /// unchanged.
        /// </summary>
        private string ReadPagesObject(FileStream fs, StreamReader sr, string objString)
        {
            Dictionary<string, object> objects;
            PDFArray kids;
            //retrun all kids pages
            objects = (Dictionary<string, object>)GetValue(objString, 0);
            kids = (PDFArray)objects["Kids"];

            for (int i = 0; i < kids.Count; i++)
            {
                object obj = kids.GetItem(i);
                if (obj is Reference)
                {
                    Reference xPageRef = (Reference)obj;
                    ReadPages(fs, sr, xPageRef);
                }
            }

            return objString;
        }

        /// <summary>
        /// Resolves one kid by its xref offset and looks at its Type. "Pages" recurses through
        /// ReadPagesObject and "Page" is read by ReadPage. Without a usable Type, a Kids entry is
        /// walked one level deep, and each referenced kid is read directly as a page without
        /// checking its Type.
        /// </summary>
        private void ReadPages(FileStream fs, StreamReader sr, Reference pageRef)
        {
            long position;
            Dictionary<string, object> pageDictionary;
            string pageString;

            // pageRef.ReferenceId must be in the xref table or the indexer throws.
            position = this.objPositionDictionary[pageRef.ReferenceId];
            fs.Seek(position, SeekOrigin.Begin);
            sr.DiscardBufferedData();

            //get page contents string
            pageString = TrimObjString(GetObjectString(sr));

            //get page dictionary
            pageDictionary = (Dictionary<string, object>)GetValue(pageString, 0);

            // Typeプロパティに解析中のオブジェクトの種類が記述されている
            if (pageDictionary.ContainsKey("Type") && pageDictionary["Type"] is ElementName)
            {
                //Typeプロパティの値が　"Pages"・・・子階層もPagesオブジェクト
                if (((ElementName)pageDictionary["Type"]).Value == "Pages")
                {
                    ReadPagesObject(fs, sr, pageString);
                    return;
                }
                // "Page"→ページ配下までオブジェクトが至ってない
                else if (((ElementName)pageDictionary["Type"]).Value == "Page")
                {
                    ReadPage(fs, sr, pageString);
                    return;
                }
            }
            // Fallback for nodes without a Name-valued Type entry, or with some other Type; a node
            // that has neither a matching Type nor Kids adds no page.
            if (pageDictionary.ContainsKey("Kids"))
            {
                PDFArray xKids = (PDFArray)pageDictionary["Kids"];
                for (int i = 0; i < xKids.Count; i++)
                {
                    object obj = xKids.GetItem(i);
                    if (obj is Reference)
                    {
                        Reference xPageRef = (Reference)obj;
                        position = this.objPositionDictionary[xPageRef.ReferenceId];
                        fs.Seek(position, SeekOrigin.Begin);
                        sr.DiscardBufferedData();

                        //get page contents string
                        string pageString2 = TrimObjString(GetObjectString(sr));

                        ReadPage(fs, sr, pageString2);
                    }
                }
            }
        }


        /// <summary>
        /// Builds the PDFPageInfo for one Page dictionary. Resources must be an indirect Reference
        /// whose object holds an inline XObject dictionary mapping resource names to References,
        /// and each referenced XObject must be an image stream with Filter, Width, Height and an
        /// indirect Length.
        /// </summary>
        private void ReadPage(FileStream fs, StreamReader sr, string objString)
        {
            Dictionary<string, object> pageDictionary;
            String pageContents;

            pageDictionary = (Dictionary<string, object>)GetValue(objString, 0);

            long position;
            Dictionary<string, object> resources;
            Dictionary<string, object> xObject;

            // get Resource dictionary
            // pageDictionaryから取得
            position = this.objPositionDictionary[((Reference)pageDictionary["Resources"]).ReferenceId];
            fs.Seek(position, SeekOrigin.Begin);
            sr.DiscardBufferedData();

            //xObject
            objString = TrimObjString(GetObjectString(sr));
            // This is the Resources object itself; its XObject entry is cast directly to a
            // dictionary, so an XObject given as a reference would fail here.
            resources = (Dictionary<string, object>)GetValue(objString, 0);
            xObject = (Dictionary<string, object>)resources["XObject"];

            // Inflates the page's content stream now, while the file is open, so GetImage can
            // later look for image names without rereading the file.
            pageContents = ReadPageContent(fs, sr, position, pageDictionary);


            List<string> xobjKeyList = new List<string>();

            foreach (string key in xObject.Keys)
            {
                xobjKeyList.Add(key);
            }


            // GetXObject parses each image dictionary and records how many characters precede its
            // closing '>', which the stream position calculation below relies on.
            List<PdfXObject> xobjList = new List<PdfXObject>();
            foreach (string key in xobjKeyList)
            {
                position = this.objPositionDictionary[((Reference)xObject[key]).ReferenceId];
                xobjList.Add(GetXObject(key, fs, sr, position, ((Reference)xObject[key]).ReferenceId));
            }


            // get page size in point.
            // Epsonスキャンが生成した標準的なPDFにはMediaBoxelementが無かったが
            // （代わりにcm行で座標変換）、他のアプリが生成したPDFにMediaBoxがあるかもしれないので
            // あれば読んでPageSizeを正しくセットする
            Size SizeInPoint = GetPageSize(pageDictionary);



            List<PDFImageInfo> imageInfo = new List<PDFImageInfo>();
            foreach (PdfXObject xObjResource in xobjList)
            {
                // GetLength seeks elsewhere to read the Length object, which is why the stream is
                // seeked again afterwards.
                long imageLength = GetLength((Reference)xObjResource["Length"], sr, fs);

                // Object offset plus Count lands on the closing '>' of the image dictionary, the
                // point from which SkipStreamHeader looks for the stream keyword.
                position = this.objPositionDictionary[xObjResource.Id] + xObjResource.Count;
                fs.Seek(position, SeekOrigin.Begin);
                sr.DiscardBufferedData();

                // Reading Stream Header and Skip Until Reading Stream Contents
                SkipStreamHeader(fs, xObjResource.Count);
                // Skip Return
                fs.ReadByte();

                // Keeps the recorded byte range inside the file; a negative or overlong Length
                // rejects the whole file through ReadFile's catch.
                if (imageLength < 0 || imageLength > fs.Length - fs.Position)
                {
                    throw new InvalidOperationException();
                }

                // Create Decoding Information of PDF Image
                PDFImageInfo imgInfo = CreatePDFImageInfo(xObjResource, fs.Position, imageLength, SizeInPoint.Width, SizeInPoint.Height);
                imageInfo.Add(imgInfo);
            }

            // The page keeps every image in resource order; PDFPageInfo.Image returns the first
            // one as the default.
            images.Add(new PDFPageInfo(imageInfo, pageContents));
        }

        /// <summary>
        /// Reads an XObject's dictionary straight from the stream rather than through
        /// GetObjectString, because the object continues with binary stream data instead of
        /// reaching endobj on a text line.
        /// </summary>
        private PdfXObject GetXObject(string key, FileStream fs, StreamReader sr, long position, int objectId)
        {
            // Positionで指定されている場所まで　B[（ファイルストリーム）、Bのストリームを操作
            fs.Seek(position, SeekOrigin.Begin);
            sr.DiscardBufferedData();

            StringBuilder builder = new StringBuilder();
            // StreamReader から /<</ 間を削除
            int count = GetDictionary(sr, builder);

            string xObjString = builder.ToString();
            return new PdfXObject(key, count, (Dictionary<string, object>)GetValue(xObjString, 0), objectId);
        }

        /// <summary>
        ///  Get page size (in point !) from page dictionary.
        /// </summary>
        /// <param name="pageDictionary">Page dictionary containing size information.</param>
        /// <returns></returns>
        private static Size GetPageSize(Dictionary<string, object> pageDictionary)
        {
            // get page size in point.
            if (pageDictionary.ContainsKey("MediaBox"))
            {
                // MediaBox values come from array parsing, which rounds decimals to int. For
                // example, [0 0 612 792] gives a 612 by 792 point size. A reference in place of a
                // number would make the int cast throw.
                PDFArray mediaBox = (PDFArray)pageDictionary["MediaBox"];
                int leftBottomX = (int)mediaBox.GetItem(0);
                int leftBottomY = (int)mediaBox.GetItem(1);
                int rightTopX = (int)mediaBox.GetItem(2);
                int rightTopY = (int)mediaBox.GetItem(3);
                return new Size(rightTopX - leftBottomX, rightTopY - leftBottomY);
            }
            //Epsonのは取れない
            return new Size(0, 0);
        }

        /// <summary>
        /// Returns the page's content stream text, or an empty string without Contents. Contents
        /// must be a single Reference to a stream whose Length is an indirect Reference; the
        /// incoming position argument is overwritten before use.
        /// </summary>
        private string ReadPageContent(FileStream fs, StreamReader sr, long position, Dictionary<string, object> pageDictionary)
        {
            if (pageDictionary.ContainsKey("Contents"))
            {
                //Streamで圧縮されたデータを取りに行く
                position = this.objPositionDictionary[((Reference)pageDictionary["Contents"]).ReferenceId];
                fs.Seek(position, SeekOrigin.Begin);
                sr.DiscardBufferedData();

                StringBuilder sb = new StringBuilder();
                // The dictionary text is collected only to read Length; its character count
                // sb.Length is passed to SkipStreamHeader, whose return value is not used here.
                GetDictionary(sr, sb);
                Dictionary<string, object> contentDictionary = (Dictionary<string, object>)GetValue(sb.ToString(), 0);
                int length = (int)GetLength((Reference)contentDictionary["Length"], sr, fs);

                // Seeks again because GetLength moved the stream to the Length object.
                position = this.objPositionDictionary[((Reference)pageDictionary["Contents"]).ReferenceId];
                fs.Seek(position, SeekOrigin.Begin);
                sr.DiscardBufferedData();

                SkipStreamHeader(fs, sb.Length);
                fs.ReadByte();

                // At least two bytes are required because the first two are skipped before
                // inflating; the range must also fit in the rest of the file.
                if (length < 2 || length > fs.Length - fs.Position)
                {
                    throw new InvalidOperationException();
                }

                byte[] bytes = new byte[length + 1];
                fs.Read(bytes, 0, length);
                byte[] buffer = new byte[1024];

                // FlateDecode data is in zlib format; skipping its two-byte header leaves raw
                // deflate data, which is what DeflateStream decompresses.
                using (MemoryStream ms = new MemoryStream(bytes, 2, length - 2))
                {
                    using (MemoryStream texts = new MemoryStream())
                    {
                        DeflateStream inflater = new DeflateStream(ms, CompressionMode.Decompress);
                        // Inflates in 1024-byte pieces until Read returns 0, collecting the output
                        // in texts.
                        while (true)
                        {
                            int readDataSize = inflater.Read(buffer, 0, buffer.Length);
                            if (readDataSize <= 0)
                            {
                                break;
                            }
                            texts.Write(buffer, 0, readDataSize);
                        }
                        // The inflated operators are kept as ASCII text; GetImage later scans them
                        // for lines that start with a resource name.
                        return System.Text.Encoding.ASCII.GetString(texts.ToArray());
                    }
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        ///  Create page decoding information of PDF Image resource object.
        /// </summary>
        /// <param name="xObjResource"> Resource object to make PdfImageInfo </param>
        /// <param name="position"> position in the PDF stream of the resource object. </param>
        /// <param name="lengthOfImage"> Length of the resource object stream data(==imageData) </param>
        /// <param name="widthInPoint"> Image width in point if exists, otherwise 0.</param>
        /// <param name="heightInPoint"> Image height in point if exists, othewise 0.</param>
        /// <returns></returns>
        private static PDFImageInfo CreatePDFImageInfo(PdfXObject xObjResource, long position, long lengthOfImage,
                    int widthInPoint, int heightInPoint)
        {
            // Copies one image XObject's dictionary into a PDFImageInfo. Filter must be a Name and
            // Width and Height must be ints, or the casts throw; the stream position and length
            // come from ReadPage.
            PDFImageInfo im = new PDFImageInfo();

            im.Position = position;
            im.Length = lengthOfImage;
            im.Filter = ((ElementName)xObjResource["Filter"]).Value;
            im.ImageWidth = (int)xObjResource["Width"];
            im.ImageHeight = (int)xObjResource["Height"];
            // A zero or negative size is rejected before any decoding, which also keeps the
            // resolution arithmetic in ReadTiffImage from dividing by image sizes of zero.
            if (im.ImageWidth <= 0 || im.ImageHeight <= 0)
            {
                throw new InvalidOperationException();
            }
            im.WidthInPoint = widthInPoint;
            im.HeightInPoint = heightInPoint;
            im.ObjectName = xObjResource.Name;
            im.ReferenceId = xObjResource.Id;

            // 各PDF_XOBJECTの要素を調べる、DecodeParaメンバの値はObjectを問わず存在したりしなかったりする
            if (xObjResource.ContainsKey("DecodeParms"))
            {
                // Only an inline DecodeParms dictionary is accepted; K must be an int and BlackIs1
                // a bool, and BlackIs1 only parses when its text is exactly "true" or "false".
                Dictionary<string, object> decodeParam = (Dictionary<string, object>)xObjResource["DecodeParms"];
                if (decodeParam.ContainsKey("K"))
                {
                    im.KParam = (int)decodeParam["K"];
                }
                if (decodeParam.ContainsKey("BlackIs1"))
                {
                    im.BlackIs1 = (bool)decodeParam["BlackIs1"];
                }
            }
            // Stores the object number of the soft mask; the constructor's default of -1 means no
            // mask, and GetImage only treats values above 0 as a mask.
            if (xObjResource.ContainsKey("SMask"))
            {
                im.SMask = ((Reference)xObjResource["SMask"]).ReferenceId;
            }

            return im;

        }

        /// <summary>
        /// To obtain the page information of the given page number.
        /// </summary>
        /// <param name="pageIndex">Page number to get the information.</param>
        /// <returns>Return the page information of the given page number on the interface. </returns>
        public IPdfPage GetImage(int pageIndex)
        {
            // The page's first image, returned decoded when no content-stream line names one of
            // the page's images; an out-of-range pageIndex throws from the list indexer.
            PDFImageInfo xObjResource = images[pageIndex].Image;
            string contentString = images[pageIndex].Contents;

            IPdfPage img = null;
            // Scans the inflated content stream line by line; a line such as "/Im1 Do" gives
            // tokens "Im1" and "Do", and the first token is looked up among this page's images by
            // resource name.
            StringReader reader = new StringReader(contentString);
            string editLine = reader.ReadLine();

            while (editLine != null)
            {
                IPdfPage imTmp;
                if (editLine.Length > 0 && editLine[0] == '/')
                { // 通常行でイメージ行だったら
                    string[] tokens = editLine.Substring(1).Split(new[] { '\r', '\t', '\n', '\0', '\f', ' ' });
                    if (tokens.Length > 0)
                    {
                        PDFImageInfo imageByName = images[pageIndex].GetImageByName(tokens[0]);
                        if (imageByName != null)
                        {
                            // The first named image becomes the base page. Each later named image
                            // is composited only if it has an SMask; later images without a mask
                            // are ignored.
                            if (img == null)
                            {
                                // 初期値は必ずnullなので最初の一回通ったらあとは通らないIf内容
                                img = GetImage(imageByName);
                            }
                            else if (imageByName.SMask > 0 && img != null)
                            {

                                // Each masked image is decoded and its mask is found by object
                                // number among this page's images, so the mask stream must also be
                                // listed in the page's XObject resources.
                                imTmp = GetImage(imageByName);
                                try
                                {
                                    var maskPdfImageInfo = images[pageIndex].GetImageByReferenceId(imageByName.SMask);
                                    IPdfPage maskImage = GetImage(maskPdfImageInfo);
                                    try
                                    {
                                        //imgにmask付きのimgTmpをセットする
                                        img = CreateTargetPage(img, maskImage);

                                        //利用maskImage大小，克隆一份imgTmp，图层和背景色保持和imgTmp一致，并规定绘制方式
                                        using (Bitmap imgTmpCloned = new Bitmap(img.Bitmap.Width, img.Bitmap.Height, imTmp.Bitmap.PixelFormat))
                                        {
                                            using (Graphics gWork = Graphics.FromImage(imgTmpCloned))
                                            {
                                                gWork.SmoothingMode = SmoothingMode.None;
                                                gWork.InterpolationMode = InterpolationMode.NearestNeighbor;
                                                gWork.DrawImage(imTmp.Bitmap, new Rectangle(0, 0, imgTmpCloned.Width, imgTmpCloned.Height), new Rectangle(0, 0, imTmp.Bitmap.Width, imTmp.Bitmap.Height), GraphicsUnit.Pixel);
                                            }

                                            using (Graphics g = Graphics.FromImage(img.Bitmap))
                                            {
                                                // Draws the overlay onto the base bitmap, keeping
                                                // only the pixels whose mask bit is set.
                                                DrawMaskedImage(g, imgTmpCloned, maskImage.Bitmap, maskPdfImageInfo.BlackIs1);//imgTmpCloned为原图，maskImage为蒙版
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // The temporary mask and overlay are always released; only
                                        // img leaves this method, and the caller owns it and must
                                        // Dispose it.
                                        if (maskImage != null)
                                        {
                                            maskImage.Dispose();
                                        }
                                    }
                                }
                                finally
                                {
                                    if (imTmp != null)
                                    {
                                        imTmp.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }


                editLine = reader.ReadLine();
            }
            if (img != null)
            {
                return img;
            }

            // No content line matched a known image name, so the page's first image is decoded on
            // its own.
            return GetImage(xObjResource);
        }

        /// <summary>
        /// Create a new IPdfPage object with the specified size.
        /// </summary>
        /// <param name="img">The "bitmap (== color)" represents the original image.</param>
        /// <param name="maskImage">The image data after “mask processing”, you can refer to this image's size info.</param>
        /// <returns>Return PdfPage with specied size.</returns>
        private static IPdfPage CreateTargetPage(IPdfPage img, IPdfPage maskImage)
        {
            // The new bitmap takes the mask's width and height and the original's pixel format,
            // and the original is stretched onto it with nearest-neighbour sampling.
            Bitmap imCloned = new Bitmap(maskImage.Bitmap.Width, maskImage.Bitmap.Height, img.Bitmap.PixelFormat);
            using (Graphics g = Graphics.FromImage(imCloned))
            {
                g.SmoothingMode = SmoothingMode.None;
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.DrawImage(img.Bitmap, new Rectangle(0, 0, imCloned.Width, imCloned.Height), new Rectangle(0, 0, img.Bitmap.Width, img.Bitmap.Height), GraphicsUnit.Pixel);
                //GDIRelyPdfImageを解放する
                img.Dispose();
            }
            // The copy is drawn fresh rather than loaded from a stream, so no MemoryStream has to
            // stay alive with it.
            return new PdfPage(imCloned, null);
        }


        /// <summary>
        /// Turns overlayImage into a 32bpp ARGB copy whose alpha comes from the 1bpp mask, then
        /// draws it onto g. If the mask is not 1bpp indexed or the overlay is not 24bpp RGB, it
        /// returns without drawing and the base stays unchanged.
        /// </summary>
        private void DrawMaskedImage(Graphics g, Bitmap overlayImage, Bitmap maskImage, bool blackIs1)
        {
            byte transparentAlpha = 0;
            byte opaqueAlpha = 255;

            if (maskImage.PixelFormat != PixelFormat.Format1bppIndexed)
            {
                return;
            }
            if (overlayImage.PixelFormat != PixelFormat.Format24bppRgb)
            {
                return;
            }

            // One row at a time: the output row, the matching overlay row and the matching mask
            // row are locked, copied into the managed arrays, merged, and written back.
            using (Bitmap maskedImage = new Bitmap(overlayImage.Width, overlayImage.Height, PixelFormat.Format32bppArgb))
            {
                // These row buffers are reused for every row of the output image.
                byte[] foreColorArray = new byte[maskedImage.Width * 4];
                byte[] backColorArray = new byte[maskedImage.Width * 4];

                byte[] maskLineArray = new byte[maskedImage.Width];

                for (int i = 0; i < maskedImage.Height; i++)
                {
                    //maskedImage縦方向loop
                    BitmapData writer = maskedImage.LockBits(new Rectangle(0, i, maskedImage.Width, 1), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                    #region 新maskedImage
                    //overlayImage(original) 高さ
                    int overlayRow = i * overlayImage.Height / maskedImage.Height;
                    BitmapData readerBack = overlayImage.LockBits(new Rectangle(0, overlayRow, overlayImage.Width, 1), ImageLockMode.ReadOnly, overlayImage.PixelFormat);
                    //maskImage row
                    int maskRow = i * maskImage.Height / maskedImage.Height;
                    BitmapData readerMask = maskImage.LockBits(new Rectangle(0, maskRow, maskImage.Width, 1), ImageLockMode.ReadOnly, maskImage.PixelFormat);

                    Marshal.Copy(writer.Scan0, foreColorArray, 0, writer.Stride);
                    Marshal.Copy(readerBack.Scan0, backColorArray, 0, readerBack.Stride);
                    Marshal.Copy(readerMask.Scan0, maskLineArray, 0, readerMask.Stride);
                    #endregion

                    int maskedImageWidth = maskedImage.Width;
                    int nOverlayImageReaderWidth = readerBack.Width;
                    int readerMaskWidth = readerMask.Width;

                    #region mask背景色抜き出し判定（白い部分を背景色にしていく作業）
                    //maskedImage横方向loop
                    for (int j = 0; j < maskedImageWidth; j++)
                    {
                        // 24bpp rows hold 3 bytes per pixel in blue, green, red order, so copying
                        // three bytes into the first three of each 4-byte ARGB pixel keeps the
                        // colour. For example, pixel 10 at equal widths reads bytes 30 to 32.
                        int overlayPixelIndex = 3 * (j * nOverlayImageReaderWidth / maskedImageWidth);//3は背景色のピクセル数。アルファは含まず
                        int readerMaskIndex = j * readerMaskWidth / maskedImageWidth;
                        int readerMaskWidthByte = readerMaskIndex / 8;//mask画像（１ビットで２色）を倍算する数

                        #region 背景色をrGBAとstride用の配列に格納していく
                        foreColorArray[j * 4] = backColorArray[overlayPixelIndex];
                        foreColorArray[j * 4 + 1] = backColorArray[overlayPixelIndex + 1];
                        foreColorArray[j * 4 + 2] = backColorArray[overlayPixelIndex + 2];
                        #endregion

                        #region mask処理（対象とするRGBAピクセルでマスク処理を行う）
                        // 1bpp rows pack 8 pixels per byte, leftmost pixel in the high bit. Mask
                        // pixel 10 is bit 7 - 2 = 5 of byte 1; a 0 bit makes the output pixel
                        // transparent and a 1 bit makes it opaque.
                        if (((maskLineArray[readerMaskWidthByte] >> (7 - readerMaskIndex % 8)) & 0x01) == 0)
                        {
                            foreColorArray[j * 4 + 3] = transparentAlpha;
                        }
                        else
                        {
                            foreColorArray[j * 4 + 3] = opaqueAlpha;
                        }
                        #endregion
                    }
                    // Writes the merged row back before all three locks are released, so the next
                    // row can lock fresh rectangles.
                    Marshal.Copy(foreColorArray, 0, writer.Scan0, writer.Stride);
                    #endregion


                    maskImage.UnlockBits(readerMask);
                    overlayImage.UnlockBits(readerBack);
                    maskedImage.UnlockBits(writer);
                }
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.CompositingMode = CompositingMode.SourceOver;


                #region 画像allpage描画時に背景色抜きのmask付きimgを追加する
                // SourceOver compositing lets transparent pixels keep the base image and opaque
                // pixels replace it, stretched to the overlay's size.
                g.DrawImage(maskedImage, new Rectangle(0, 0, overlayImage.Width, overlayImage.Height), new Rectangle(0, 0, maskedImage.Width, maskedImage.Height), GraphicsUnit.Pixel);
                #endregion
            }
        }

        private IPdfPage GetImage(PDFImageInfo pif)
        {
            IPdfPage page = null;
            // Only CCITTFaxDecode data is wrapped as a TIFF; every other filter's bytes are handed
            // to GDI+ unchanged, which suits formats it reads directly, such as JPEG from
            // DCTDecode.
            if (pif.Filter == "CCITTFaxDecode")
            {
                // XObjectでフォーマットがCCITTであったら BMPに変換してから返答する
                page = ReadTiffImage(pif);
            }
            else
            {
                page = ReadJPEGImage(pif);
            }

            return page;
        }

        /// <summary>
        /// Reads the image's byte range from a fresh FileStream opened by FileName with
        /// FileShare.Read and builds a Bitmap from it. The MemoryStream is passed into PdfPage
        /// because a GDI+ Bitmap created from a stream needs that stream kept open for its whole
        /// lifetime.
        /// </summary>
        private IPdfPage ReadJPEGImage(PDFImageInfo pi)
        {
            if (pi.Length < BigImageSize)
            {
                // Images under BigImageSize are read into one byte array of exactly pi.Length
                // bytes with a single Read call.
                byte[] lenbuf = new byte[pi.Length];

                using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024, FileOptions.SequentialScan))
                {
                    fs.Seek(pi.Position, SeekOrigin.Begin);

                    fs.Read(lenbuf, 0, lenbuf.Length);
                }

                MemoryStream ms = new MemoryStream(lenbuf);
                Bitmap bmp = new Bitmap(ms);

                return new PdfPage(bmp, ms);
            }
            else
            {
                // Larger images are copied in 1024-byte pieces. The remaining count never goes
                // below zero, and the loop also stops early when Read returns no data at the end
                // of the file.
                MemoryStream ms = new MemoryStream((int)pi.Length);

                byte[] buf = new byte[1024];

                {
                    long remain = pi.Length;

                    using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 1024, FileOptions.SequentialScan))
                    {
                        fs.Seek(pi.Position, SeekOrigin.Begin);

                        do
                        {
                            int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, remain));
                            if (n <= 0)
                            {
                                break;
                            }
                            ms.Write(buf, 0, n);
                            remain = Math.Max(0, remain - n);
                        } while (remain != 0);
                    }
                }

                Bitmap bmp = new Bitmap(ms);

                return new PdfPage(bmp, ms);
            }
        }

        /// <summary>
        /// Wraps raw CCITT image data into a single-strip, 1-bit, one-sample TIFF and loads it as a
        /// Bitmap. tiff.WriteStream writes into ms from the raw bytes, and ms is then kept by the
        /// returned PdfPage.
        /// </summary>
        private IPdfPage ReadTiffImage(PDFImageInfo pi)
        {
            TiffFileImpl tiff = new TiffFileImpl();
            tiff.BitsPerSample = 1;
            tiff.Compression = (int)TiffCompression.IFD_CompressionG4;
            tiff.ImageHeight = pi.ImageHeight;
            tiff.ImageWidth = pi.ImageWidth;
            tiff.SamplesPerPixel = 1;


            if (pi.WidthInPoint > 0 && pi.HeightInPoint > 0)
            {
                // Dots per inch are pixels * 72 / points, rounded by adding half the divisor. For
                // example, 2550 pixels across 612 points gives (183600 + 306) / 612 = 300.
                tiff.XResolusion = (tiff.ImageWidth * 72 + (pi.WidthInPoint / 2)) / pi.WidthInPoint;
                tiff.YResolusion = (tiff.ImageHeight * 72 + (pi.HeightInPoint / 2)) / pi.HeightInPoint;
            }
            else
            {
                // The size in Point is not available. using 300 as default
                tiff.XResolusion = 300;
                tiff.YResolusion = 300;
            }

            // In TIFF, PhotometricInterpretation 0 is WhiteIsZero: a 0 bit is white.
            tiff.PhotometricInterpretation = 0;


            using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024, FileOptions.SequentialScan))
            {

                fs.Seek(pi.Position, SeekOrigin.Begin);

                byte[] bytes = new byte[pi.Length];
                fs.Read(bytes, 0, bytes.Length);

                MemoryStream ms = new MemoryStream((int)pi.Length);

                tiff.WriteStream(ms, bytes);

                Bitmap bmp = new Bitmap(ms);

                // With BlackIs1 set on a two-colour 1bpp bitmap, every bit is flipped so that
                // black and white appear the right way round.
                if (pi.BlackIs1 && bmp.Palette.Entries.Length == 2 && bmp.PixelFormat == PixelFormat.Format1bppIndexed)
                {
                    InvertPixels(bmp);
                }

                return new PdfPage(bmp, ms);
            }


        }

        /// <summary>
        /// Flips every pixel bit of a 1bpp bitmap row by row. Each row is locked, XORed with 0xFF
        /// in the managed buffer and written back; exceptions from a row are swallowed, but the row
        /// is still unlocked.
        /// </summary>
        private static void InvertPixels(Bitmap bmp)
        {
            byte[] dump = new byte[bmp.Width + 4];
            for (int i = 0; i < bmp.Height; i++)
            {
                BitmapData rw = null;
                try
                {
                    rw = bmp.LockBits(new Rectangle(0, i, bmp.Width, 1), ImageLockMode.ReadWrite, bmp.PixelFormat);

                    Marshal.Copy(rw.Scan0, dump, 0, rw.Stride);
                    for (int j = 0; j < rw.Stride; j++)
                    {
                        dump[j] = (byte)(dump[j] ^ 0xFF);
                    }
                    // Writes back only (width + 7) / 8 bytes, the bytes that hold pixels, so the
                    // stride padding is left as it was. For example, a width of 10 writes 2 bytes.
                    Marshal.Copy(dump, 0, rw.Scan0, (rw.Width + 7) / 8);
                }
                catch (Exception /*ex*/)
                {
                }
                if (rw != null)
                {
                    bmp.UnlockBits(rw);
                }
            }
        }

        /// <summary>
        ///  Reading byte count until %stream
        /// </summary>
        private static int SkipStreamHeader(FileStream fs, int count)
        {
            int c = 0;
            char[] streamKeyword = { 's', 't', 'r', 'e', 'a', 'm' };
            while (true)
            {
                char ch = (char)fs.ReadByte();
                if (ch == streamKeyword[c])
                {
                    c++;
                }
                if (c >= streamKeyword.Length)
                {
                    break;
                }
                count++;
            }
            return count;
        }

        /// <summary>
        /// /Object string...(pageContentsObj/ResourcesObj...) string has '<<' and '>>'. 
        /// </summary>
        /// <param name="sb"> the string cutting out. </param>
        /// <returns> Return the length from '<<' to '>>' for the skip after this. </returns>
        private static int GetDictionary(StreamReader sr, StringBuilder sb)
        {
            int bracket = 0;
            int nameLength = 0;
            bool readFlag = false;

            while (true)
            {
                // I don't need seek, because this stream work like C language "read byte and cursor++"
                char c = (char)sr.Read();
                if (c == '<')
                {
                    readFlag = true;
                    bracket++;
                }
                else if (c == '>')
                {
                    bracket--;
                }
                if (readFlag)
                {
                    sb.Append(c);

                }
                if (bracket == 0)
                {
                    if (readFlag)
                    {
                        break;
                    }
                }
                nameLength++;
            }
            return nameLength;
        }

        /// <summary>
        /// Reads an indirect Length object, for example "7 0 obj\n12345\nendobj", and returns
        /// 12345. The value goes through int parsing, so it must fit in an int.
        /// </summary>
        private long GetLength(Reference lengthRef, StreamReader sr, FileStream fs)
        {
            //Streamで圧縮されたデータを取りに行く
            long position = this.objPositionDictionary[lengthRef.ReferenceId];
            fs.Seek(position, SeekOrigin.Begin);
            sr.DiscardBufferedData();

            string LengthString = TrimObjString(GetObjectString(sr));

            return (int)GetValue(LengthString, 0);
        }


        // get only valid string by trimming object header and footer
        private static string TrimObjString(string objString)
        {
            // Keeps the text between the first "obj" and the first " endobj". For example, "5 0
            // obj << /Type /Page >> endobj" becomes "<< /Type /Page >>". GetObjectString joins
            // lines with spaces, which gives an endobj on its own line the leading space this
            // search needs; text without " endobj" makes Substring throw.
            int index = objString.IndexOf("obj") + "obj".Length;
            int lastIndex = objString.IndexOf(" endobj");
            objString = objString.Substring(index, lastIndex - index).Trim();

            return objString;
        }

        /// <summary>
        /// Joins lines until one starts with "endobj" or contains " endobj", putting one space
        /// between lines. For example, the lines "5 0 obj", "&lt;&lt; /Type /Page &gt;&gt;" and
        /// "endobj" become "5 0 obj &lt;&lt; /Type /Page &gt;&gt; endobj". At the end of the file
        /// it returns whatever was read.
        /// </summary>
        private static string GetObjectString(StreamReader sr)
        {
            StringBuilder result = new StringBuilder();
            string text;
            // NOTE：endobjがあるテキストとstreamのあるテキストの取り扱い
            // *.endobj　はendobjという単語で終わっている場合
            while ((text = sr.ReadLine()) != null)
            {
                if ((text.IndexOf("endobj") == 0) || (text.Contains(" endobj")))
                {
                    result.Append(text);
                    break;
                }
                result.Append(text);
                result.Append(" ");
            }
            return result.ToString();
        }

        /// <summary>
        /// Parses a classic xref table. Each subsection header such as "0 3" assigns object numbers
        /// 0, 1 and 2 to the next three entry lines. Only the first field of each entry, the
        /// offset, is kept, and free entries are stored as well. Subsections continue while the
        /// next character is a digit.
        /// </summary>
        private void ReadXref(StreamReader sr, long xRefPos)
        {
            objPositionDictionary = new Dictionary<int, long>();

            sr.BaseStream.Seek(xRefPos, SeekOrigin.Begin);
            sr.DiscardBufferedData();

            string text;
            //check xreftable header
            text = sr.ReadLine();
            if (text != "xref")
            {
                throw new InvalidOperationException();
            }

            do
            {
                text = sr.ReadLine();
                //read each subsection's first object id and length
                string[] tableInfo = text.Split(new char[0]);
                if (tableInfo.Length < 2)
                {
                    throw new InvalidOperationException();
                }

                int xrefTableStart = int.Parse(tableInfo[0]);
                int xrefTableLength = int.Parse(tableInfo[1]);
                for (int i = 0; i < xrefTableLength; i++)
                {
                    text = sr.ReadLine();
                    objPositionDictionary[xrefTableStart + i] = long.Parse(text.Split(new char[0])[0]);
                }
            } while (char.IsDigit((char)sr.Peek()));
        }

        /// <summary>
        /// Reads forward until a line is exactly "trailer" and throws if the file ends first; the
        /// reader is left on the line after it for ReadDictionary.
        /// </summary>
        private static void FindTrailer(StreamReader sr)
        {
            string text = sr.ReadLine();
            for (; text != null; text = sr.ReadLine())
            {
                if (text == TralerHeader)
                {
                    break;
                }
            }

            if (text != TralerHeader)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Collects the body of the first &lt;&lt; &gt;&gt; block that starts on a line of its own
        /// or later, across lines. It looks at only the first "&lt;&lt;" and "&gt;&gt;" of each
        /// line, and lines before the first "&lt;&lt;" are ignored. For example, the single line
        /// "&lt;&lt; /Size 10 /Root 1 0 R &gt;&gt;" gives the body " /Size 10 /Root 1 0 R " for
        /// ParseDictionary.
        /// </summary>
        private static Dictionary<string, object> ReadDictionary(StreamReader sr)
        {
            string text = sr.ReadLine();
            int nest = 0;

            StringBuilder sb = new StringBuilder();

            for (; text != null; text = sr.ReadLine())
            {
                int beginIndex = text.IndexOf(DictionaryBracket_Begin);
                int endIndex = text.IndexOf(DictionaryBracket_End);

                //1行に<<と>>が両方あることもある
                if (beginIndex >= 0)
                {
                    nest++;
                    if (endIndex >= 0 && nest == 1)
                    {
                        sb.Append(text.Substring(beginIndex + 2, endIndex - 2 - beginIndex));
                        break;
                    }
                    else
                    {
                        sb.Append(text.Substring(beginIndex + 2, text.Length - beginIndex - 2));
                    }
                }
                else if (endIndex >= 0)
                {
                    if (nest == 1)
                    {
                        sb.Append(" ");
                        sb.Append(text.Substring(0, endIndex));
                        break;
                    }
                    else
                    {
                        sb.Append(" ");
                        sb.Append(text);
                        nest--;
                    }
                }
                else if (nest > 0)
                {
                    sb.Append(" ");
                    sb.Append(text);
                }
            }

            Dictionary<string, object> result = new Dictionary<string, object>();
            ParseDictionary(sb.ToString(), result);
            return result;
        }

        /// <summary>
        /// Decimal points are not counted as numeric here; ReadArrayNumberOrReferenceEntity accepts
        /// '.' separately.
        /// </summary>
        public static bool IsNumeric(char ch)
        {
            return ((ch >= '0') && (ch <= '9') || (ch == '-'));
        }

        /// <summary>
        /// Parse Dictionary through the dictionaryString
        /// </summary>
        /// <param name="dictionaryString">The dictionary body to parse.</param>
        /// <param name="dictionary">The dictionary receiving the parsed entries.</param>
        public static void ParseDictionary(string dictionaryString, Dictionary<string, object> dictionary)
        {
            dictionaryString = dictionaryString.Trim();

            int lastIndex = 0;
            while (lastIndex < dictionaryString.Length)
            {
                lastIndex = dictionaryString.IndexOf('/', lastIndex);
                if (lastIndex == -1)
                {
                    return;
                }

                int nextIndex = dictionaryString.IndexOfAny(new[]{'(', ')', '<', '>', '[', ']', '{', '}', '/', '%',
                                        '\r', '\t', '\n', '\0', '\f', ' '}, lastIndex + 1);
                if (nextIndex < 0)
                {
                    return;
                }

                string key = dictionaryString.Substring(lastIndex + 1, nextIndex - lastIndex - 1);

                // FindValue skips whitespace and closing delimiters such as '>', so the value head
                // is the first character of the value itself.
                int valueHead = FindValue(dictionaryString, nextIndex);
                if (valueHead >= 0)
                {
                    ValueInfo valueInfo = null;
                    switch (dictionaryString[valueHead])
                    {
                        case '(':
                            valueInfo = ReadStringValue(dictionaryString, valueHead);
                            break;
                        case '<':
                            valueInfo = ReadDictionaryOrString(dictionaryString, valueHead);
                            break;
                        case '[':
                            valueInfo = ReadArray(dictionaryString, valueHead);
                            break;
                        case '/':
                            valueInfo = ReadNameElement(dictionaryString, valueHead);
                            break;
                        case 't':
                        case 'f':
                            valueInfo = ReadBoolean(dictionaryString, valueHead);
                            break;
                        case '-':
                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                            valueInfo = ReadReferenceOrNumeric(dictionaryString, valueHead);
                            break;
                        default:
                            //dictionaryString[valueHead]がif/caseで指定していない文字列が出現したら無条件にnextIndex+1（行末）を設定する
                            valueInfo = new ValueInfo(null, nextIndex + 1);
                            break;
                    }
                    // Values that come back as null, such as an unterminated literal string or an
                    // unrecognised boolean, leave the key out of the dictionary.
                    if (valueInfo != null && valueInfo.Value != null)
                    {
                        dictionary[key] = valueInfo.Value;
                    }
                    if (valueInfo != null)
                    {
                        lastIndex = valueInfo.ValueEndIndex;
                    }
                }
            }
        }

        private static ValueInfo ReadBoolean(string dictionaryString, int valueHead)
        {
            ValueInfo valueInfo = new ValueInfo();
            // The boolean text runs up to the next '/' or the end; only text exactly equal to
            // "true" or "false" becomes a bool.
            int nextIndex = dictionaryString.IndexOf('/', valueHead + 1);
            string boolValue;
            if (nextIndex >= 0)
            {
                boolValue = dictionaryString.Substring(valueHead, nextIndex - valueHead);
                valueInfo.ValueEndIndex = nextIndex;
            }
            else
            {
                boolValue = dictionaryString.Substring(valueHead, dictionaryString.Length - valueHead);
                valueInfo.ValueEndIndex = dictionaryString.Length;
            }
            if (boolValue == "true" || boolValue == "false")
            {
                valueInfo.Value = bool.Parse(boolValue);
            }
            return valueInfo;
        }

        private static ValueInfo ReadNameElement(string dictionaryString, int valueHead)
        {
            ValueInfo valueInfo = new ValueInfo();
            // A name ends at the next '/' or space. For example, "/DCTDecode /Width" gives
            // ElementName("DCTDecode"), and scanning resumes at the space.
            int endIndex = dictionaryString.IndexOfAny(new char[] { '/', ' ' }, valueHead + 1);
            if (endIndex < 0)
            {
                endIndex = dictionaryString.Length;
            }
            string name = dictionaryString.Substring(valueHead + 1, endIndex - valueHead - 1);
            valueInfo.Value = new ElementName(name);
            valueInfo.ValueEndIndex = endIndex;
            return valueInfo;
        }

        private static ValueInfo ReadArray(string dictionaryString, int valueHead)
        {
            return ReadArrayValue(dictionaryString, valueHead);
        }

        /// <summary>
        /// "&lt;&lt;" starts a nested dictionary, found by FindDictionaryEnd and parsed recursively
        /// after trimming all its leading '&lt;' and trailing '&gt;' characters. A single '&lt;'
        /// starts a hex string, kept as raw hex text up to the first '&gt;'. ValueEndIndex points
        /// at a closing '&gt;', which FindValue skips afterwards.
        /// </summary>
        private static ValueInfo ReadDictionaryOrString(string dictionaryString, int valueHead)
        {
            ValueInfo valueInfo = new ValueInfo();
            bool isDictionary = false;
            //dictionaryStringの中に含まれているDictionaryかどうかをここでチェック
            if (valueHead < dictionaryString.Length - 1)
            {
                if (dictionaryString[valueHead + 1] == '<')
                {
                    isDictionary = true;
                }
            }
            //先のチェックで該当したらDictionaryだろうし
            //違ったらStringのチェック
            if (isDictionary)
            {
                //Dictionary用処理
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                // FindDictionaryEnd returns the index of the last '>' of the matching ">>", so the
                // substring leaves that character out and TrimEnd removes the other.
                int endIndex = FindDictionaryEnd(dictionaryString, valueHead + 2);
                string dictionaryBody = dictionaryString.Substring(valueHead, endIndex - valueHead);
                dictionaryBody = dictionaryBody.TrimStart('<');
                dictionaryBody = dictionaryBody.TrimEnd('>');
                ParseDictionary(dictionaryBody, dictionary);

                valueInfo.Value = dictionary;
                valueInfo.ValueEndIndex = endIndex;
            }
            else
            {
                //String用処理
                if (dictionaryString[valueHead] == '<')
                {
                    //stringパラメータは「>」で終わるので、ここから検索開始する
                    int endIndex = dictionaryString.IndexOf('>', valueHead);
                    if (endIndex >= 0)
                    {
                        //スタートが<なので無視するため、スタートを一つ進める
                        string stringParamater = dictionaryString.Substring(valueHead + 1, endIndex - valueHead - 1);
                        //戻り値に格納
                        valueInfo.Value = stringParamater;
                        //stringパレメータは「>」で終わるので、位置格納
                        valueInfo.ValueEndIndex = endIndex;
                        return valueInfo;
                    }
                }
                throw new NotSupportedException();
            }
            return valueInfo;
        }

        //XObjectReferenceと通常値の切り分けもしているっぽい
        private static ValueInfo ReadReferenceOrNumeric(string dictionaryString, int valueHead)
        {
            ValueInfo valueInfo = new ValueInfo();
            //分割開始Index
            int nextIndex = dictionaryString.IndexOf('/', valueHead + 1);
            //「/」が無ければ「>>」までを値とする
            if (nextIndex == -1)
            {
                nextIndex = dictionaryString.IndexOf(DictionaryBracket_End, valueHead + 1);
            }
            //検索索開始地点から探して「/」が見つかった場合
            string referenceValue;
            if (nextIndex >= 0)
            {
                referenceValue = dictionaryString.Substring(valueHead, nextIndex - valueHead);
                valueInfo.ValueEndIndex = nextIndex;
            }
            else
            {
                referenceValue = dictionaryString.Substring(valueHead, dictionaryString.Length - valueHead);
                valueInfo.ValueEndIndex = dictionaryString.Length;
            }

            // if referenceValue ends with " R", it must be XOBJECT reference object.
            referenceValue = referenceValue.Trim();
            if (referenceValue.EndsWith(" R"))
            {
                // Only the object number is kept; the generation number in the middle is
                // discarded.
                int xObjectId = int.Parse(referenceValue.Split(new char[0])[0]);
                valueInfo.Value = new Reference(xObjectId);
            }
            //これは単なる数値（Reference以外）
            else
            {
                //referenceValueに数値以外の文字列が存在したらParseErrorになる
                valueInfo.Value = int.Parse(referenceValue);
            }

            return valueInfo;
        }

        /// <summary>
        /// A literal string ends at the first ')' after the opening '(', and scanning resumes just
        /// past it; without a ')', the value stays null and scanning jumps to the end.
        /// </summary>
        private static ValueInfo ReadStringValue(string dictionaryString, int valueHead)
        {
            ValueInfo valueInfo = new ValueInfo();
            int valueEndIndex = dictionaryString.IndexOf(')', valueHead + 1);
            if (valueEndIndex >= 0)
            {
                string parenthesisValue = dictionaryString.Substring(valueHead + 1, valueEndIndex - valueHead - 1);
                valueInfo.Value = parenthesisValue;
                valueInfo.ValueEndIndex = valueEndIndex + 1;
            }
            else
            {
                valueInfo.ValueEndIndex = dictionaryString.Length;
            }
            return valueInfo;
        }

        /// <summary>
        /// FindArrayTail returns the index just past the matching ']'. The text between the
        /// brackets is then read one value at a time, each reader returning the last index it
        /// consumed so that the loop's increment moves past it. For example, "[0 0 612 792]" gives
        /// a tail of 13, the body "0 0 612 792" and the ints 0, 0, 612 and 792. Without a closing
        /// bracket, an empty array with ValueEndIndex -1 is returned.
        /// </summary>
        private static ValueInfo ReadArrayValue(string arrayString, int startIndexOfArray)
        {
            PDFArray array = new PDFArray();
            int indexArrayTail = FindArrayTail(arrayString, startIndexOfArray + 1, array);

            ValueInfo retVal = new ValueInfo();
            if (indexArrayTail > 0)
            {
                string arrayBody = arrayString.Substring(startIndexOfArray + 1, indexArrayTail - startIndexOfArray - 2).Trim();
                for (int currentArrayIndex = 0; currentArrayIndex < arrayBody.Length; currentArrayIndex++)
                {
                    if (!char.IsWhiteSpace(arrayBody[currentArrayIndex]))
                    {
                        currentArrayIndex = ReadArrayValue(arrayBody, currentArrayIndex, array);
                    }
                }

                retVal.Value = array;
                retVal.ValueEndIndex = indexArrayTail;
            }
            else
            {
                retVal.Value = array;
                retVal.ValueEndIndex = indexArrayTail;
            }
            return retVal;
        }

        /// <summary>
        /// Dispatches one array element on its first character and returns the index of its last
        /// consumed character; elements such as true, false or null throw NotSupportedException.
        /// </summary>
        public static int ReadArrayValue(string arrayBody, int arrayBodyPosition, PDFArray array)
        {
            switch (arrayBody[arrayBodyPosition])
            {
                case '(':
                    return ReadBracketString(arrayBody, arrayBodyPosition, array);
                case '-':
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    return ReadArrayNumberOrReferenceEntity(arrayBody, arrayBodyPosition, array);
                case '<':
                    return ReadStringOrDictionaryArrayBody(arrayBody, arrayBodyPosition, array);
                case '[':
                    return ReadArrayWithArrayBody(arrayBody, arrayBodyPosition, array);
                case '/':
                    return ReadArrayNameEntity(arrayBody, arrayBodyPosition, array);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Adds the literal string up to the first ')' and returns that index; without a ')' it
        /// returns the body length, which ends the caller's loop.
        /// </summary>
        private static int ReadBracketString(string arrayBody, int arrayBodyPosition, PDFArray array)
        {
            if (arrayBody[arrayBodyPosition] == '(')
            {
                int endIndex = arrayBody.IndexOf(')', arrayBodyPosition);
                if (endIndex >= 0)
                {
                    array.Add(arrayBody.Substring(arrayBodyPosition + 1, endIndex - arrayBodyPosition - 1));
                    return endIndex;
                }
            }
            return arrayBody.Length;
        }

        /// <summary>
        /// Returns one less than the nested array's end index, which is its ']', so the caller's
        /// increment moves just past it.
        /// </summary>
        private static int ReadArrayWithArrayBody(string arrayBody, int arrayBodyPosition, PDFArray array)
        {
            ValueInfo newArray = ReadArrayValue(arrayBody, arrayBodyPosition);
            array.Add(newArray.Value);
            return newArray.ValueEndIndex - 1;
        }

        /// <summary>
        /// Same split as ReadDictionaryOrString: "&lt;&lt;" starts a dictionary, and a single
        /// '&lt;' starts a hex string that is added as raw text up to the first '&gt;'.
        /// </summary>
        private static int ReadStringOrDictionaryArrayBody(string arrayBody, int arrayBodyPosition, PDFArray array)
        {
            bool isDictionary = false;
            if (arrayBodyPosition < arrayBody.Length - 1)
            {
                if (arrayBody[arrayBodyPosition + 1] == '<')
                {
                    isDictionary = true;
                }
            }
            if (isDictionary)
            {
                return ReadArrayDictionaryEntity(ref arrayBody, arrayBodyPosition, array);
            }
            else
            {
                if (arrayBody[arrayBodyPosition] == '<')
                {
                    int endIndex = arrayBody.IndexOf('>', arrayBodyPosition);
                    if (endIndex >= 0)
                    {
                        array.Add(arrayBody.Substring(arrayBodyPosition + 1, endIndex - arrayBodyPosition - 1));
                        return endIndex;
                    }
                }
            }
            return arrayBody.Length;
        }

        /// <summary>
        /// Adds the name up to the next delimiter. When that delimiter is a space its index is
        /// returned and the caller skips it; otherwise the index before it is returned, so the
        /// delimiter (such as the '/' in "/A/B") is dispatched next.
        /// </summary>
        private static int ReadArrayNameEntity(string arrayBody, int currentArrayIndex, PDFArray array)
        {
            int endIndex = arrayBody.IndexOfAny(new char[] { ' ', '/', '[', '(', '<', ']' }, currentArrayIndex + 1);
            if (endIndex > 0)
            {
                array.Add(new ElementName(arrayBody.Substring(currentArrayIndex + 1, endIndex - currentArrayIndex - 1)));
                if (arrayBody[endIndex] == ' ')
                {
                    currentArrayIndex = endIndex;
                }
                else
                {
                    currentArrayIndex = endIndex - 1;
                }
            }
            else
            {
                array.Add(new ElementName(arrayBody.Substring(currentArrayIndex + 1, arrayBody.Length - currentArrayIndex - 1)));
                currentArrayIndex = arrayBody.Length;
            }
            return currentArrayIndex;
        }

        /// <summary>
        /// Reassigning arrayBody changes only ReadStringOrDictionaryArrayBody's own parameter, so
        /// the index returned is still relative to the body that ReadArrayValue is iterating over.
        /// </summary>
        private static int ReadArrayDictionaryEntity(ref string arrayBody, int currentArrayIndex, PDFArray array)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            int endIndex = FindDictionaryEnd(arrayBody, currentArrayIndex + 2);
            arrayBody = arrayBody.Substring(currentArrayIndex, endIndex - currentArrayIndex);
            arrayBody = arrayBody.TrimStart('<');
            arrayBody = arrayBody.TrimEnd('>');
            ParseDictionary(arrayBody, dictionary);
            array.Add(dictionary);
            return endIndex;
        }

        /// <summary>
        /// The text up to the next 'R' counts as a reference only when it splits into exactly three
        /// tokens ending in "R". For example, "3 0 R 4 0 R" adds Reference(3) and returns 5. In
        /// "612 792 3 0 R", starting at 612, five tokens appear, so 612 is read as a number
        /// instead.
        /// </summary>
        private static int ReadArrayNumberOrReferenceEntity(string arrayBody, int currentArrayIndex, PDFArray array)
        {
            int indexReference = arrayBody.IndexOf('R', currentArrayIndex + 1);
            if (indexReference > 0)
            {
                string reference = arrayBody.Substring(currentArrayIndex, indexReference - currentArrayIndex + 1);
                string[] referenceKeyAndValue = reference.Split(new char[0]);
                if (referenceKeyAndValue.Length == 3)
                {
                    if (referenceKeyAndValue[2] == "R")
                    {
                        array.Add(new Reference(int.Parse(referenceKeyAndValue[0])));
                        return indexReference + 1;
                    }
                }
            }
            int startIndex = currentArrayIndex;
            for (; currentArrayIndex < arrayBody.Length && (IsNumeric(arrayBody[currentArrayIndex]) || arrayBody[currentArrayIndex] == '.'); currentArrayIndex++)
            {
            }
            string retStr = arrayBody.Substring(startIndex, currentArrayIndex - startIndex);
            if (!string.IsNullOrEmpty(retStr))
            {
                // Decimals are rounded with Math.Round's default round-half-to-even rule, so 0.5
                // becomes 0, 1.5 becomes 2 and 2.5 becomes 2.
                array.Add((int)Math.Round(double.Parse(retStr, CultureInfo.InvariantCulture)));
            }

            return currentArrayIndex;
        }

        /// <summary>
        /// Starting after the opening "&lt;&lt;", each '&gt;' adds one and each '&lt;' subtracts
        /// one, and the index where the count reaches 2 is returned. For "&lt;&lt;/A &lt;&lt;/B
        /// 1&gt;&gt; &gt;&gt;" the inner pair cancels out, so the last '&gt;' is returned. If the
        /// count never reaches 2, the string length is returned.
        /// </summary>
        private static int FindDictionaryEnd(string arrayBody, int currentArrayIndex)
        {
            int nest = 0;
            for (; currentArrayIndex < arrayBody.Length; currentArrayIndex++)
            {
                if (arrayBody[currentArrayIndex] == '>')
                {
                    nest++;
                }
                else if (arrayBody[currentArrayIndex] == '<')
                {
                    nest--;
                }
                if (nest == 2)
                {
                    return currentArrayIndex;
                }
            }
            return arrayBody.Length;
        }

        /// <summary>
        /// Starting after the '[', nested '[' and ']' pairs are counted, and the index just past
        /// the ']' that closes the outer array is returned, or -1 if it never closes.
        /// </summary>
        private static int FindArrayTail(string dictionaryString, int valueHead, PDFArray array)
        {
            int nestOfArray = 0;
            for (; dictionaryString.Length > valueHead; valueHead++)
            {
                if (dictionaryString[valueHead] == '[')
                {
                    nestOfArray++;
                }
                else if (dictionaryString[valueHead] == ']')
                {
                    if (nestOfArray == 0)
                    {
                        valueHead++;
                        return valueHead;
                    }
                    else
                    {
                        nestOfArray--;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Parses a whole object body starting at valueHead. Numbers and references go to
        /// GetNumericOrReferenceValue, and "&lt;&lt;" strips every leading '&lt;' and trailing
        /// '&gt;' of the entire string and parses the rest as one dictionary. A single '&lt;' gives
        /// raw hex text and '[' gives a PDFArray. A leading '/' throws, and anything else returns
        /// null.
        /// </summary>
        public static object GetValue(string valueString, int valueHead)
        {
            if (IsNumeric(valueString[valueHead]))
            {
                return GetNumericOrReferenceValue(valueString, valueHead);
            }

            if (valueString[valueHead] == '<')
            {
                bool isDictionary = false;
                if (valueHead < valueString.Length - 1)
                {
                    if (valueString[valueHead + 1] == '<')
                    {
                        isDictionary = true;
                    }
                }
                if (isDictionary)
                {
                    //Dictionaryのみ対応
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    valueString = valueString.TrimStart('<');
                    valueString = valueString.TrimEnd('>');
                    ParseDictionary(valueString, dictionary);
                    return dictionary;
                }
                else
                {
                    //other element pattern
                    // < toFirst  　> Stringのみ対応
                    if (valueString[valueHead] == '<')
                    {
                        int endIndex = valueString.IndexOf('>', valueHead);
                        if (endIndex >= 0)
                        {
                            return valueString.Substring(valueHead + 1, endIndex - valueHead - 1);
                        }
                    }
                }
                throw new NotSupportedException();
            }
            else if (valueString[valueHead] == '[')
            {
                return ReadArrayValue(valueString, valueHead).Value;
            }
            else if (valueString[valueHead] == '/')
            {
                // usecase is XObject Subtype.
                throw new NotSupportedException();
            }

            return null;
        }

        /// <summary>
        /// The value runs to the next '/' or the end and is split on whitespace. "12 0 R" returns
        /// Reference(12), while "12345" returns 12345 from the first token.
        /// </summary>
        private static object GetNumericOrReferenceValue(string valueString, int valueHead)
        {
            int nextIndex = valueString.IndexOf('/', valueHead + 1);
            string value;
            if (nextIndex >= 0)
            {
                value = valueString.Substring(valueHead, nextIndex - valueHead);
            }
            else
            {
                value = valueString.Substring(valueHead, valueString.Length - valueHead);
            }
            value = value.Trim();
            string[] referenceValueBody = value.Split(new char[0]);
            if (referenceValueBody.Length > 2 && referenceValueBody[2] == "R")
            {
                return new Reference(int.Parse(referenceValueBody[0]));
            }
            else
            {
                return int.Parse(referenceValueBody[0]);
            }
        }

        /// <summary>
        /// Skips whitespace, comment marks and closing delimiters after a key, and returns the
        /// index of the first character that can begin a value, or -1 if the string ends first.
        /// </summary>
        private static int FindValue(string dictionaryString, int lastIndex)
        {
            while (lastIndex < dictionaryString.Length)
            {
                char ch = dictionaryString[lastIndex];
                switch (ch)
                {
                    case '\0':
                    case '\t':
                    case '\n':
                    case '\f':
                    case '\r':
                    case ' ':
                    case '%':
                    case ')':
                    case '>':
                    case ']':
                    case '{':
                    case '}':
                        {
                            lastIndex++;
                            break;
                        }
                    default:
                        {
                            return lastIndex;
                        }
                }
            }
            return -1;
        }


        // pdfファイルの尻尾から「startxref」を探し出して、その次の行の数値をxrefのオフセット値として返す
        private static long FindXrefPos(FileStream fs, StreamReader sr, int offset)
        {
            // move the stream to last line
            fs.Seek(fs.Length - PDFDecoder.EofMarker.Length - offset - 30, SeekOrigin.Begin);
            sr.DiscardBufferedData();

            string text;
            while ((text = sr.ReadLine()) != null)
            {
                text = text.Trim();
                if (text == "startxref")
                {
                    string xRefPosString = sr.ReadLine();
                    return int.Parse(xRefPosString);
                }
            }

            return -1;
        }


        /// <summary>
        /// A parsed value paired with the index where ParseDictionary resumes its search for the
        /// next '/' key.
        /// </summary>
        private class ValueInfo
        {
            public ValueInfo()
            {
            }

            public ValueInfo(object value, int index)
            {
                this.Value = value;
                this.ValueEndIndex = index;
            }

            public object Value { get; set; }
            public int ValueEndIndex { get; set; }
        }

        /// <summary>
        /// PDF_Imageの情報を持つ
        /// </summary>
        private class PDFImageInfo
        {
            public PDFImageInfo()
            {
                // -1 marks an image without a soft mask; GetImage only composites when SMask is
                // above 0.
                SMask = -1;
            }

            /// <summary>
            /// 指定したPDFデータの長さ
            /// </summary>
            public long Length { get; set; }
            /// <summary>
            /// 指定したPDFデータの開始位置
            /// </summary>
            public long Position { get; set; }

            public string Filter { get; set; }
            public int ImageHeight { get; set; }
            public int ImageWidth { get; set; }

            public Dictionary<string, object> DecodeParams { get; set; }

            public bool BlackIs1 { get; set; }
            public int KParam { get; set; }
            public int HeightInPoint { get; set; }
            public int WidthInPoint { get; set; }
            public int SMask { get; set; }
            public string ObjectName { get; set; }
            public int ReferenceId { get; set; }
        }

        /// <summary>
        /// Pairs a page's image list with its inflated content text. Image returns the first entry
        /// and throws if the page has none; the lookups return the first match or null.
        /// </summary>
        private class PDFPageInfo
        {
            List<PDFImageInfo> imageInfo;
            string contents;

            public PDFPageInfo(List<PDFImageInfo> images, string content)
            {
                imageInfo = images;
                contents = content;
            }

            public PDFImageInfo Image { get { return imageInfo[0]; } }

            public string Contents { get { return contents; } }

            internal PDFImageInfo GetImageByName(string name)
            {
                foreach (PDFImageInfo o in imageInfo)
                {
                    if (o.ObjectName == name)
                    {
                        return o;
                    }
                }
                return null;

            }

            internal PDFImageInfo GetImageByReferenceId(int refID)
            {
                foreach (PDFImageInfo o in imageInfo)
                {
                    if (o.ReferenceId == refID)
                    {
                        return o;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// PdfPageの表示に特化したクラスを定義
        /// </summary>
        private class PdfPage : IPdfPage, IDisposable
        {
            #region メンバー定義

            /// <summary>
            /// The page owns both objects; ms stays alive because a Bitmap created from a stream
            /// reads from it for as long as the Bitmap exists, and it is null for bitmaps drawn in
            /// memory.
            /// </summary>
            private Bitmap bmp;
            private MemoryStream ms;

            #endregion

            #region Constractor

            /// <summary>
            /// Bitmapのコンストラクタ
            /// </summary>
            /// <param name="bmp">既存に存在しているBitmap</param>
            /// <param name="ms">MemoryStream上に既存のbmpが格納されている</param>
            public PdfPage(Bitmap bmp, MemoryStream ms)
            {
                this.bmp = bmp;
                this.ms = ms;
            }
            #endregion

            #region Property

            /// <summary>
            /// Bitmapの取得のみ定義
            /// </summary>
            public Bitmap Bitmap { get { return bmp; } }

            #endregion

            #region Method

            /// <summary>
            /// 自分で生成したBitmap、MemoryStreamを明示的にDisposeする。
            /// </summary>
            public void Dispose()
            {
                // The bitmap is disposed before the stream it may read from; failures in either
                // step are swallowed so the other is still released.
                try
                {
                    if (bmp != null)
                    {
                        bmp.Dispose();
                    }
                }
                catch (Exception /*ex*/)
                {
                }

                try
                {
                    if (ms != null)
                    {
                        ms.Dispose();
                    }
                }
                catch (Exception /*ex*/)
                {
                }
            }

            #endregion
        }
    }
}
