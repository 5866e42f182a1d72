/*
 * Builds the web addresses of hosted documents and resources as a chain of properties, each adding
 * one folder to the one before: root, service, price region, then either the Content folder with a
 * section or the Resource folder. The constructor sets the service and price region once and
 * forces the region for some services. Reading any path below the root throws
 * InvalidOperationException while the service or region is Empty. The section is the only state
 * that changes, and only inside the page methods.
 */
using System;
using da = System.Data;
using obdaLor.Model.Common;
using System.Security.Policy;
using obdaLor.Model.Common.Enums;

namespace obdaLor.Model.HostService
{
    public class WebContentExplorer
    {
        private Service _service;
        private PriceRegion _priceRegion;
        private string _section;

        public static string CONTENTFOLDER = "Content/";
        public static string RESOURCEFOLDER = "Resource/";

        public static string CHECKLISTFILENAME = "checklist.xml";

        public string RootPath{ get { return Helpers.RalbevikWebAddress + "/welderia/"; }}
        
        public string ServicePath
        {
            get
            {
                if (_service == Service.Empty)
                    throw (new InvalidOperationException("Service has not been set."));
                return RootPath + _service.ToString() + "/";
            }
        }

        public string PriceRegionPath
        {
            get
            {
                if (_priceRegion == PriceRegion.Empty)
                    throw (new InvalidOperationException("Price Region has not been set."));
                return ServicePath + _priceRegion.ToString() + "/";
            }
        }

        public string ContentPath{ get {return PriceRegionPath + CONTENTFOLDER; }}

        public string SectionPath { get { return ContentPath + _section + "/"; } }

        public string ResourcePath { get { return PriceRegionPath + RESOURCEFOLDER; } }

        /// <summary>
        /// Appends the page name with no extension; both page methods add ".xps" themselves.
        /// </summary>
        private string DocumentPath(string page){return SectionPath + page;}

        public string ChecklistUriString { get { return ResourcePath + CHECKLISTFILENAME; }}

        public WebContentExplorer(Service service, PriceRegion priceRegion)
        {
            _service = service;
            _priceRegion = priceRegion;

            // Normalizes the region: for isbn every region except SE becomes DK, and e_Bogligning
            // and e_NielsensForum always use DK, so an Empty region passed with these services no
            // longer makes the path properties throw.
            if (_service == Service.isbn)
            {
                if (_priceRegion != PriceRegion.SE)
                    _priceRegion = PriceRegion.DK;
            }
            else if (_service == Service.e_Bogligning)
            {
                _priceRegion = PriceRegion.DK;
            }
            else if (_service == Service.e_NielsensForum)
            {
                _priceRegion = PriceRegion.DK;
            }
        }

        public string PageUriString(string page, string section)
        { 
            // The section is set only while this address is built and is cleared afterwards.
            // Outside these calls SectionPath ends in "Content//". Example: page "p1", section
            // "s", service isbn, region DK gives ".../welderia/isbn/DK/Content/s/p1.xps".
            _section = section;
            string lResult = DocumentPath(page) + ".xps";
            _section = "";
            return lResult;
        }

        /// <summary>
        /// Builds the same address as PageUriString; new Uri throws UriFormatException if the built
        /// string is not an absolute URI.
        /// </summary>
        public Uri PageUri(string page, string section)
        {
            _section = section;
            string lResult = DocumentPath(page) + ".xps";
            _section = "";
            return new Uri(lResult);
        }
    }
}
