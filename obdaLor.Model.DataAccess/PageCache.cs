/*
 * Keeps an in-memory list of page records read from the database and answers lookups over it:
 * section names, a first-letter title index, titles and page numbers per section or title, and a
 * section ID per section. Every query calls Load when the list is empty, so the first query fills
 * the cache and later ones reuse it until Load is called again. Load copies each document row into
 * a PageCacheItem and derives its SectionID from the database's service type through GetSectionID.
 * Section, title and number matches ignore case by calling ToUpper on both sides. Page numbers are
 * ordered in one of three ways, depending on the query: plain string order, ComparePages, or
 * PageCacheItem's own comparison.
 */
using System;
using System.Collections.Generic;
using obdaLor.Model.Common.Enums;

namespace obdaLor.Model.DataAccess
{
    /// <summary>
    /// Because the cache is itself a List, a Count of zero is read as "not loaded yet". If the
    /// database returns no pages, every query therefore goes back to the database.
    /// </summary>
    public class PageCache : List<PageCacheItem>
    {
        /// <summary>
        /// Set once by the constructor. Supplies the page rows and the service type that decides
        /// how section IDs are derived.
        /// </summary>
        SqlCeData.Database _database;

        public List<string> Sections
        {
            get
            {
                if (this.Count == 0)
	            {
		            Load();
	            }

                List<string> sections = new List<string>();

                foreach (PageCacheItem item in this)
                {
                    // Duplicates are removed with a case-sensitive exact match, so "Intro" and
                    // "INTRO" would both be listed.
                    if (!sections.Contains(item.Section))
                    {
                        sections.Add(item.Section);
                    }
                }

                // Default string sort, which is culture-aware, not ordinal.
                sections.Sort();

                return sections;
            }
        }

        public List<string> Index
        {
            get
            {
                if (this.Count == 0)
                {
                    Load();
                }

                List<string> letters = new List<string>();

                foreach (PageCacheItem item in this)
                {
                    // Uses the uppercased first character of each title, so "apple" and "Axle"
                    // both give "A". An empty Title makes Substring throw
                    // ArgumentOutOfRangeException.
                    if (!letters.Contains(item.Title.ToUpper().Substring(0, 1)))
                    {
                        letters.Add(item.Title.ToUpper().Substring(0, 1));
                    }
                }

                letters.Sort();

                return letters;
            }
        }

        // Constructors
        public PageCache(SqlCeData.Database database)
        {
            this._database = database;
        }

        // Methods
        public void Load()
        {
            // Clearing first makes a repeated Load replace the cache rather than append to it.
            this.Clear();

            List<SqlCeData.Database.Documents.DocumentItem> documents = _database.Pages();

            PageCacheItem pageCacheItem;

            foreach (SqlCeData.Database.Documents.DocumentItem item in documents)
            {
                pageCacheItem = new PageCacheItem();
                pageCacheItem.Comment = item.Comment;
                pageCacheItem.Date = item.Date;
                pageCacheItem.FileDate = item.FileDate;
                pageCacheItem.ID = item.ID;
                pageCacheItem.Mailing = item.Mailing;
                pageCacheItem.MailingDate = item.MailingDate;
                pageCacheItem.MailingNumber = item.MailingNumber;
                pageCacheItem.Number = item.Number;
                pageCacheItem.ReplacementDate = item.ReplacementDate;
                pageCacheItem.Section = item.Section;
                // SectionID is computed here rather than read from the row; for EPIS, page "305"
                // gives "03". An exception from GetSectionID stops Load partway, so the cache
                // keeps only the items added before it.
                pageCacheItem.SectionID = PageCacheItem.GetSectionID(_database.DatabaseEngine.eService, item.Number);
                pageCacheItem.Title = item.Title;

                this.Add(pageCacheItem);
            }
        }

        public List<string> SectionPageTitles(string section)
        {
            if (this.Count == 0)
            {
                Load();
            }

            List<string> titles = new List<string>();

            // A null section throws inside the predicate as soon as at least one item is tested.
            List<PageCacheItem> items = this.FindAll(delegate(PageCacheItem item)
            {
                return item.Section.ToUpper() == section.ToUpper();
            });
          
            foreach (PageCacheItem item in items)
            {
                // Titles are deduplicated case-sensitively after the case-insensitive section
                // match.
                if(!titles.Contains(item.Title))
                {
                    titles.Add(item.Title);
                }
            }

            titles.Sort();

            return titles;
        }

        public Dictionary<string, string> SectionPages(string section)
        {
            if (this.Count == 0)
            {
                Load();
            }

            Dictionary<string, string> titles = new Dictionary<string,string>();

            List<PageCacheItem> items = this.FindAll(delegate(PageCacheItem item)
            {
                return item.Section.ToUpper() == section.ToUpper();
            });

            // Sorts with PageCacheItem.CompareTo. All-digit Numbers come first in numeric order,
            // followed by the rest in string order.
            items.Sort();

            foreach (PageCacheItem item in items)
            {
                // Only the first item per Number, in sorted order, is kept; later duplicates are
                // dropped along with their Titles.
                if (!titles.ContainsKey(item.Number))
                {
                    titles.Add(item.Number, item.Title);
                }
            }

            return titles;
        }

        public string PageSection(string page)
        {
            if (this.Count == 0)
            {
                Load();
            }

            List<PageCacheItem> items = this.FindAll(delegate(PageCacheItem item)
            {
                return item.Number.ToUpper() == page.ToUpper();
            });

            // Returns a section only for a unique match. Zero matches, or several records sharing
            // the number, give an empty string.
            if (items.Count == 1)
            {
                return items[0].Section;
            }

            return string.Empty;
        }

        public List<string> SectionPageList(string section)
        {
             List<string> pages = new List<string>();

             // A null or blank section returns an empty list without triggering Load.
             if (section == null || section.Trim() == string.Empty)
             {
                 return pages;
             }

             if (this.Count == 0)
            {
                Load();
            }

            List<PageCacheItem> items = this.FindAll(delegate(PageCacheItem item)
            {
                return item.Section.ToUpper() == section.ToUpper();
            });
          
            foreach (PageCacheItem item in items)
            {
                if(!pages.Contains(item.Number))
                {
                    pages.Add(item.Number);
                }
            }

            // Plain string sort, so "10" comes before "9", unlike PageNumbers and TitlePages.
            pages.Sort();

            return pages;
        }

        public List<string> IndexPageTitles(string indexLetter)
        {
            if (this.Count == 0)
            {
                Load();
            }

            List<string> titles = new List<string>();

            List<PageCacheItem> items = FindAll(delegate(PageCacheItem item)
            {
                // Compares the first character of each title with the whole indexLetter, so a
                // letter longer than one character matches nothing.
                return item.Title.ToUpper().Substring(0, 1) == indexLetter.ToUpper();
            });

            foreach (PageCacheItem item in items)
            {
                if (!titles.Contains(item.Title))
                {
                    titles.Add(item.Title);
                }
            }

            titles.Sort();

            return titles;
        }

        public List<string> PageNumbers(string section, string title)
        {
            if (this.Count == 0)
            {
                Load();
            }

            List<string> numbers = new List<string>();

            List<PageCacheItem> items = this.FindAll(delegate(PageCacheItem item)
            {
                // Both section and title must match, each ignoring case.
                return item.Section.ToUpper() == section.ToUpper() && item.Title.ToUpper() == title.ToUpper();
            });

            foreach (PageCacheItem item in items)
            {
                if (!numbers.Contains(item.Number))
                {
                    numbers.Add(item.Number);
                }
            }

            // ComparePages puts "9" before "10", where a plain string sort would not.
            numbers.Sort(ComparePages);

            return numbers;
        }

        public string PageTitle(string pageNumber)
        {
            if (this.Count == 0)
            {
                Load();
            }

            List<PageCacheItem> items = this.FindAll(delegate(PageCacheItem item)
            {
                return item.Number.ToUpper() == pageNumber.ToUpper();
            });

            // As in PageSection, only a single matching record yields a title.
            if (items.Count == 1)
            {
                return items[0].Title;
            }

            return string.Empty;
        }

        public List<string> PageTitleSections(string pageTitle)
        {
            if (this.Count == 0)
            {
                Load();
            }

            List<PageCacheItem> items = this.FindAll(delegate(PageCacheItem item)
            {
                return item.Title.ToUpper() == pageTitle.ToUpper();
            });

            List<string> sections = new List<string>();

            foreach (PageCacheItem item in items)
            {
                // Sections are stored uppercased, which also makes deduplication case-insensitive.
                // The result stays in cache order and is not sorted.
                if (!sections.Contains(item.Section.ToUpper()))
                {
                    sections.Add(item.Section.ToUpper());
                }
            }

            return sections;
        }

        public List<string> TitlePages(string title)
        {
            if (this.Count == 0)
            {
                Load();
            }

            List<PageCacheItem> items = this.FindAll(delegate(PageCacheItem item)
            {
                return item.Title.ToUpper() == title.ToUpper();
            });

            List<string> pages = new List<string>();

            foreach (PageCacheItem item in items)
            {
                if (!pages.Contains(item.Number))
                {
                    pages.Add(item.Number);
                }
            }

            pages.Sort(ComparePages);

            return pages;
        }

        public Dictionary<string, string> SectionIDs
        {
            get
            {
                if (this.Count == 0)
                {
                    Load();
                }

                Dictionary<string, string> sections = new Dictionary<string, string>();

                foreach (PageCacheItem item in this)
                {
                    // The first item seen for each section supplies its ID, and later items with a
                    // different ID are ignored. Keys are compared case-sensitively.
                    if (!sections.ContainsKey(item.Section))
                    {
                        sections.Add(item.Section, item.SectionID);
                    }
                }

                return sections;
            }
        }

        /// <summary>
        /// Orders page numbers by their first characters. A letter in either means string order,
        /// and two digits mean both strings are parsed as integers. Anything else compares as
        /// equal.
        /// </summary>
        private static int ComparePages(string x, string y)
        {
            if (char.IsLetter(x, 0) || char.IsLetter(y, 0))
            {
                return string.Compare(x, y);
            }

            if (char.IsDigit(x, 0))
            {
                // Once x starts with a digit, both strings are parsed whole, even if y does not
                // start with one. "12a" throws FormatException; "9" against "10" gives -1. An
                // empty string already throws at the IsLetter check.
                int i = Convert.ToInt32(x);
                int j = Convert.ToInt32(y);
                return Comparer<int>.Default.Compare(i, j);
            }

            return 0;
        }
    }

    /// <summary>
    /// Ordering and equality look only at Number; every other field is ignored.
    /// </summary>
    public class PageCacheItem : IComparable<PageCacheItem>, IComparer<PageCacheItem>, IEquatable<PageCacheItem>
    {
        // Properties
        public Guid ID { get; set; }
        public string Section { get; set; }
        public string SectionID { get; set; }
        public string Number { get; set; }
        public string Title { get; set; }
        public string Date { get; set; }
        public DateTime FileDate { get; set; }
        public string ReplacementDate { get; set; }
        public string Comment { get; set; }
        public string Mailing { get; set; }
        public string MailingNumber { get; set; }
        public DateTime MailingDate { get; set; }

        // Contructors
        public PageCacheItem()
        {
            // Every string property starts empty rather than null, so the case-insensitive matches
            // in PageCache can call ToUpper on items built here.
            this.ID = Guid.Empty;
            this.Section = string.Empty;
            this.SectionID = string.Empty;
            this.Number = string.Empty;
            this.Title = string.Empty;
            this.Date = string.Empty;
            this.FileDate = DateTime.MinValue;
            this.ReplacementDate = string.Empty;
            this.Comment = string.Empty;
            this.Mailing = string.Empty;
            this.MailingNumber = string.Empty;
            this.MailingDate = DateTime.MinValue;
        }

        // Methods
        public static int Find(List<PageCacheItem> items, PageCacheItem item)
        {
            for (int i = 0; i < items.Count; i++)
            {
                PageCacheItem pageCacheItem = items[i];
                // The class declares no == operator, so this compares references. It finds the
                // same instance, not another item with an equal Number.
                if (pageCacheItem == item)
                {
                    return i;
                }
            }

            return -1;
        }

        public int CompareTo(PageCacheItem other)
        {
            return Compare(this, other);
        }

        public int Compare(PageCacheItem x, PageCacheItem y)
        {
            // Nulls sort before any item, and two nulls compare as equal.
            if (x == null)
            {
                if (y == null)
                {
                    return 0;
                }
                return -1;
            }
            else if (y == null)
            {
                return 1;
            }

            // The numeric path needs both Numbers all digits; an all-digit Number sorts before one
            // that is not. An empty Number counts as all digits and throws.
            bool digits = true;

            for (int i=0; i < x.Number.Length;i++ )
            {
                if (!char.IsDigit(x.Number,i))
                {
                    digits = false;
                    break; // out of for loop
                }
            }

            bool yDigits = true;

            for (int i=0; i < y.Number.Length;i++ )
            {
                if (!char.IsDigit(y.Number,i))
                {
                    yDigits = false;
                    break; // out of for loop
                }
            }

            if (digits != yDigits)
            {
                // An all-digit Number sorts first: "5" against "A1" gives -1.
                return digits ? -1 : 1;
            }

            if (!digits)
            {
                return x.Number.CompareTo(y.Number);
            }
            else
            {
                // Numbers outside the int range throw OverflowException. "10" against "9" gives 1.
                int xInt = Convert.ToInt32(x.Number);
                int yInt = Convert.ToInt32(y.Number);

                int result = xInt.CompareTo(yInt);
                if (result != 0)
                {
                    return result;
                }

                return xInt.CompareTo(yInt);
            }
        }

        public bool Equals(PageCacheItem other)
        {
            // Equality uses a case-sensitive Number match only, consistent with Compare looking at
            // Number alone.
            if (this.Number == other.Number)
            {
                return true;
            }
            return false;
        }

        public static string GetSectionID(Service service, string page)
        {
            try
            {
                if (service == Service.EPIS)
                {
                    // Pads to at least four characters, then takes the first two: "305" becomes
                    // "0305" and gives "03", while "12345" gives "12".
                    page = page.PadLeft(4, '0');
                    return page.Substring(0, 2);
                }

                if (service == Service.DGA)
                {
                    // Takes the first character uppercased; an empty page throws.
                    return page.ToUpper().Substring(0, 1);
                }

                if (service == Service.CET)
                {
                    // Skips the first character and takes the next three, so the page needs at
                    // least four characters. "C123" gives "123", padded to "0123", so the result
                    // is always "0" plus the second character: "01".
                    string number = page.Substring(1, 3);
                    number = number.PadLeft(4, '0');
                    return number.ToUpper().Substring(0, 2);
                }

                if (service == Service.GitPictures)
                {
                    return page.ToUpper().Substring(0, 1);
                }

                if (service == Service.Supplements)
                {
                    return page.ToUpper().Substring(0, 1);
                }

                // Any service value not listed above is rejected.
                throw new ArgumentException("Invalid arguments passed.");
            }
            catch (Exception ex)
            {
                // Every exception, including Substring range errors on short pages, reaches the
                // caller.
                throw ex;
            }
        }
    }
}
