/*
 * KeywordQuery on the FAST application with refiners: facets, their buckets and value types, and
 * a bucket's ID sent back to narrow the results; then MSHelper's range buckets.
 */
namespace RenreVex.Tests
{
    using System.Linq;
    using Jallavik.MSSearch.Common;
    using RenreVex.Faceted.Basic;
    using RenreVex.QueryResults;
    using Xunit;

    /// <summary>
    /// xUnit gives each class in the "Service" collection the same ServiceFixture and runs those
    /// classes one at a time, so these tests share one fixture and its Client.
    /// </summary>
    [Collection("Service")]
    public class FacetTests
    {
        private readonly ServiceFixture service;

        public FacetTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Each request searches for "fast" on the application named "FAST Query SSA" with
        /// refinements turned on, and also sets a custom rank context and similarity options; the
        /// assertions must hold with those set.
        /// </summary>
        private KeywordQueryResponse Query(params EWQueryRefinement[] refiners)
        {
            return this.service.Client.KeywordQuery(new KeywordQueryRequest
            {
                QueryText = "fast",
                EnableQueryRefinements = true,
                QueryRefiners = refiners.ToList(),
                CustomRankContext = new RankContext { ID = "custom" },
                SimilarType = SimilarityType.Find,
                SimilarTo = "refiners",
                Service = new QueryServiceInfo { ApplicationName = "FAST Query SSA", ApplicationURL = "http://localhost:2013/" }
            });
        }

        [Fact]
        public void RefinersComeBackAsFacetsAndABucketIdNarrowsTheResults()
        {
            KeywordQueryResponse response = this.Query(new EWQueryRefinement { FacetName = "Author" }, new EWQueryRefinement { FacetName = "Size" });

            Assert.Equal(3, response.TotalRows);
            Assert.Equal(new[] { "fast" }, response.Terms);
            Assert.Equal(new[] { "Author", "Size" }, response.Facets.Select(f => f.Name).OrderBy(n => n));
            EWFacetBucket ann = response.Facets.Single(f => f.Name == "Author").BucketList.Single(b => b.Name == "Ann Lee");
            Assert.Equal(2, ann.ItemCount);
            Assert.Equal(EWValueType.StringLiteral, ann.ValType);
            EWFacet size = response.Facets.Single(f => f.Name == "Size");
            // Bucket names are sorted as strings, so "1500" comes before "700" and "900" by its
            // first character, even though every Size bucket is Numeral.
            Assert.Equal(new[] { "1500", "700", "900" }, size.BucketList.Select(b => b.Name).OrderBy(n => n));
            Assert.All(size.BucketList, b => Assert.Equal(EWValueType.Numeral, b.ValType));

            // The Ann Lee bucket's ID goes back as a refinement while only Author is asked for as
            // a facet. The narrowed response keeps 2 of the 3 rows, and its single facet has only
            // the Ann Lee bucket, because counts are taken over the narrowed rows.
            KeywordQueryResponse narrowed = this.Query(new EWQueryRefinement { FacetName = "Author" }, new EWQueryRefinement { RefinementID = ann.ID });

            Assert.Equal(2, narrowed.TotalRows);
            Assert.All(ServiceFixture.Column(narrowed.RelevantResults, "Author"), a => Assert.Equal("Ann Lee", a));
            Assert.Equal(new[] { "Ann Lee" }, narrowed.Facets.Single().BucketList.Select(b => b.Name));
        }

        [Fact]
        public void ATypeTagInThePropertyNameGivesTheBucketType()
        {
            EWFacet year = this.Query(new EWQueryRefinement { FacetName = "ektyear_di" }).Facets.Single();

            // Counts of 1 and 2 add up to the 3 rows that "fast" matches, and the name's "_di" tag
            // makes every bucket DateAsInteger.
            Assert.Equal(new[] { 1, 2 }, year.BucketList.Select(b => b.ItemCount).OrderBy(c => c));
            Assert.All(year.BucketList, b => Assert.Equal(EWValueType.DateAsInteger, b.ValType));
        }

        [Fact]
        public void ABracketedPairIsARangeAndAnyOtherValueIsNot()
        {
            EWFacetBucket range = new EWFacetBucket();
            // A bracketed pair split by a semicolon becomes a range: "[100;500]" gives a lower
            // bound of 100 and an upper bound of 500.
            MSHelper.PopulateFacetBucket(range, "[100;500]", "100 to 500", EWValueType.Numeral);
            Assert.True(range.IsRange);
            Assert.Equal("100", range.LowerInterval);
            Assert.Equal("500", range.UpperInterval);
            Assert.Equal(EWValueType.Numeral, range.ValType);

            EWFacetBucket single = new EWFacetBucket();
            // Any other value is a single point: the whole value becomes the lower bound and the
            // upper bound stays null.
            MSHelper.PopulateFacetBucket(single, "Ann Lee", "Ann Lee", EWValueType.StringLiteral);
            Assert.False(single.IsRange);
            Assert.Equal("Ann Lee", single.LowerInterval);
            Assert.Null(single.UpperInterval);
        }
    }
}
