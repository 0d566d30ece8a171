/*
 * Holds the query options shared by keyword and full-text requests. Its defaults are empty query
 * text, the first page of 10 rows, any-keyword matching and stemming on.
 */
namespace RenreVex
{
    using Jallavik.MSSearch.Common;


    /// <summary>
    /// Encapsulates properties that are common between the queries supported and available
    /// to customizations of the query web service.
    /// </summary>
    public class QueryRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryRequest"/> class.
        /// </summary>
        public QueryRequest()
        {
            this.QueryText = "";
            this.PagingInfo = new PagingInfo();
            this.ImplicitAnd = false;
            this.EnableStemming = true;
        }

        public string QueryText { get; set; }
        public PagingInfo PagingInfo { get; set; }
        public bool ImplicitAnd { get; set; }
        public bool EnableStemming { get; set; }
        public bool EnableQueryRefinements { get; set; }
        public string SimilarTo { get; set; }
        public SimilarityType SimilarType { get; set; }
        /// <summary>
        /// QueryService passes Service to QueryContext.Create to select the search service that
        /// runs the query.
        /// </summary>
        public QueryServiceInfo Service { get; set; }
        /// <summary>
        /// Locale is applied as a culture only when it is positive; the default of 0 keeps the
        /// engine's culture.
        /// </summary>
        public int Locale { get; set; }
    }
}
