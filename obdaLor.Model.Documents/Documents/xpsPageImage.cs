/*
 * Turns the bytes of an XPS package into an encoded image of its first page, after making tiny
 * price glyphs readable. The constructor runs its steps in a fixed order. CreatePackage opens the
 * bytes as a package, registers it in PackageStore under a fresh pack URI and loads both an
 * XpsDocument and the fixed page XML. RevealPrices enlarges the font of price-like glyphs and
 * writes the XML back into the part. CreateStream renders page 0 at a size set by Quality and
 * encodes it by Format, and CreateBytes copies that stream into ImageBytes. Close releases the
 * stream, the document and the store entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using obdaLor.Model.Documents;
using IO = System.IO;

namespace obdaLor.Documents
{
	public class XpsPageImage
	{
		#region Properties

		/// <summary>
		/// XPS FixedPage markup namespace; PriceGlyphs needs it to match Glyphs elements, which are
		/// not found by local name alone.
		/// </summary>
		private const string _fixedPageNamespace = @"http://schemas.microsoft.com/xps/2005/06";

		private BitmapEncoder bitmapEncoder;

		private byte[] packageBytes;

		private IO.MemoryStream _imageStream;
		/// <summary>
		/// After construction the stream's position is at its end, because CreateBytes read it
		/// through, so a caller must seek to 0 before reading.
		/// </summary>
		public IO.MemoryStream ImageStream
		{
			get { return _imageStream; }
		}

		private byte[] _imageBytes;
		public byte[] ImageBytes
		{
			get { return _imageBytes; }
		}

		/// <summary>
		/// Renders page 0 again on every read at 96 dpi, ignoring Format and Quality; a page 816 by
		/// 1056 units wide and high gives an 816 by 1056 pixel bitmap, and the casts drop any
		/// fractions.
		/// </summary>
		public Image PageImage
		{
			get
			{
				var image = new Image();
				FixedDocumentSequence docSeq = _document.GetFixedDocumentSequence();
				DocumentPage docPage = docSeq.DocumentPaginator.GetPage(0);
				int height, width;
				RenderTargetBitmap bmp;

				width = (int)docPage.Size.Width;
				height = (int)docPage.Size.Height;
				bmp = new RenderTargetBitmap(width, height, 96.0, 96.0, PixelFormats.Pbgra32);
				bmp.Render(docPage.Visual);
				image.Source = bmp;

				return image;
			}
		}

		/// <summary>
		/// Fetches a fresh paginator on every read and returns only page 0's visual.
		/// </summary>
		public Visual PageVisual
		{
			get
			{
				FixedDocumentSequence docSeq = _document.GetFixedDocumentSequence();
				DocumentPage docPage = docSeq.DocumentPaginator.GetPage(0);

				return docPage.Visual;
			}
		}

		private string page;
		private Package package;
		private Uri packageUri;
		private Format _format;
		private Quality _quality;
		private System.Windows.Xps.Packaging.XpsDocument _document;
		private XDocument _xDocument;

		#endregion

		#region Constructors

		/// <summary>
		/// The order matters: RevealPrices needs the _document and _xDocument set by CreatePackage,
		/// and CreateBytes needs the stream from CreateStream; the bool results of the last two are
		/// not checked.
		/// </summary>
		public XpsPageImage(string page, byte[] packageBytes, Format format, Quality quality)
		{
			_format = format;
			_quality = quality;
			this.page = page;

			this.packageBytes = packageBytes;

			CreatePackage();
			RevealPrices();
			CreateStream();
			CreateBytes();
		}

		/// <summary>
		/// Defaults to JPEG at Normal quality, which is scale 1.0.
		/// </summary>
		public XpsPageImage(string page, byte[] packageBytes)
			: this(page, packageBytes, Format.Jpeg, Quality.Normal)
		{
		}

		public void Close()
		{
			if (_imageStream != null)
			{
				_imageStream.Close();
			}

			if (_document != null)
			{
				_document.Close();
			}

			// The package leaves the global store; it is not closed, which would write the
			// revealed prices back into the caller's fixed-size byte array.
			if (packageUri != null)
			{
				PackageStore.RemovePackage(packageUri);
			}
		}


		#endregion

		#region Private Methods

		private void CreatePackage()
		{
			// An empty buffer fails here, with the page named in the message, before Package.Open
			// sees it.
			if (packageBytes.Length == 0)
			{
				throw new Exception(string.Format("The document's data buffer for page {0} is empty.", page));
			}

			var pageMemStream = new IO.MemoryStream(packageBytes);
			pageMemStream.Seek(0, IO.SeekOrigin.Begin);

			try
			{
				package = Package.Open(pageMemStream, IO.FileMode.OpenOrCreate, IO.FileAccess.ReadWrite);

				// A new GUID per instance keeps each URI unique, so several pages can sit in the
				// process-wide PackageStore at once.
				var packageUriString = string.Concat(@"pack://", Guid.NewGuid(), @".xps");
				packageUri = new System.Uri(packageUriString);

				PackageStore.AddPackage(packageUri, package);

				_document = new System.Windows.Xps.Packaging.XpsDocument(package, CompressionOption.NotCompressed, packageUri.AbsoluteUri);

				// FixedPagePackagePart creates the page part when it is missing, and such an empty
				// part fails to parse here, so the error comes out through the catch below.
				_xDocument = System.Xml.Linq.XDocument.Load(PackagePart.GetStream(IO.FileMode.Open, IO.FileAccess.ReadWrite));
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Error loading page {0}. {1}", page, ex.Message));
			}
		}


		private bool CreateStream()
		{
			// Any value outside the three named formats falls back to JPEG.
			switch (_format)
			{
				case Format.Jpeg:
					bitmapEncoder = new JpegBitmapEncoder();
					break;
				case Format.Png:
					bitmapEncoder = new PngBitmapEncoder();
					break;
				case Format.Gif:
					bitmapEncoder = new GifBitmapEncoder();
					break;
				default:
					bitmapEncoder = new JpegBitmapEncoder();
					break;
			}

			// Low gives 0.5, Normal 1, Good 2 and Super 3. At Good an 816 by 1056 page becomes
			// 1632 by 2112 pixels at 192 dpi, the same physical size with more pixels.
			double scalingFactor = 1.0;
			switch (_quality)
			{
				case Quality.Low:
					scalingFactor /= 2.0;
					break;
				case Quality.Good:
					scalingFactor *= 2.0;
					break;
				case Quality.Super:
					scalingFactor *= 3.0;
					break;
				default:
					// normal
					scalingFactor *= 1.0;
					break;
			}

			FixedDocumentSequence docSeq = _document.GetFixedDocumentSequence();
			DocumentPage docPage = docSeq.DocumentPaginator.GetPage(0);

			RenderTargetBitmap outputBitmap = new RenderTargetBitmap(
					(int)(docPage.Size.Width * scalingFactor),
					(int)(docPage.Size.Height * scalingFactor),
					96.0 * scalingFactor,
					96.0 * scalingFactor,
					PixelFormats.Pbgra32);
			outputBitmap.Render(docPage.Visual);

			bitmapEncoder.Frames.Add(BitmapFrame.Create(outputBitmap));

			// Save leaves this stream positioned at its end; CreateBytes seeks back before
			// reading.
			var writeMemStream = new IO.MemoryStream();
			bitmapEncoder.Save(writeMemStream);
			_imageStream = writeMemStream;

			return true;
		}

		/// <summary>
		/// If the stream is missing or empty, CreateStream runs again with a new encoder. A short
		/// read returns false and leaves ImageBytes null.
		/// </summary>
		private bool CreateBytes()
		{
			if (_imageStream == null || _imageStream.Length == 0)
			{
				CreateStream();
			}

			Int32 imageLength = (Int32)_imageStream.Length;
			var imageBytes = new Byte[imageLength];

			_imageStream.Seek(0, IO.SeekOrigin.Begin);
			var bytesRead = _imageStream.Read(imageBytes, 0, imageLength);

			if (bytesRead == imageLength)
			{
				_imageBytes = imageBytes;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only the Root access runs inside this try; the Where filter is deferred until
		/// RevealPrices enumerates it, so errors in the filter surface there instead.
		/// </summary>
		private IEnumerable<XElement> PriceGlyphs
		{
			get
			{
				try
				{
					XNamespace ns = _fixedPageNamespace;
					// Only glyphs whose text contains "." are treated as prices; a glyph with no
					// UnicodeString is not.
					return _xDocument.Root.Descendants(ns + "Glyphs").Where(element => ((string)element.Attribute("UnicodeString") ?? "").Contains("."));
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("Could not find pricing glyphs in contained in page {0}. {1}", page, ex.Message));
				}

			}
		}

		/// <summary>
		/// Writes only the root element, so no XML declaration, and FileMode.Create truncates the
		/// part first. It then reloads _xDocument from the part so later reads see what was stored.
		/// It returns true or throws.
		/// </summary>
		private bool SaveXDocument()
		{
			System.IO.StreamWriter sw = null;
			try
			{
				var contents = _xDocument.Root.ToString();

				sw = new StreamWriter(PackagePart.GetStream(FileMode.Create, FileAccess.Write));
				sw.Write(contents);
				sw.Flush();

				_xDocument = XDocument.Load(PackagePart.GetStream(FileMode.Open, FileAccess.ReadWrite));

				return true;
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Could not save xml content for page {0}. {1}", page, ex.Message));
			}
			finally
			{
				if (sw != null)
				{
					sw.Close();
				}
			}
		}

		/// <summary>
		/// Resolves the part on every access through the extension method, which also creates it
		/// when it is missing.
		/// </summary>
		private PackagePart PackagePart
		{
			get
			{
				return package.FixedPagePackagePart();
			}
		}

		/// <summary>
		/// Each price glyph whose text parses as a decimal and whose font size is below 1 gets that
		/// size multiplied by 100. For example, "12.50" at FontRenderingEmSize 0.09 becomes 9,
		/// while sizes of 1 or more stay as they are. Text such as "1.2.3" fails to parse and is
		/// skipped. A parsed glyph without FontRenderingEmSize throws, and the error is wrapped
		/// below.
		/// </summary>
		private void RevealPrices()
		{
			try
			{
				var priceGlyphs = PriceGlyphs;

				foreach (var element in priceGlyphs)
				{
					var unicodeString = element.Attribute("UnicodeString").Value;
					decimal price;
					// Parsing and writing use the invariant culture, so "." is the decimal
					// separator whatever the machine locale.
					if (decimal.TryParse(unicodeString, NumberStyles.Number, CultureInfo.InvariantCulture, out price))
					{
						var fontRenderingEmSizeString = element.Attribute("FontRenderingEmSize").Value;
						var fontHeight = Convert.ToDecimal(fontRenderingEmSizeString, CultureInfo.InvariantCulture);

						if (fontHeight < 1)
						{
							fontHeight *= 100;
							element.Attribute("FontRenderingEmSize").Value = fontHeight.ToString(CultureInfo.InvariantCulture);
						}
					}
				}

				// Saves even when no glyph changed, so the part is always rewritten from the
				// parsed XML.
				SaveXDocument();
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Could not expose pricing for page {0}. {1}", page, ex.Message));
			}
		}

		#endregion

		/// <summary>
		/// Chooses the bitmap encoder in CreateStream.
		/// </summary>
		public enum Format
		{
			Jpeg = 0,
			Png = 1,
			Gif = 2
		}

		/// <summary>
		/// Chooses the render scale and dpi multiplier in CreateStream.
		/// </summary>
		public enum Quality
		{
			Low = 0,
			Normal = 1,
			Good = 2,
			Super = 3
		}
	}
}
