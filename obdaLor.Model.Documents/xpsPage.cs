/*
 * Loads one XPS page from a byte array, a local file or a download, copies the bytes into a
 * growable memory stream, opens that as a package, and registers it in the PackageStore under a
 * fresh pack URI. On every load it parses the fixed page markup and enlarges the font size of
 * glyphs whose text is a decimal number, writing the change back into the package and refreshing
 * the byte buffer. Once loaded, the page can be read as an XpsDocument, paginator, visual, brush
 * or bitmap. Bitmaps are rendered once and cached in a memory stream until the bytes are replaced
 * or the page is disposed. Phrases are highlighted by rewriting the Fill attribute of the matching
 * Glyphs elements, and every edit goes through SaveXDocument, which keeps the parsed markup, the
 * package part and the buffer in step.
 */
using System;
using System.Windows.Xps.Packaging;
using System.IO.Packaging;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using obdaLor.Model.Common;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Documents;
using System.Windows.Xps.Serialization;
using System.Windows;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;

namespace obdaLor.Model.Documents
{
    /// <summary>
    /// Owns a package, its backing stream, an optional open file and a cached rendering, all
    /// released in Dispose. Equality compares PageNumber alone, so two pages built from different
    /// bytes but with the same number are equal.
    /// </summary>
    public class xpsPage : IDisposable, IEquatable<xpsPage>
    {
        #region Nested Classes and Enumerations

        /// <summary>
        /// Chooses the encoder in LoadBitmapImageStream; a value outside the listed ones falls back
        /// to BMP.
        /// </summary>
        public enum BitmapImageFormat
        {
            Bmp,
            Gif,
            Jpeg,
            Png,
            Tiff,
            Wmp
        }

        /// <summary>
        /// Sets the render scale in LoadBitmapImageStream: Low gives 2, Good gives 4 and High gives
        /// 6.
        /// </summary>
        public enum BitmapImageQuality { Low, Good, High }

        /// <summary>
        /// Contains a collection of Glyphs and associated phrase.
        /// 
        /// A phrase is a word, a group of words, or the smallest subset
        /// of text in a page that can be modified.
        /// </summary>
        public class xpsPagePhrase : IEquatable<xpsPagePhrase>
        {
            /// <summary>
            /// Gets or sets the list of
            /// unicode strings associated with the
            /// phrase.
            /// </summary>
            public List<string> Names { get; set; }

            /// <summary>
            /// Gets or sets the phrase.
            /// </summary>
            public string Content { get; set; }

            public xpsPagePhrase()
            {
                // Both start non-null so Equals and FindPhrase can call ToUpper on Content without
                // checking.
                Names = new List<string>();
                Content = "";
            }

            public bool Equals(xpsPagePhrase other)
            {
                // Names are ignored and case is folded, so a phrase "Sale" equals one holding
                // "SALE" even when their glyph names differ.
                return Content.ToUpper() == other.Content.ToUpper();
            }

        }

        /// <summary>
        /// ColourPhrase maps each value to one of the two ARGB constants; any other cast value
        /// leaves Fill unchanged.
        /// </summary>
        public enum Colour
        {
            Black,
            Red
        }

        #endregion

        #region Private Fields

        private const string RalbevikXmlPackagePartUriString = @"Content\ralbevik.xml";
        private const string RalbevikPageImagePackagePartUriString = @"Content\ralbevik.jpg";
        private const string FixedPagePackagePartUriString = @"Documents\1\Pages\1.fpage";
        private const string documentRelationshipType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        private const string corePropertiesRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties";
        private const string pageRelationshipType = "http://schemas.ralbevik.com/ebook/2007/ralbevik/page";
        /// <summary>
        /// ARGB strings written into the Fill attribute of Glyphs; the leading FF is full opacity.
        /// </summary>
        private const string redHexColor = "#FFFF0000";
        private const string blackHexColor = "#FF000000";
        /// <summary>
        /// Qualifies the FixedPage, Canvas and Glyphs element names in every XML lookup; without it
        /// Descendants and Element find nothing.
        /// </summary>
        private const string _fixedPageNamespace = "http://schemas.microsoft.com/xps/2005/06";

        /// <summary>
        /// Created lazily by the XpsDocument or CoreDocumentProperties getter and then shared by
        /// both; closed when new bytes are assigned or on dispose.
        /// </summary>
        private XpsDocument _document;
        /// <summary>
        /// Opened over _stream and registered under _packageUri, so an XpsDocument built with that
        /// URI can resolve its parts through the PackageStore.
        /// </summary>
        private Package _package;
        /// <summary>
        /// Writable copy of the page bytes that the package reads and writes; SaveXDocument
        /// snapshots it back into _buffer after each edit.
        /// </summary>
        private MemoryStream _stream;
        /// <summary>
        /// Set only by the file constructor and kept open until Dispose.
        /// </summary>
        private FileStream _fileStream;
        /// <summary>
        /// Cached rendering: null means not rendered yet, and an empty stream means the last
        /// rendering attempt failed.
        /// </summary>
        private MemoryStream _bitmapMemoryStream;
        private string _inMemoryPackageName;
        private Uri _packageUri;
        private byte[] _buffer;
        private Uri _uri;

        /// <summary>
        /// Parsed fixed page part, edited in place and reloaded from the part after every save.
        /// </summary>
        private XDocument _xDocument;
        private XDocument _xDocumentStructure;

        /// <summary>
        /// Makes the Dispose body run once only.
        /// </summary>
        private bool disposed = false;

        #endregion

        #region Public Properties

        public byte[] DocumentData
        {
            get { return _buffer; }
            // Assigning new bytes rebuilds the package from them under a new pack URI and enlarges
            // prices again; the document, package and rendering of the old bytes are released.
            set
            {
                // PageNumber and the source URI are kept; only the content is swapped.
                _buffer = value;
                if (_document != null)
                {
                    // Cleared so the XpsDocument getter builds a fresh document over the new
                    // package instead of returning the old one.
                    _document.Close();
                    _document = null;
                }
                if (_package != null)
                {
                    // Unregistered before closing so the store stops handing out a closed package
                    // under the old URI.
                    PackageStore.RemovePackage(_packageUri);
                    _package.Close();
                }
                if (_bitmapMemoryStream != null)
                {
                    // Dropping the cache makes the next bitmap request render the new page.
                    _bitmapMemoryStream.Close();
                    _bitmapMemoryStream = null;
                }
                InitPagePackage();
            }
        }

        public string PageNumber { get; set; }

        public PackageProperties CoreDocumentProperties
        {
            get
            {
                // Uses the two-argument constructor, unlike the XpsDocument getter, which passes
                // the pack URI; whichever getter runs first decides how the shared _document is
                // built.
                if (_document == null)
                {
                    _document = new XpsDocument(_package);
                }
                return _document.CoreDocumentProperties;
            }
        }

        public IDocumentPaginatorSource XpsDocumentPaginatorSource
        {
            get
            {
                // Returns null for a page built from a number alone, since it has no package.
                try
                {
                    if (XpsDocument == null)
                    {
                        return null;
                    }
                    return XpsDocument.GetFixedDocumentSequence();
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error loading xps document paginator source. {0}", ex.Message), ex);
                }
            }
        }

        public byte[] BitmapImageBytes
        {
            get
            {
                try
                {
                    // Renders on first access at Low quality as BMP. After a failed rendering, the
                    // empty cache makes every later call return an empty array until new bytes are
                    // assigned.
                    LoadBitmapImageStream();
                    if (_bitmapMemoryStream.Length == 0)
                    {
                        return new byte[0];
                    }
                    // The int cast limits this copy to streams under 2 GB.
                    int length = (int)_bitmapMemoryStream.Length;
                    byte[] bytes = new byte[length];
                    _bitmapMemoryStream.Seek(0, SeekOrigin.Begin);
                    _bitmapMemoryStream.Read(bytes, 0, length);
                    // Rewound so the next reader of the shared cached stream starts at the
                    // beginning.
                    _bitmapMemoryStream.Seek(0, SeekOrigin.Begin);
                    return bytes;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error loading bitmap image bytes. {0}", ex.Message), ex);
                }
            }
        }

        public BitmapImage BitmapImage
        {
            get
            {
                try
                {
                    LoadBitmapImageStream();
                    // An empty cache means an earlier rendering failed, so null is returned
                    // instead of trying to decode.
                    if (_bitmapMemoryStream.Length == 0)
                    {
                        return null;
                    }

                    _bitmapMemoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                    System.Drawing.Image image = System.Drawing.Image.FromStream(_bitmapMemoryStream);
                    BitmapImage bimg = new BitmapImage();

                    // Save it to another jpeg and reload it onto the Source; simply
                    // setting it was not enough to render the image on the documents
                    // and spreadsheet.
                    bimg.BeginInit();
                    // Left open because it becomes the image's StreamSource.
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    bimg.StreamSource = ms;
                    bimg.EndInit();
                    return bimg;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error retrieving bitmap image source. {0}", ex.Message));
                }
            }
        }

        public XpsDocument XpsDocument
        {
            get
            {
                // Built once over the registered package with no compression and its pack URI;
                // null when no package was loaded.
                if (_document != null)
                {
                    return _document;
                }
                if (_package != null)
                {
                    _document = new XpsDocument(_package, CompressionOption.NotCompressed, _packageUri.AbsoluteUri);
                    return _document;
                }
                return null;
            }
        }

        public Visual Visual
        {
            get
            {
                try
                {
                    // Renders from the first page of the sequence, fetched anew on every call.
                    return DocumentPage.Visual;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error loading document page visual. {0}", ex.Message), ex);
                }
            }
        }

        public VisualBrush VisualBrush
        {
            get
            {
                try
                {
                    // Each access builds a new brush over a newly fetched visual.
                    return new VisualBrush(Visual);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error loading document visual brush. {0}", ex.Message), ex);
                }
            }
        }

        public IEnumerable<xpsPagePhrase> Phrases
        {
            get
            {
                // Phrases come from an extension method on the package, keyed by PageNumber; each
                // access queries it again.
                return _package.FixedPagePhrases(PageNumber);
            }
        }

        #endregion

        #region Private XpsPage Methods

        private byte[] XpsTextWithExposedPricesBytes()
        {
            // The result we're after
            MemoryStream ms = new MemoryStream();

            // Operation 1
            // Save document data
            using (System.IO.Packaging.Package package = System.IO.Packaging.Package.Open(ms, FileMode.Create))
            {
                using (XpsDocument xpsDoc = new XpsDocument(package, System.IO.Packaging.CompressionOption.SuperFast))
                {
                    // The second argument turns batch mode off.
                    XpsSerializationManager manager = new XpsSerializationManager(new XpsPackagingPolicy(xpsDoc), false);
                    manager.SaveAsXaml(XpsDocumentPaginatorSource);
                    // Commit must run before the XpsDocument and package are disposed so the
                    // serialized parts are written into ms.
                    manager.Commit();
                }
            }
            // Taken once the package is closed and has written all of itself into ms.
            return ms.ToArray();
        }

        private PackagePart PackagePart
        {
            get
            {
                // Both part lookups are extension methods on the open package, so they need a
                // loaded package.
                return _package.FixedPagePackagePart();
            }
        }

        private PackagePart PackageStructurePart
        {
            get
            {
                return _package.FixedPageStructurePart();
            }
        }

        private IEnumerable<XElement> PriceGlyphs
        {
            get
            {
                try
                {
                    XNamespace ns = _fixedPageNamespace;
                    // The query is deferred. It runs when the caller enumerates it, so an error
                    // during enumeration is not wrapped by this try block. Every Glyphs element
                    // whose text contains "." is a candidate; one without text is not.
                    return _xDocument.Root.Descendants(ns + "Glyphs").Where(element => ((string)element.Attribute("UnicodeString") ?? "").Contains("."));
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error loading pricing glyphs from in page {0}. {1}", PageNumber, ex.Message), ex);
                }
            }
        }

        private IEnumerable<XElement> CanvasPhrasesCollection
        {
            get
            {
                try
                {
                    return _package.FixedPageCanvasXElements();
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error loading fixed page canvas elements. {0}", ex.Message), ex);
                }
            }
        }

        private DocumentPage DocumentPage
        {
            get
            {
                try
                {
                    FixedDocumentSequence fdsequence = XpsDocument.GetFixedDocumentSequence();
                    if (fdsequence != null)
                    {
                        // Only the first page of the sequence is used.
                        return fdsequence.DocumentPaginator.GetPage(0);
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error loading document page. {0}", ex.Message), ex);
                }
            }
        }

        private void LoadBitmapImageStream()
        {
            // Each use of DocumentPage fetches the page again, so the sequence is read twice here.
            // The sizes are truncated to whole device-independent units.
            LoadBitmapImageStream((int)DocumentPage.Size.Width, (int)DocumentPage.Size.Height, BitmapImageQuality.Low, BitmapImageFormat.Bmp);
        }

        /// <summary>
        /// Sets the MemoryStream private member with a bitmap rendering
        /// of the page. This can then be accessed via the BitmapImage
        /// property.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        private void LoadBitmapImageStream(int width, int height, BitmapImageQuality imageQuality = BitmapImageQuality.Low, BitmapImageFormat format = BitmapImageFormat.Bmp)
        {
            // Any cached result, even an empty one from a failure, returns at once, so a later
            // call asking for another quality or format still gets the first rendering.
            if (_bitmapMemoryStream != null)
            {
                return;
            }

            PixelFormat pf = PixelFormats.Default;
            try
            {
                // Base scale 2: Low keeps 2 (divided by 1), Good doubles it to 4, High triples it
                // to 6, and any other value gives 4.
                double page_rendering_multiplier = 2;
                switch (imageQuality)
                {
                    case BitmapImageQuality.Low:
                        page_rendering_multiplier = page_rendering_multiplier / 1;
                        break;
                    case BitmapImageQuality.Good:
                        page_rendering_multiplier = page_rendering_multiplier * 2;
                        break;
                    case BitmapImageQuality.High:
                        page_rendering_multiplier = page_rendering_multiplier * 3;
                        break;
                    default:
                        page_rendering_multiplier = page_rendering_multiplier * 2;
                        break;
                }

                BitmapEncoder encoder;
                if (format == BitmapImageFormat.Gif)
                {
                    encoder = new GifBitmapEncoder();
                }
                else if (format == BitmapImageFormat.Jpeg)
                {
                    encoder = new JpegBitmapEncoder();
                }
                else if (format == BitmapImageFormat.Png)
                {
                    encoder = new PngBitmapEncoder();
                }
                else if (format == BitmapImageFormat.Bmp)
                {
                    encoder = new BmpBitmapEncoder();
                }
                else if (format == BitmapImageFormat.Tiff)
                {
                    encoder = new TiffBitmapEncoder();
                }
                else if (format == BitmapImageFormat.Wmp)
                {
                    encoder = new WmpBitmapEncoder();
                }
                else
                {
                    encoder = new BmpBitmapEncoder();
                }

                // Pixel size and DPI grow together. A 816 x 1056 page at Low gives 1632 x 2112
                // pixels at 192 DPI, so the bitmap keeps the page's physical size with twice the
                // detail.
                RenderTargetBitmap rtb = new RenderTargetBitmap((int)(width * page_rendering_multiplier), (int)(height * page_rendering_multiplier), 96d * page_rendering_multiplier, 96d * page_rendering_multiplier, pf);
                // The Visual getter fetches the first page again to render it.
                rtb.Render(Visual);
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                _bitmapMemoryStream = new MemoryStream();
                encoder.Save(_bitmapMemoryStream);
                _bitmapMemoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            }
            catch (Exception ex)
            {
                // An empty stream records the failure, so later calls return early and callers see
                // Length == 0 instead of rendering again.
                _bitmapMemoryStream = new MemoryStream();
                throw new Exception(string.Format("Error loading bitmap image stream. {0}", ex.ExpandExceptionToParagraphString()), ex);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// A page with no package, known by its number alone.
        /// </summary>
        public xpsPage(string page)
        {
            PageNumber = page;
        }

        public xpsPage(string page, Uri uri, byte[] buffer)
        {
            // Errors, including an empty buffer, come back wrapped with the page number.
            CreatexpsPageInstance(  page, 
                                    uri,
                                    buffer);
        }

        /// <summary>
        /// The page string doubles as a relative URI, so page "12" gets the relative Uri "12".
        /// </summary>
        public xpsPage(string page, byte[] buffer)
            : this( page,
                    new Uri(page,UriKind.Relative),
                    buffer)
        { }

        public xpsPage(string page, Uri remoteUri, System.Net.WebProxy proxy)
        {
            try
            {
                // The whole page is downloaded into memory before any package work; the proxy is
                // used only when one is given.
                System.Net.WebClient wc = new System.Net.WebClient();
                if (proxy != null)
                {
                    wc.Proxy = proxy;
                }
                byte[] buffer = wc.DownloadData(remoteUri);
                if (buffer.Length == 0)
                {
                    throw new Exception("Data buffer is empty.");
                }
                else
                {
                    CreatexpsPageInstance(page, remoteUri, buffer);
                }
            }
            catch (Exception ex)
            {
                if (proxy == null)
                {
                    throw new Exception(string.Format("Error loading page {0}. {1}", page, ex.Message), ex);
                }
                else
                {
                    // With a proxy, its address is added to the message to help tell network
                    // failures apart.
                    throw new Exception(string.Format("Error loading page {0}. Using proxy located at {1}. {2}", page, proxy.Address, ex.Message), ex);
                }
            }
        }

        public xpsPage(string pageNumber, Uri fileUri)
        {
            try
            {
                PageNumber = pageNumber;
                // FileStream(path, FileMode.Open) opens for read and write and shares for read
                // only, so while this page lives, other writers cannot open the file.
                _fileStream = new FileStream(fileUri.LocalPath, FileMode.Open);
                _fileStream.Seek(0, SeekOrigin.Begin);
                _buffer = new byte[_fileStream.Length];
                _fileStream.Read(_buffer, 0, (int)_fileStream.Length);
                if (_buffer.Length == 0)
                {
                    throw new Exception("Data buffer length is zero.");
                }
                if (_buffer.Length != (int)_fileStream.Length)
                {
                    throw new Exception("Data buffer was not completely filled.");
                }
                InitPagePackage();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error loading page {0}. {1}", PageNumber, ex.Message), ex);
            }
        }

        private void CreatexpsPageInstance(string page, Uri uri, byte[] buffer)
        {
            try
            {
                // PageNumber is set first so the wrapped error message can name the page.
                PageNumber = page;
                _uri = uri;
                _buffer = buffer;
                // An empty buffer is rejected before any stream or package is made.
                if (_buffer.Length > 0)
                {
                    InitPagePackage();
                }
                else
                {
                    throw new Exception("Data buffer is empty.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error loading page {0}. {1}", PageNumber, ex.Message), ex);
            }
        }

        private void InitPagePackage()
        {
            MemoryStream dataStream = null;
            try
            {
                // A MemoryStream over a byte array cannot grow, so its bytes are copied into a
                // resizable stream the package can write edits into; _buffer itself stays
                // untouched.
                dataStream = new MemoryStream(_buffer);
                _stream = new MemoryStream();
                dataStream.CopyTo(_stream);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not create memory stream to create package using existing data buffer.", ex);
            }
            finally
            {
                if (dataStream != null)
                {
                    dataStream.Close();
                }
            }

            try
            {
                _stream.Seek(0, SeekOrigin.Begin);
                _package = Package.Open(_stream, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                // A new URI is made on every call, including each reassignment of DocumentData.
                _inMemoryPackageName = string.Format("pack://{0}.xps", Guid.NewGuid());
                _packageUri = new Uri(_inMemoryPackageName);
                // Must come before any XpsDocument is built with this URI, or the pack URI cannot
                // be resolved.
                PackageStore.AddPackage(_packageUri, _package);
                _xDocument = XDocument.Load(PackagePart.GetStream(FileMode.Open, FileAccess.ReadWrite));
                _xDocumentStructure = XDocument.Load(PackageStructurePart.GetStream(FileMode.Open, FileAccess.ReadWrite));
                // Runs on every load, so DocumentData already holds the enlarged price font sizes
                // right after construction.
                ExposePrices();
            }
            catch (Exception ex)
            {
                throw new Exception("Could not initialize package.", ex);
            }
        }

        private bool SaveXDocument()
        {
            StreamWriter sw = null;
            try
            {
                // Only the root element is written, without any XML declaration.
                string s = _xDocument.Root.ToString();
                // FileMode.Create truncates the part, so the new markup replaces the old instead
                // of overwriting only part of it.
                sw = new StreamWriter(PackagePart.GetStream(FileMode.Create, FileAccess.Write));
                sw.Write(s);
                sw.Flush();
                // Reloaded from the part so _xDocument matches exactly what was stored.
                _xDocument = XDocument.Load(PackagePart.GetStream(FileMode.Open, FileAccess.ReadWrite));
                // DocumentData returns this snapshot of the package's backing stream, flushed and
                // taken after each edit.
                _package.Flush();
                _buffer = _stream.ToArray();
                // Returns true on success; any failure throws instead of returning false.
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Could not save page content. {0}", ex.Message), ex);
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
        /// Collects a list of all Glyph names that comprise the
        /// parameter string "strPhrase". 
        /// </summary>
        /// <param name="strPhrase"></param>
        /// <returns></returns>
        private IEnumerable<xpsPagePhrase> FindPhrase(string strPhrase)
        {
            try
            {
                List<xpsPagePhrase> result = new List<xpsPagePhrase>();
                // A null or blank search returns an empty list without touching the package.
                if (strPhrase == null || strPhrase.Trim().Length == 0)
                {
                    return result;
                }

                IEnumerable<xpsPagePhrase> phrases = Phrases;
                foreach (var phrase in phrases)
                {
                    // A case-insensitive substring test: "sale" matches a phrase whose content is
                    // "Clearance SALE".
                    if (phrase.Content.ToUpper().Contains(strPhrase.ToUpper()))
                    {
                        result.Add(phrase);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error finding phrase \"{1}\". {0}", ex.Message, strPhrase), ex);
            }
        }

        /// <summary>
        /// Each Name of each matching phrase picks the first Glyphs element with that Name under
        /// the canvas. First throws when no element has the name, and a Glyphs without a Fill
        /// attribute throws too; both are wrapped by the catch. The document is saved once, after
        /// all names are coloured.
        /// </summary>
        private void ColourPhrase(string strPhrase, Colour colour)
        {
            try
            {
                XNamespace ns = _fixedPageNamespace;
                // Expects the root to be FixedPage with a direct Canvas child; glyphs outside that
                // canvas are not searched.
                XElement root = _xDocument.Element(ns + "FixedPage").Element(ns + "Canvas");

                IEnumerable<XElement> glyphs;
                XElement element;

                foreach (xpsPagePhrase phrase in FindPhrase(strPhrase))
                {
                    foreach (string name in phrase.Names)
                    {
                        glyphs = root.Descendants(ns + "Glyphs").Where(element2 => (string)element2.Attribute("Name") == name);
                        element = glyphs.First();
                        if (colour == Colour.Black)
                        {
                            element.Attribute("Fill").Value = blackHexColor;
                        }
                        else if (colour == Colour.Red)
                        {
                            element.Attribute("Fill").Value = redHexColor;
                        }
                    }
                }
                SaveXDocument();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error colouring phrase \"{1}\". {0}", ex.Message, strPhrase), ex);
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree that collects Glyphs with both non-blank text and a
        /// non-blank Name. It goes on into every child, Glyphs included, and appends to the
        /// caller's list.
        /// </summary>
        private static void VisualGlyphs(Visual visual, ref List<Glyphs> glyphs)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                Visual child = (Visual)VisualTreeHelper.GetChild(visual, i);
                if (child is Glyphs)
                {
                    Glyphs g = (Glyphs)child;
                    if (g.UnicodeString.Trim() != string.Empty && 
                        g.Name.Trim() != string.Empty)
                    {
                        glyphs.Add(g);
                    }
                }
                VisualGlyphs(child, ref glyphs);
            }
        }

        private static List<Glyphs> VisualPriceGlyphs(Visual visual)
        {
            // Matches an optional "$", digits, an optional dot and at most two digits after it.
            // With the Contains(".") check, "$12.50", "3." and ".5" pass, while "12" and "1.234"
            // do not. ExplicitCapture makes the group non-capturing.
            Regex regex = new Regex(@"^[$]?[0-9]*(\.)?[0-9]?[0-9]?$", RegexOptions.ExplicitCapture);
            List<Glyphs> glyphs = new List<Glyphs>();
            List<Glyphs> g = new List<Glyphs>();
            VisualGlyphs(visual, ref g);
            string currentUnicodeString;
            foreach (Glyphs glyph in g)
            {
                currentUnicodeString = glyph.UnicodeString.Trim();
                if (currentUnicodeString.Contains(".") &&
                    regex.IsMatch(currentUnicodeString))
                {
                    glyphs.Add(glyph);
                }
            }
            return glyphs;
        }

        private void ExposePrices()
        {
            // The thread culture is switched so decimal.TryParse and Convert.ToDecimal read "." as
            // the decimal point, and the finally block restores it even on error.
            CultureInfo cui = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;

                IEnumerable<XElement> priceGlyphs = PriceGlyphs;
                string gString;
                decimal gValue;
                string fContentString;
                decimal fontRenderingEmSize;
                // Enumerating here runs the deferred PriceGlyphs query, so its errors are caught
                // by this method's try block.
                foreach (XElement glyphElement in priceGlyphs)
                {
                    gString = glyphElement.Attribute("UnicodeString").Value;
                    if (decimal.TryParse(gString, out gValue))
                    {
                        fContentString = glyphElement.Attribute("FontRenderingEmSize").Value;
                        fontRenderingEmSize = Convert.ToDecimal(fContentString);
                        // Only sizes below 1 are multiplied, so 0.12 becomes 12. Sizes of 1 or
                        // more are left alone, which keeps a second pass from enlarging them
                        // again.
                        if (fontRenderingEmSize < 1)
                        {
                            fontRenderingEmSize = fontRenderingEmSize * 100;
                            glyphElement.Attribute("FontRenderingEmSize").Value = fontRenderingEmSize.ToString();
                        }
                    }
                }

                // Saves even when nothing changed, refreshing _buffer.
                SaveXDocument();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Could not expose pricing for page {0}. {1}", PageNumber, ex.Message), ex);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = cui;
            }
        }

        /// <summary>
        /// Reverses ExposePrices: sizes above 1 are divided by 100, so 12 becomes 0.12 and a round
        /// trip from 0.5 gives back 0.5. A size of exactly 1 is changed by neither method.
        /// </summary>
        private void HidePrices()
        {
            CultureInfo cui = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;

                IEnumerable<XElement> priceGlyphs = PriceGlyphs;
                string gString;
                decimal gValue;
                string fContentString;
                decimal fontRenderingEmSize;
                foreach (XElement glyphElement in priceGlyphs)
                {
                    gString = glyphElement.Attribute("UnicodeString").Value;
                    if (decimal.TryParse(gString, out gValue))
                    {
                        fContentString = glyphElement.Attribute("FontRenderingEmSize").Value;
                        fontRenderingEmSize = Convert.ToDecimal(fContentString);
                        if (fontRenderingEmSize > 1)
                        {
                            fontRenderingEmSize = fontRenderingEmSize / 100;
                            glyphElement.Attribute("FontRenderingEmSize").Value = fontRenderingEmSize.ToString();
                        }
                    }
                }

                SaveXDocument();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Could not hide pricing for page {0}. {1}", PageNumber, ex.Message), ex);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = cui;
            }
        }

        #endregion

        #region IEquatable<xpsPage> Members

        public bool Equals(xpsPage other)
        {
            // Ordinal string comparison, so "01" and "1" are different pages.
            return PageNumber == other.PageNumber;
        }

        #endregion

        #region System.ComponentModel.Component members
        System.ComponentModel.Component
        component = new System.ComponentModel.Component();

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Only the nested component depends on disposing; the package and streams are
                    // released on both paths.
                    component.Dispose();
                }

                try
                {
                    // Order matters: the document is closed before its package, and the package is
                    // unregistered and closed before the stream beneath it.
                    if (_document != null)
                    {
                        _document.Close();
                    }
                    if (_package != null)
                    {
                        PackageStore.RemovePackage(_packageUri);
                        _package.Close();
                    }
                    if (_stream != null)
                    {
                        _stream.Close();
                    }
                    if (_fileStream != null)
                    {
                        _fileStream.Close();
                    }
                    if (_bitmapMemoryStream != null)
                    {
                        _bitmapMemoryStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error disposing xpsPage", ex);
                }
                finally
                {
                    // Set even when closing throws, so a second Dispose does nothing.
                    this.disposed = true;
                }
            }
        }


        #endregion

        #region Public XpsPage Methods

        public void Close()
        {
            // Close and Dispose release the same resources.
            Dispose();
        }

        /// <summary>
        /// Colours a given phrase red in the document
        /// associated with this instance of the xpsPage
        /// object.
        /// </summary>
        /// <param name="phrase"></param>
        public void HighlightPhrase(string phrase)
        {
            try
            {
                // Blank input returns silently with no save.
                if (phrase == null || phrase.Trim().Length == 0)
                {
                    return;
                }

                IEnumerable<xpsPagePhrase> phrases = FindPhrase(phrase);
                foreach (xpsPagePhrase p in phrases)
                {
                    // Each found phrase's full content is searched again in ColourPhrase.
                    // Searching "sale" finds "Sale", and ColourPhrase("Sale") also reddens "Sale
                    // Ends". Every phrase triggers its own save.
                    ColourPhrase(p.Content, Colour.Red);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error highlighting phrase \"{1}\". {0}", ex.Message, phrase), ex);
            }
        }

        /// <summary>
        /// Colours multiple phrases given an array
        /// of strings.
        /// </summary>
        /// <param name="phrases"></param>
        public void HighlightPhrase(string[] phrases)
        {
            // Blank entries are skipped by the single-phrase overload; each phrase triggers its
            // own save.
            foreach (string p in phrases)
            {
                HighlightPhrase(p);
            }
        }

        public bool SaveToBitmapFile(string filePath)
        {
            try
            {
                // Uses the same cached Low-quality BMP rendering as BitmapImageBytes and returns
                // false when that rendering is empty.
                LoadBitmapImageStream();
                if (_bitmapMemoryStream.Length == 0)
                {
                    return false;
                }

                _bitmapMemoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(_bitmapMemoryStream))
                {
                    // FileMode.CreateNew throws if the file already exists, and that error is
                    // wrapped below; the image is written as JPEG whatever the file extension.
                    using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite))
                    {
                        image.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error retrieving bitmap image source. {0}", ex.Message));
            }
        }

        #endregion
    }
}
