/*
 * Checks shared helpers: sorting and thread marshalling in ExObservableCollection, flattening of
 * nested exception messages, resource lookups and their fallback marker, language-driven cultures
 * and descriptions, and page-date parsing. Tests that change static language or context state put
 * it back before leaving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using Xunit;

namespace tests
{
    public class CommonTests
    {
        [Fact]
        public void SortOrdersByKeyBothWays()
        {
            var items = new ExObservableCollection<string>(new List<string> { "b", "c", "a" });
            int resets = 0;
            items.CollectionChanged += (s, e) => resets++;
            // Each Sort raises a single CollectionChanged for the whole reorder, which is why two
            // sorts give exactly two events.
            items.Sort(x => x);
            Assert.Equal(new[] { "a", "b", "c" }, items);
            items.Sort(x => x, ListSortDirection.Descending);
            Assert.Equal(new[] { "c", "b", "a" }, items);
            Assert.Equal(2, resets);
        }

        [Fact]
        public void ExpandExceptionMsgListsInnerMessagesInOrder()
        {
            var e = new Exception("outer", new InvalidOperationException("middle", new ArgumentException("inner")));
            var messages = new List<string>();
            // The list fills from the outermost exception inward, following InnerException until
            // it ends.
            Utils.ExpandExceptionMsg(ref messages, e);
            Assert.Equal(new[] { "outer", "middle", "inner" }, messages);
            Assert.Equal("outer" + Environment.NewLine + "middle" + Environment.NewLine + "inner", e.ExpandExceptionToParagraphString());
        }

        [Fact]
        public void MissingResourceGivesMarker()
        {
            Assert.Equal("CIK:19", Utils.GetResourceString(19));
            Assert.Equal("CIK:Title", Utils.GetResourceString("Title"));
            // An enum description with no resource gives the same marker as the bare key lookup,
            // while Greenbook gives an empty string instead.
            Assert.Equal("CIK:19", Service.Redbook.Description());
            Assert.Equal("goldbook.png", Service.Goldbook.ImageName());
            Assert.Equal(string.Empty, Service.Greenbook.Description());
        }

        [Fact]
        public void RegionDescriptionAndCultureFollowLanguage()
        {
            Assert.Equal("en-US", CultureManagement.DefaultCultureInfo.Name);
            try
            {
                ResourceStrings.eLanguage = Language.English;
                Assert.Equal("en-US", ResourceStrings.CultureInfo.Name);
                Assert.Equal("Ontario Price Region", PriceRegion.Ont.Description());

                ResourceStrings.eLanguage = Language.French;
                Assert.Equal("fr-CA", ResourceStrings.CultureInfo.Name);
                Assert.Equal("Price Region Québec", PriceRegion.Fpq.Description());

                // With Language.Empty the culture stays fr-CA, yet the Atlantic description still
                // comes back in English.
                ResourceStrings.eLanguage = Language.Empty;
                Assert.Equal("fr-CA", ResourceStrings.CultureInfo.Name);
                Assert.Equal("Atlantic Price Region", PriceRegion.Atl.Description());
            }
            finally
            {
                // eLanguage is static, so it is reset here for the tests that follow.
                ResourceStrings.eLanguage = Language.English;
            }
        }

        [Fact]
        public void PageDatesParseInEnglishThenFrench()
        {
            // Expected values use ToString("d") in the current culture, so the test holds on any
            // machine. French months parse with or without the comma, and unreadable text or
            // Language.Empty gives an empty string.
            Assert.Equal(new DateTime(2011, 1, 19).ToString("d"), Helpers.RalbevikPageDateToShortDateString("Jan 19, 2011"));
            Assert.Equal(new DateTime(2011, 2, 19).ToString("d"), Helpers.RalbevikPageDateToShortDateString("19 févr, 2011"));
            Assert.Equal(new DateTime(2011, 1, 7).ToString("d"), Helpers.RalbevikPageDateToShortDateString("7 janv 2011"));
            Assert.Equal(string.Empty, Helpers.RalbevikPageDateToShortDateString("not a date"));
            Assert.Equal(string.Empty, Helpers.RalbevikPageDateToShortDateString("Jan 19, 2011", Language.Empty));
        }
    
        [Fact]
        public async Task ExCollectionRaisesChangesThroughTheContextThatMadeIt()
        {
            var context = new CountingContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            var items = new ExObservableCollection<int>();
            // The collection keeps the context that was current when it was made. The old context
            // is restored at once, so only the collection uses the counting one.
            SynchronizationContext.SetSynchronizationContext(previous);
            int changes = 0;
            items.CollectionChanged += (s, e) => changes++;

            await Task.Run(() => items.Add(1));
            Assert.Equal(1, changes);
            // One Add from a pool thread passes three events through Send, but only one of them is
            // a CollectionChanged. The other events the add raises therefore go through the
            // context too.
            Assert.Equal(3, context.Sends);
        }

        private class CountingContext : SynchronizationContext
        {
            public int Sends;

            /// <summary>
            /// Runs the callback inline on the calling thread, so every handler has finished before
            /// the awaited task completes.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state)
            {
                Sends++;
                d(state);
            }
        }
    }
}
