/*
 * Builds the checklist XML and the page package bytes that a test's web server serves, along with
 * the paths the service is expected to request them at. ChecklistPath and PagePath give the
 * server's keys. Checklist wraps Page entries and records how many it holds, and PagePackage
 * builds the page content that the service searches.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using obdaLor.Model.Common.Enums;

namespace tests
{
    /// <summary>
    /// The checklist and page files that a test's web server hands out.
    /// </summary>
    internal static class Feeds
    {
        public static string ChecklistPath(Service service, PriceRegion region)
        {
            // The service and region enum names go into the path; for example, Service.EPIS with
            // Ont gives a path containing EPIS/Ont.
            return string.Format("/welderia/{0}/{1}/Resource/checklist.xml", service, region);
        }

        public static string PagePath(Service service, PriceRegion region, string section, string page)
        {
            // Page files are keyed by section and page number, so each page in a checklist needs
            // its own entry.
            return string.Format("/welderia/{0}/{1}/Content/{2}/{3}.xps", service, region, section, page);
        }

        public static string Checklist(Service service, PriceRegion region, params string[] pages)
        {
            // Each call gets a new random Id, and Documents is set to the number of page entries
            // passed.
            return "<checklist xmlns=\"http://www.welderia.com/welderia\">"
                + "<Version>1.0</Version><Date>01/19/2011</Date><Author>tests</Author>"
                + "<Service>" + service + "</Service><Region>" + region + "</Region><Language>English</Language>"
                + "<Id>" + Guid.NewGuid() + "</Id><Documents>" + pages.Length + "</Documents>"
                + string.Concat(pages) + "</checklist>";
        }

        public static string Page(string number, string section, string title, string mailing, DateTime mailingDate, DateTime fileDate)
        {
            // Mailing and file dates are written with the MM/dd/yyyy format; the other fields are
            // fixed or empty.
            return "<page number=\"" + number + "\"><section>" + section + "</section><title>" + title + "</title>"
                + "<comment></comment><date>Jan 19, 2011</date><effectivedate></effectivedate>"
                + "<mailing>" + mailing + "</mailing><mailingdate>" + mailingDate.ToString("MM/dd/yyyy") + "</mailingdate>"
                + "<filedate>" + fileDate.ToString("MM/dd/yyyy") + "</filedate><version>1.00</version>"
                + "<replacementdate></replacementdate></page>";
        }
    
        /// <summary>
        /// A one-page package whose page holds one phrase group per phrase. Each '|' in a phrase
        /// starts a glyph one line lower; the page lists a group's glyphs bottom line first, and
        /// an empty piece is a glyph with indices only, no text and no name.
        /// </summary>
        public static byte[] PagePackage(params string[] phrases)
        {
            var stream = new MemoryStream();
            // The package is closed at the end of this using block, which writes it into the
            // memory stream; ToArray must come after that.
            using (Package package = Package.Open(stream, FileMode.Create))
            {
                // Creates one page part and adds a package-level relationship that points at it.
                PackagePart part = package.CreatePart(PackUriHelper.CreatePartUri(new Uri("Documents/1/Pages/1.fpage", UriKind.Relative)), "text/xml");
                package.CreateRelationship(part.Uri, TargetMode.Internal, "http://schemas.ralbevik.com/ebook/2007/ralbevik/page");
                XNamespace ns = "http://schemas.microsoft.com/xps/2005/06";
                var page = new XDocument(new XElement(ns + "FixedPage", new XElement(ns + "Canvas",
                    phrases.Select((phrase, i) => new XElement(ns + "Canvas", new XElement(ns + "Canvas",
                        phrase.Split('|').Select((text, j) => text.Length == 0
                            ? new XElement(ns + "Glyphs", new XAttribute("OriginY", j), new XAttribute("Indices", "1"))
                            : new XElement(ns + "Glyphs", new XAttribute("OriginY", j), new XAttribute("UnicodeString", text), new XAttribute("Name", "g" + i + "_" + j)))
                        .Reverse()))))));
                using (Stream partStream = part.GetStream())
                {
                    page.Save(partStream);
                }
            }
            return stream.ToArray();
        }
    }
}
