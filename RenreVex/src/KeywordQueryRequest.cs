/*
 * Adds keyword-only options to the shared request: which properties to return, sort orders,
 * refiners and a custom ranking model.
 */
namespace RenreVex
{
    using System.Collections.Generic;
    using Faceted.Basic;


    /// <summary>
    /// Represents a subset of a KeywordQuery that is relevant to implementation in the web service extensibility model.
    /// </summary>
    public class KeywordQueryRequest : QueryRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeywordQueryRequest"/> class.
        /// </summary>
        public KeywordQueryRequest()
        {
            // Collections start empty, so QueryService can check Count and iterate them without
            // null checks; an empty ReturnProperties list keeps the engine's default columns.
            this.ReturnProperties = new List<string>();
            this.SortOrders = new List<SortOrder>();
            this.QueryRefiners = new List<EWQueryRefinement>();
        }

        public List<string> ReturnProperties { get; set; }
        public List<SortOrder> SortOrders { get; set; }
        public ICollection<EWQueryRefinement> QueryRefiners { get; set; }
        /// <summary>
        /// A null context, an empty ID or the ID "default" in any letter case leaves the engine's
        /// default ranking model in place.
        /// </summary>
        public RankContext CustomRankContext { get; set; }
    }
}
