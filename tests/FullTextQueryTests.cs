/*
 * FullTextQuery over SOAP: a full-text SQL query's matches, with its selected properties as
 * columns, paged as on the keyword path.
 */
namespace RenreVex.Tests
{
    using System.Data;
    using System.Linq;
    using Xunit;

    [Collection("Service")]
    public class FullTextQueryTests
    {
        private readonly ServiceFixture service;

        public FullTextQueryTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void FullTextQueryReturnsTheSelectedPropertiesOfTheMatches()
        {
            // StartRow is 1-based (see the paging test in KeywordQueryTests), so rows 2..2 hold
            // the second of the two matches.
            FullTextQueryResponse response = this.service.Client.FullTextQuery(new FullTextQueryRequest
            {
                QueryText = "SELECT Title, Size FROM SCOPE() WHERE CONTAINS('guide')",
                PagingInfo = new PagingInfo { StartRow = 2, RecordsPerPage = 1 }
            });

            // The result columns follow the SELECT list in its order.
            Assert.Equal(new[] { "Title", "Size" }, response.RelevantResults.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Crawl schedule guide" }, ServiceFixture.Column(response.RelevantResults, "Title"));
            // TotalRows counts every match, not just the one row on the page.
            Assert.Equal(2, response.TotalRows);
            // Terms holds the word from inside CONTAINS, not the SQL keywords around it.
            Assert.Equal(new[] { "guide" }, response.Terms);
            Assert.True(response.ElapsedTime >= 0);
        }
    }
}
