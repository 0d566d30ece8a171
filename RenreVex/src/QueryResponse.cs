/*
 * Carries query results back to the caller. The counters start at -1, the text at empty and the
 * tables at null, and they keep those values unless a query fills them.
 */
namespace RenreVex
{
    using System.Collections.Generic;
    using System.Data;


    /// <summary>
    /// The results of a query to the search extensibility web service.
    /// </summary>
    public class QueryResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryResponse"/> class.
        /// </summary>
        public QueryResponse()
        {
            // RelevantResults stays null when the engine returns no relevant-results table.
            this.RelevantResults = null;
            this.SuggestedResults = null;
            this.ElapsedTime = -1;
            this.TotalRows = -1;
            this.SpellingSuggestion = string.Empty;
            // Terms starts empty and is replaced by a new list copied from the engine's query
            // terms.
            this.Terms = new List<string>();
        }

        public DataTable RelevantResults { get; set; }
        public DataTable SuggestedResults { get; set; }
        public int ElapsedTime { get; set; }
        public int TotalRows { get; set; }
        public string SpellingSuggestion { get; set; }
        public List<string> Terms { get; set; }
    }
}
