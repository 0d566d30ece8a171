/*
 * Column names that ExtractFacets uses to index each refinement ResultTable row when it builds
 * facets, bucket IDs, names, values and counts.
 */
namespace RenreVex.QueryResults
{
    internal static class FacetColumns
    {
        internal static readonly string FacetName = "RefinerName";
        internal static readonly string FacetBucketName = "RefinementName";
        internal static readonly string FacetBucketValue = "RefinementValue";
        internal static readonly string RefinementID = "RefinementToken";
        internal static readonly string FacetBucketCount = "RefinementCount";
    }
}
