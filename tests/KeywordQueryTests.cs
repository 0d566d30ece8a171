/*
 * KeywordQuery on the farm's default (standard) search application, over SOAP, and the log it
 * writes; then the rules it rests on: paging, all keywords against any, stemming, sort direction.
 */
namespace RenreVex.Tests
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Xunit;

    [Collection("Service")]
    public class KeywordQueryTests
    {
        private readonly ServiceFixture service;

        public KeywordQueryTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Builds and runs a keyword query and returns only the Title column of the requested page.
        /// It always sorts by Size, so the row order is fixed and pages from separate calls can be
        /// compared.
        /// </summary>
        private List<string> Titles(string text, bool implicitAnd, bool stemming, SortDirection direction, int startRow, int rows)
        {
            KeywordQueryRequest request = new KeywordQueryRequest { QueryText = text, ImplicitAnd = implicitAnd, EnableStemming = stemming };
            request.SortOrders.Add(new SortOrder { PropertyName = "Size", Direction = direction });
            request.PagingInfo = new PagingInfo { StartRow = startRow, RecordsPerPage = rows };
            return ServiceFixture.Column(this.service.Client.KeywordQuery(request).RelevantResults, "Title");
        }

        [Fact]
        public void KeywordQueryReturnsTheRequestedPageOfTheDefaultApplication()
        {
            KeywordQueryRequest request = new KeywordQueryRequest { QueryText = "search" };
            request.ReturnProperties.AddRange(new[] { "Title", "Size" });
            // With sorting by Size ascending, the three "search" matches come in the order
            // asserted in SortDirectionOrdersBySizeBothWays.
            request.SortOrders.Add(new SortOrder { PropertyName = "Size", Direction = SortDirection.Ascending });
            // StartRow 2 with one row per page picks the second-smallest match, "Search service
            // administration".
            request.PagingInfo = new PagingInfo { StartRow = 2, RecordsPerPage = 1 };

            KeywordQueryResponse response = this.service.Client.KeywordQuery(request);

            Assert.Equal(new[] { "Title", "Size" }, response.RelevantResults.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Search service administration" }, ServiceFixture.Column(response.RelevantResults, "Title"));
            // TotalRows is the size of the whole result (3), not the page size of 1.
            Assert.Equal(3, response.TotalRows);
            Assert.Equal(new[] { "search" }, response.Terms);
            Assert.True(response.ElapsedTime >= 0);
        }

        [Fact]
        public void QueryServiceAndQueryContextLinesReachTheLogFile()
        {
            this.service.Client.KeywordQuery(new KeywordQueryRequest { QueryText = "crawl" });

            // Single throws unless exactly one TextWriterTraceListener is registered. The casts
            // assume that listener writes through a StreamWriter over a FileStream, whose Name
            // gives the log path.
            TextWriterTraceListener listener = Trace.Listeners.OfType<TextWriterTraceListener>().Single();
            string path = ((FileStream)((StreamWriter)listener.Writer).BaseStream).Name;
            // FileShare.ReadWrite is needed because the listener still holds the file open for
            // writing; opening it with a read-only share would fail with a sharing violation.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string log = reader.ReadToEnd();
                Assert.Contains("QueryService.KeywordQuery: Initiating KeywordQueryRequest", log);
                Assert.Contains("QueryContext.Create: Creating QueryContext", log);
            }
        }

        [Fact]
        public void PagesFollowOneAnotherWithoutOverlap()
        {
            // Ten rows are enough to hold all four matches of either keyword, so this single page
            // is the full ordered list.
            List<string> all = this.Titles("search guide", false, true, SortDirection.Ascending, 1, 10);
            // Rows 1–2 and 3–4 joined must equal the full list, with no gap or repeated row at the
            // page boundary.
            List<string> pages = this.Titles("search guide", false, true, SortDirection.Ascending, 1, 2)
                .Concat(this.Titles("search guide", false, true, SortDirection.Ascending, 3, 2)).ToList();

            Assert.Equal(4, all.Count);
            Assert.Equal(all, pages);
        }

        [Fact]
        public void ImplicitAndNeedsEveryKeywordAndStemmingMatchesWordStarts()
        {
            // With ImplicitAnd, only the one title holding both keywords matches; without it, any
            // keyword is enough and all four match, ordered by Size.
            Assert.Equal(new[] { "SharePoint search guide" }, this.Titles("search guide", true, true, SortDirection.Ascending, 1, 10));
            Assert.Equal(
                new[] { "Crawl schedule guide", "Searching with keywords", "Search service administration", "SharePoint search guide" },
                this.Titles("search guide", false, true, SortDirection.Ascending, 1, 10));
            // Without stemming, "search" no longer matches "Searching", so that title drops out.
            Assert.DoesNotContain("Searching with keywords", this.Titles("search guide", false, false, SortDirection.Ascending, 1, 10));
        }

        [Fact]
        public void SortDirectionOrdersBySizeBothWays()
        {
            List<string> ascending = this.Titles("search", false, true, SortDirection.Ascending, 1, 10);
            List<string> descending = this.Titles("search", false, true, SortDirection.Descending, 1, 10);

            Assert.Equal(new[] { "Searching with keywords", "Search service administration", "SharePoint search guide" }, ascending);
            // The call is written as Enumerable.Reverse because ascending is a List<string>, and
            // ascending.Reverse() would bind to List's in-place void Reverse instead of returning
            // a reversed sequence.
            Assert.Equal(Enumerable.Reverse(ascending), descending);
        }
    }
}
