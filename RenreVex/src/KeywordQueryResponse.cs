/*
 * Keyword result that adds the facets extracted from refinement results to the shared response
 * fields.
 */
namespace RenreVex
{
    using System.Collections.Generic;
    using Faceted.Basic;


    public class KeywordQueryResponse : QueryResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeywordQueryResponse"/> class.
        /// </summary>
        public KeywordQueryResponse()
        {
            // The comparer passed here decides which facets the set treats as duplicates.
            this.FacetSet = new HashSet<EWFacet>(new EWFacetEqualityComparer());
        }

        /// <summary>
        /// Setting Facets merges the given facets into the existing set instead of replacing it;
        /// the getter returns the live set.
        /// </summary>
        public ICollection<EWFacet> Facets
        {
            get { return this.FacetSet; }
            set { this.FacetSet.UnionWith(value); }
        }

        internal HashSet<EWFacet> FacetSet { get; set; }
    }
}
