using System;
using System.Linq;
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
            return string.Format("/welderia/{0}/{1}/Resource/checklist.xml", service, region);
        }

        public static string PagePath(Service service, PriceRegion region, string section, string page)
        {
            return string.Format("/welderia/{0}/{1}/Content/{2}/{3}.xps", service, region, section, page);
        }

        public static string Checklist(Service service, PriceRegion region, params string[] pages)
        {
            return "<checklist xmlns=\"http://www.welderia.com/welderia\">"
                + "<Version>1.0</Version><Date>01/19/2011</Date><Author>tests</Author>"
                + "<Service>" + service + "</Service><Region>" + region + "</Region><Language>English</Language>"
                + "<Id>" + Guid.NewGuid() + "</Id><Documents>" + pages.Length + "</Documents>"
                + string.Concat(pages) + "</checklist>";
        }

        public static string Page(string number, string section, string title, string mailing, DateTime mailingDate, DateTime fileDate)
        {
            return "<page number=\"" + number + "\"><section>" + section + "</section><title>" + title + "</title>"
                + "<comment></comment><date>Jan 19, 2011</date><effectivedate></effectivedate>"
                + "<mailing>" + mailing + "</mailing><mailingdate>" + mailingDate.ToString("MM/dd/yyyy") + "</mailingdate>"
                + "<filedate>" + fileDate.ToString("MM/dd/yyyy") + "</filedate><version>1.00</version>"
                + "<replacementdate></replacementdate></page>";
        }
    }
}
