/*
 * Stand-in for the search query classes (Microsoft.Office.Server.Search.Query), which no registry
 * serves: one small engine behind KeywordQuery, KeywordQueryInternal and FullTextSqlQueryInternal
 * that runs over the documents of the application's farm.xml element. It drops noise words, matches
 * the other words against the documents' values (whole words, or word starts with stemming), keeps
 * the documents that every refinement filter names, sorts, pages, and counts refinements.
 * Culture, SummaryLength, TotalRowsExactMinimum, EnableFQL, ResultsProvider, AuthenticationType,
 * RankingModelId, SimilarType and SimilarTo are kept and not applied: there are no ranking models,
 * no similarity, no summaries and no speller here.
 */
namespace Microsoft.Office.Server.Search.Query
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using Microsoft.Office.Server.Search.Administration;

    [Flags]
    public enum ResultType
    {
        RelevantResults = 1,
        RefinementResults = 2
    }

    public enum SearchProvider
    {
        Default,
        SharepointSearch,
        FASTSearch
    }

    public enum KeywordInclusion
    {
        AllKeywords,
        AnyKeyword
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }

    public enum SimilarType
    {
        None,
        Find,
        Refine,
        Exclude
    }

    public enum QueryAuthenticationType
    {
        NtAuthenticatedQuery
    }

    public class AllNoiseQueryException : Exception
    {
        public AllNoiseQueryException(string message) : base(message) { }
    }

    public class SearchServiceNotFoundException : Exception
    {
        public SearchServiceNotFoundException(string message) : base(message) { }
    }

    public class QueryMalformedException : Exception
    {
        public QueryMalformedException(string message) : base(message) { }
    }

    public class InvalidPropertyException : Exception
    {
        public InvalidPropertyException(string message) : base(message) { }
    }

    public class ScopeNotFoundException : Exception
    {
        public ScopeNotFoundException(string message) : base(message) { }
    }

    public class SortCollection : List<KeyValuePair<string, SortDirection>>
    {
        public void Add(string property, SortDirection direction)
        {
            this.Add(new KeyValuePair<string, SortDirection>(property, direction));
        }
    }

    public class ResultTable
    {
        public DataTable Table { get; internal set; }

        public int TotalRows { get; internal set; }
    }

    public class ResultTableCollection
    {
        internal readonly Dictionary<ResultType, ResultTable> Tables = new Dictionary<ResultType, ResultTable>();

        public ResultTable this[ResultType type]
        {
            get
            {
                ResultTable table;
                this.Tables.TryGetValue(type, out table);
                return table;
            }
        }

        public int ElapsedTime { get; internal set; }

        public string SpellingSuggestion { get; internal set; }

        public List<string> QueryTerms { get; internal set; }
    }

    /// <summary>
    /// A query's properties and the engine that runs it on one search application.
    /// </summary>
    public class Query
    {
        private static readonly HashSet<string> NoiseWords = new HashSet<string>(
            new[] { "a", "an", "and", "are", "as", "at", "be", "by", "for", "from", "in", "is", "it", "of", "on", "or", "the", "to", "with" },
            StringComparer.OrdinalIgnoreCase);

        private readonly SearchServiceApplication application;

        internal Query(SearchServiceApplication application)
        {
            this.application = application;
            this.SelectProperties = new StringCollection();
            this.SelectProperties.AddRange(application.PropertyTypes.Select(p => p.Key).ToArray());
            this.SortList = new SortCollection();
            this.RefinementFilters = new StringCollection();
        }

        public string QueryText { get; set; }
        public ResultType ResultTypes { get; set; }
        public int SummaryLength { get; set; }
        public SearchProvider ResultsProvider { get; set; }
        public bool EnableFQL { get; set; }
        public int StartRow { get; set; }
        public int RowsPerPage { get; set; }
        public int RowLimit { get; set; }
        public int TotalRowsExactMinimum { get; set; }
        public bool EnableStemming { get; set; }
        public KeywordInclusion KeywordInclusion { get; set; }
        public CultureInfo Culture { get; set; }
        public QueryAuthenticationType AuthenticationType { get; set; }
        public string RankingModelId { get; set; }
        public SimilarType SimilarType { get; set; }
        public string SimilarTo { get; set; }
        public StringCollection SelectProperties { get; private set; }
        public SortCollection SortList { get; private set; }

        /// <summary>
        /// Comma-separated names of the properties to count refinements for.
        /// </summary>
        public string Refiners { get; set; }

        /// <summary>
        /// Refinement tokens, as the RefinementToken column gives them: property=value.
        /// </summary>
        public StringCollection RefinementFilters { get; set; }

        public ResultTableCollection Execute()
        {
            return this.Run(this.QueryText, this.SelectProperties.Cast<string>().ToList());
        }

        internal ResultTableCollection Run(string text, IList<string> select)
        {
            Stopwatch watch = Stopwatch.StartNew();
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new QueryMalformedException("The query text is empty.");
            }

            List<string> keywords = Regex.Matches(text, @"\w+").Cast<Match>().Select(m => m.Value).Where(w => !NoiseWords.Contains(w)).ToList();
            if (keywords.Count == 0)
            {
                throw new AllNoiseQueryException("Your query included only common words and / or characters, which were removed. No results are available.");
            }

            Dictionary<string, Type> types = this.application.PropertyTypes.ToDictionary(p => p.Key, p => ClrType(p.Value), StringComparer.OrdinalIgnoreCase);
            string[] refiners = (this.Refiners ?? string.Empty).Split(',').Select(r => r.Trim()).Where(r => r.Length > 0).ToArray();
            foreach (string name in select.Concat(this.SortList.Select(s => s.Key)).Concat(refiners))
            {
                if (!types.ContainsKey(name ?? string.Empty))
                {
                    throw new InvalidPropertyException("Property doesn't exist or is used in a manner inconsistent with schema settings: " + name);
                }
            }

            // A token without a property part (no '=' after its first character) matches no document.
            var filters = this.RefinementFilters.Cast<string>().Select(f => new { Property = f.IndexOf('=') > 0 ? f.Substring(0, f.IndexOf('=')) : null, Value = f.Substring(f.IndexOf('=') + 1) }).ToList();
            var matches = this.application.Data.Elements("document")
                .Select(d => new { Document = d, Hits = keywords.Count(k => this.Holds(d, k)) })
                .Where(m => this.KeywordInclusion == KeywordInclusion.AllKeywords ? m.Hits == keywords.Count : m.Hits > 0)
                .Where(m => filters.All(f => f.Property != null && Value(m.Document, f.Property) == f.Value))
                .ToList();

            // With an empty sort list, documents are ordered by how many keywords they hold, the
            // only relevance this stub has. With a sort list, this first key is 0 for every
            // document and the listed sorts decide the order.
            var ordered = matches.OrderByDescending(m => this.SortList.Count == 0 ? m.Hits : 0);
            foreach (KeyValuePair<string, SortDirection> sort in this.SortList)
            {
                string name = sort.Key;
                ordered = sort.Value == SortDirection.Ascending
                    ? ordered.ThenBy(m => Typed(m.Document, name, types[name]), Comparer<object>.Default)
                    : ordered.ThenByDescending(m => Typed(m.Document, name, types[name]), Comparer<object>.Default);
            }

            DataTable relevant = new DataTable("RelevantResults");
            foreach (string name in select)
            {
                relevant.Columns.Add(name, types[name]);
            }

            foreach (var match in ordered.Skip(this.StartRow).Take(this.RowLimit))
            {
                relevant.Rows.Add(select.Select(n => Typed(match.Document, n, types[n]) ?? DBNull.Value).ToArray());
            }

            ResultTableCollection results = new ResultTableCollection { SpellingSuggestion = string.Empty, QueryTerms = keywords };
            results.Tables[ResultType.RelevantResults] = new ResultTable { Table = relevant, TotalRows = matches.Count };

            if ((this.ResultTypes & ResultType.RefinementResults) != 0 && refiners.Length > 0)
            {
                DataTable refinements = new DataTable("RefinementResults");
                refinements.Columns.Add("RefinerName");
                refinements.Columns.Add("RefinementName");
                refinements.Columns.Add("RefinementValue");
                refinements.Columns.Add("RefinementToken");
                refinements.Columns.Add("RefinementCount", typeof(int));
                foreach (string refiner in refiners)
                {
                    foreach (var group in matches.Select(m => Value(m.Document, refiner)).Where(v => v != null).GroupBy(v => v))
                    {
                        refinements.Rows.Add(refiner, group.Key, group.Key, refiner + "=" + group.Key, group.Count());
                    }
                }

                results.Tables[ResultType.RefinementResults] = new ResultTable { Table = refinements, TotalRows = refinements.Rows.Count };
            }

            results.ElapsedTime = (int)watch.ElapsedMilliseconds;
            return results;
        }

        private static Type ClrType(string managedType)
        {
            switch (managedType)
            {
                case "Integer": return typeof(long);
                case "Decimal":
                case "Float": return typeof(double);
                case "DateTime": return typeof(DateTime);
                case "YesNo":
                case "Boolean": return typeof(bool);
                default: return typeof(string);
            }
        }

        private static string Value(XElement document, string property)
        {
            XAttribute attribute = document.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, property, StringComparison.OrdinalIgnoreCase));
            return attribute == null ? null : attribute.Value;
        }

        private static object Typed(XElement document, string property, Type type)
        {
            string value = Value(document, property);
            return value == null ? null : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private bool Holds(XElement document, string keyword)
        {
            // Stemming is only a prefix test in this stub, unlike SharePoint's word-form stemmers:
            // with EnableStemming the keyword "fast" also matches "faster" and "fastidious".
            return document.Attributes().SelectMany(a => Regex.Matches(a.Value, @"\w+").Cast<Match>()).Any(w =>
                string.Equals(w.Value, keyword, StringComparison.OrdinalIgnoreCase)
                || (this.EnableStemming && w.Value.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class KeywordQuery : Query
    {
        public KeywordQuery(SearchServiceApplicationProxy proxy)
            : base(proxy.Application)
        {
        }
    }

    public class KeywordQueryInternal
    {
        public KeywordQueryInternal(SearchServiceApplication application)
        {
            this.KeywordQueryProperties = new Query(application);
        }

        public Query KeywordQueryProperties { get; private set; }

        public ResultTableCollection Execute()
        {
            return this.KeywordQueryProperties.Execute();
        }
    }

    /// <summary>
    /// Takes the plain form SELECT p1, p2 FROM SCOPE() WHERE CONTAINS('words') (or FREETEXT).
    /// </summary>
    public class FullTextSqlQueryInternal
    {
        private static readonly Regex PlainForm = new Regex(
            @"^\s*SELECT\s+(?<select>\w+(\s*,\s*\w+)*)\s+FROM\s+SCOPE\(\)\s+WHERE\s+(CONTAINS|FREETEXT)\s*\(\s*'(?<words>[^']*)'\s*\)\s*$",
            RegexOptions.IgnoreCase);

        public FullTextSqlQueryInternal(SearchServiceApplication application)
        {
            this.FullTextSqlQueryProperties = new Query(application);
        }

        public Query FullTextSqlQueryProperties { get; private set; }

        public ResultTableCollection Execute()
        {
            string text = this.FullTextSqlQueryProperties.QueryText;
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new QueryMalformedException("The query text is empty.");
            }

            Match sql = PlainForm.Match(text);
            if (!sql.Success)
            {
                throw new QueryMalformedException("The SQL query is not in the form SELECT <properties> FROM SCOPE() WHERE CONTAINS('<words>'): " + text);
            }

            List<string> select = sql.Groups["select"].Value.Split(',').Select(p => p.Trim()).ToList();
            return this.FullTextSqlQueryProperties.Run(sql.Groups["words"].Value, select);
        }
    }
}
