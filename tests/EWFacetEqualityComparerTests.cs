/*
 * When two facets count as the same one in a response's facet set.
 */
namespace RenreVex.Tests
{
    using RenreVex.Faceted.Basic;
    using Xunit;

    public class EWFacetEqualityComparerTests
    {
        [Fact]
        public void FacetsCompareByNameThenByIdAndNullEqualsNothing()
        {
            EWFacetEqualityComparer comparer = new EWFacetEqualityComparer();

            Assert.False(comparer.Equals(new EWFacet { Name = "Author" }, new EWFacet { Name = "Size" }));
            Assert.True(comparer.Equals(new EWFacet { Name = "Author" }, new EWFacet { Name = "AUTHOR" }));
            Assert.True(comparer.Equals(new EWFacet { ID = "a1" }, new EWFacet { ID = "A1" }));
            Assert.False(comparer.Equals(new EWFacet { ID = "a1" }, new EWFacet { ID = "a2" }));
            Assert.False(comparer.Equals(new EWFacet(), new EWFacet()));
            Assert.False(comparer.Equals(null, new EWFacet { Name = "Author" }));

            // A response's facet set holds facets that compare equal once, whatever their case or ID.
            KeywordQueryResponse response = new KeywordQueryResponse();
            response.Facets = new[] { new EWFacet { Name = "Author", ID = "a1" }, new EWFacet { Name = "AUTHOR", ID = "a2" } };
            Assert.Single(response.Facets);
        }
    }
}
