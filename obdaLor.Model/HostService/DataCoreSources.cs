/*
 * Holds a sortable, observable list of data core source entries and converts it to and from a
 * StringCollection, with one delimited string per entry. Each DataCoreSource writes and reads its
 * own string, and the collection only loops over the entries and keeps their order, so Serialize
 * followed by Deserialize rebuilds the same list. Two entries count as equal when four of their
 * eight fields match.
 */
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using System;
using System.Collections.Specialized;
using System.ComponentModel;

namespace obdaLor.Model.HostService
    {
    public class DataCoreSources : SortableObservableCollection<DataCoreSource>
        {

        public DataCoreSources() { }

        public DataCoreSources(StringCollection stringCollection)
            {
            // Fills the new collection at once from the given strings.
            this.Deserialize(stringCollection);
            }

        public void Deserialize(StringCollection stringCollection)
            {
            // Clearing first makes Deserialize replace the contents rather than append to them,
            // and a null input leaves the collection empty.
            this.ClearItems();
            if (stringCollection == null) return;

            foreach(string str in stringCollection)
                {
                DataCoreSource p = new DataCoreSource();
                p.Deserialize(str);
                this.Add(p);
                }
            }

        public StringCollection Serialize()
            {
            StringCollection collection = new StringCollection();
            foreach(DataCoreSource p in this.Items)
                {
                string str = p.Serialize();
                collection.Add(str);
                }
            return collection;
            }

        public void SortByMachineName()
            {
            this.Sort(p => p.MachineName, ListSortDirection.Ascending);
            }

        }
    public class DataCoreSource : IEquatable<DataCoreSource>
        {
        public Service eService { get; set; }
        public PriceRegion ePriceRegion { get; set; }
        public Language eLanguage { get; set; }
        public string MachineName { get; set; }
        public string DeviceID { get; set; }
        public string DriveLetter { get; set; }
        public string RootPath { get; set; }
        public int OrderNum { get; set; }

        public DataCoreSource() { }

        /// <summary>
        /// Writes eight fields joined by ';', with enums as their integer values and OrderNum last
        /// with no trailing separator. For example, Service 1, PriceRegion 2, Language 0,
        /// MachineName PC1, DeviceID D1, DriveLetter C, RootPath R and OrderNum 5 give
        /// "1;2;0;PC1;D1;C;R;5". Null strings become empty fields.
        /// </summary>
        public string Serialize()
            {
            string serialized = string.Empty;
            serialized += ((int)this.eService).ToString() + ";";
            serialized += ((int)this.ePriceRegion).ToString() + ";";
            serialized += ((int)this.eLanguage).ToString() + ";";
            serialized += this.MachineName + ";";
            serialized += this.DeviceID + ";";
            serialized += this.DriveLetter + ";";
            serialized += this.RootPath + ";";
            serialized += this.OrderNum.ToString();
            return serialized;
            }

        public void Deserialize(string str)
            {
            // Fields are read by position, in the same order Serialize writes them. Fewer than
            // eight components throw IndexOutOfRangeException, and a non-numeric or empty number
            // field throws FormatException.
            string[] components = str.Split(new char[] { ';' });
            this.eService = (Service)Convert.ToInt32(components[0]);
            this.ePriceRegion = (PriceRegion)Convert.ToInt32(components[1]);
            this.eLanguage = (Language)Convert.ToInt32(components[2]);
            this.MachineName = components[3];
            this.DeviceID = components[4];
            this.DriveLetter = components[5];
            this.RootPath = components[6];
            this.OrderNum = Convert.ToInt32(components[7]);
            }

        /// <summary>
        /// Compares only service, price region, device ID and machine name, and ignores language,
        /// drive letter, root path and order number. A null other throws NullReferenceException.
        /// </summary>
        public bool Equals(DataCoreSource other)
            {
            bool ret = true;
            if (this.eService != other.eService) { ret = false; }
            else if (this.ePriceRegion != other.ePriceRegion) { ret = false; }
            else if (this.DeviceID != other.DeviceID) { ret = false; }
            else if (this.MachineName != other.MachineName) { ret = false; }
            return ret;
            }
        }
    }
