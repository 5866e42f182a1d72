/*
 * Builds web address strings for remote files by chaining properties: the root web address, a
 * service folder, a price region folder, then a Content or Resource folder and finally a section
 * and page. PageUriString and PageUri briefly set the shared _section field, build the path and
 * then clear it. Reading ServicePath or any path below it throws InvalidOperationException when
 * the service or region is Empty.
 */
using System;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;

namespace obdaLor.Model.RemoteFileManager
{
    public class RemoteFileManager
    {
        #region Instance Variables
        // Instance variables
        Service _service;
        PriceRegion _priceRegion;
        /// <summary>
        /// Holds a section only during a page call. Before the first call it is null, which
        /// concatenates as an empty string.
        /// </summary>
        string _section;
        #endregion
        #region Constructors
        /// <summary>
        /// Byggtjanst and Rotr always use the national region Swe. expertPriser keeps Regional and
        /// maps any other value, including Empty, to Swe. Other services keep the region given, so
        /// Empty can still reach PriceRegionPath and throw there.
        /// </summary>
        public RemoteFileManager(Service service, PriceRegion priceRegion)
        {
            _service = service;
            _priceRegion = priceRegion;
            // Sanitize input
            if (_service == Service.expertPriser)
            { if (_priceRegion != PriceRegion.Regional) _priceRegion = PriceRegion.Swe; }
            else
                if (_service == Service.Byggtjanst)
                { _priceRegion = PriceRegion.Swe; }
                else
                    if (_service == Service.Rotr)
                        _priceRegion = PriceRegion.Swe;
        }
        #endregion
        #region Properties
        public string RootPath
        {
            get { return Helpers.RalbevikWebAddress + "/welderia/"; }
        }
        public string ServicePath
        {
            get
            {
                if (_service == Service.Empty)
                    throw new InvalidOperationException("Service has not been set.");
                // The enum's ToString gives its member name, so Service.Rotr yields RootPath +
                // "Rotr/".
                return RootPath + _service.ToString() + "/";
            }
        }
        public string PriceRegionPath
        {
            get
            {
                if (_priceRegion == PriceRegion.Empty)
                    throw new InvalidOperationException("Price Region has not been set.");
                // Concatenating the enum also uses its member name, for example "Swe/".
                return ServicePath + _priceRegion + "/";
            }
        }
        public string ContentPath
        {
            get { return PriceRegionPath + CONTENTFOLDER; }
        }
        public string SectionPath
        {
            get { return ContentPath + _section + "/"; }
        }
        public string ResourcePath
        {
            get { return PriceRegionPath + RESOURCEFOLDER; }
        }
        /// <summary>
        /// Depends on _section, so it gives the intended result only while a page call has set it.
        /// </summary>
        string DocumentPath(string page)
        {
            return SectionPath + page;
        }
        public string ChecklistUriString
        {
            get { return ResourcePath + CHECKLISTFILENAME; }
        }
        #endregion
        #region Public Methods
        public string PageUriString(string page, string section)
        {
            _section = section;
            // For example, page "intro" in section "Walls" gives PriceRegionPath +
            // "Content/Walls/intro.xps".
            string uriString = DocumentPath(page) + ".xps";
            // Clearing the field keeps later reads of SectionPath from reusing this section.
            _section = "";
            return uriString;
        }
        public Uri PageUri(string page, string section)
        {
            _section = section;
            string uriString = DocumentPath(page) + ".xps";
            _section = "";
            // The Uri constructor throws UriFormatException if the built string is not a valid
            // absolute URI.
            return (new Uri(uriString));
        }
        #endregion
        #region Static Variables
        /// <summary>
        /// These static fields are not readonly, so changing one changes every path built
        /// afterwards.
        /// </summary>
        public static string CONTENTFOLDER = "Content/";
        public static string RESOURCEFOLDER = "Resource/";
        public static string CHECKLISTFILENAME = "checklist.xml";
        #endregion
    }
}
