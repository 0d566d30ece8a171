/*
 * Runs keyword and full-text searches against the search service selected by the request's
 * Service. It translates paging, sorting, property and refinement options into SharePoint query
 * objects, then copies the returned tables, timing, spelling suggestion and terms into a response.
 * KeywordQuery chooses a FAST or a standard execution path from the context's provider type, while
 * FullTextQuery always uses the standard SharePoint provider. Known search exceptions are tagged
 * with an ErrorCode entry in their Data and rethrown, so ServiceErrorHandler can turn them into
 * faults carrying that code.
 */
namespace RenreVex
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Channels;
    using System.Text;
    using Jallavik.MSSearch.Common;
    using PelvoZo;
    using RenreVex.QueryResults;
    using Microsoft.Office.Server.Search.Query;
    using Faceted.Basic;

    /// <summary>
    /// Provides access to query functionality in the Windows SharePoint Services 3.0 search
    /// engine.
    /// </summary>
    [ErrorHandlerBehavior]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class QueryService : IQueryService
    {
        #region IQueryService Members
        /// <summary>
        /// Provides access to keyword querying functionality in the Windows SharePoint Services 3.0 search engine.
        /// </summary>
        /// <param name="request">A <see cref="KeywordQueryRequest"/> object.</param>
        /// <returns>
        /// A <see cref="KeywordQueryResponse"/> that contains information relevant to the query
        /// as a whole.
        /// </returns>
        public KeywordQueryResponse KeywordQuery(KeywordQueryRequest request)
        {
            // Builds the response by running one of two execution paths, then copying the
            // relevant-results table, the facets when refinements are enabled, and the query
            // statistics.
            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.KeywordQuery: Initiating KeywordQueryRequest");

            KeywordQueryResponse kqResponse = new KeywordQueryResponse();

            // The using block disposes the context even when a tagged exception is rethrown.
            using (QueryContext queryContext = QueryContext.Create(request.Service))
            {
                ResultTableCollection resultTables;

                try
                {
                    // Only the FAST path applies refiners, a ranking model and similarity options;
                    // the standard path ignores QueryRefiners, CustomRankContext, SimilarTo and
                    // SimilarType.
                    if (queryContext.ProviderType == SearchProvider.FASTSearch)
                    {
                        resultTables = this.ExecuteFastSearchQuery(request, queryContext);
                    }
                    else
                    {
                        resultTables = this.ExecuteSearchServerQuery(request, queryContext);
                    }
                }
                catch (AllNoiseQueryException anex)
                {
                    // ServiceErrorHandler.ProvideFault turns the ErrorCode entry into the fault
                    // code. Each catch maps one search exception type to one code, and exceptions
                    // of any other type pass through untagged.
                    anex.Data.Add("ErrorCode", "ERROR_ALL_NOISE");
                    throw anex;
                }
                catch (SearchServiceNotFoundException snfex)
                {
                    snfex.Data.Add("ErrorCode", "ERROR_NO_RESPONSE");
                    throw snfex;
                }
                catch (Microsoft.Office.Server.Search.Query.QueryMalformedException qmex)
                {
                    qmex.Data.Add("ErrorCode", "ERROR_BAD_QUERY");
                    throw qmex;
                }
                catch (InvalidPropertyException ipex)
                {
                    ipex.Data.Add("ErrorCode", "ERROR_BAD_PROPERTY");
                    throw ipex;
                }
                catch (ScopeNotFoundException scnfex)
                {
                    scnfex.Data.Add("ErrorCode", "ERROR_BAD_SCOPE");
                    throw scnfex;
                }
                catch (UnauthorizedAccessException uaex)
                {
                    uaex.Data.Add("ErrorCode", "ERROR_NO_AUTHORIZATION");
                    throw uaex;
                }

                LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.KeywordQuery: Query Executed ");

                // The relevant-results table is kept for its TotalRows below; its Table is copied
                // only when the table exists.
                ResultTable persistedResultTable = resultTables[ResultType.RelevantResults];
                if (resultTables[ResultType.RelevantResults] != null)
                {
                    kqResponse.RelevantResults = resultTables[ResultType.RelevantResults].Table;
                }

                // Facets are written straight into the response's own HashSet, so they go through
                // EWFacetEqualityComparer. Only the FAST path adds RefinementResults to the
                // requested result types.
                if (request.EnableQueryRefinements)
                {
                    ResultTable refinements = resultTables[ResultType.RefinementResults];
                    MSHelper.ExtractFacets(refinements, kqResponse.FacetSet);
                }

                // Replaces the -1 and empty defaults from QueryResponse with the engine's timing,
                // spelling suggestion, total row count and a copy of the query terms.
                kqResponse.ElapsedTime = resultTables.ElapsedTime;
                kqResponse.SpellingSuggestion = resultTables.SpellingSuggestion;
                kqResponse.TotalRows = persistedResultTable.TotalRows;
                kqResponse.Terms = new List<string>(resultTables.QueryTerms);

                LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.KeywordQuery: Result Summary: Timing:{0}, Spell-Suggestion:{1}, ResultCount:{2} ",
                    kqResponse.ElapsedTime,
                    kqResponse.SpellingSuggestion,
                    kqResponse.TotalRows);
            }

            return kqResponse;
        }

        /// <summary>
        /// Query the SearchServer for results
        /// </summary>
        /// <param name="request">Input parameter corresponding to Query Input.</param>
        /// <param name="queryContext">Context for the Query.</param>
        /// <returns>A collection of result tables.</returns>
        private ResultTableCollection ExecuteSearchServerQuery(KeywordQueryRequest request, QueryContext queryContext)
        {
            // Builds a KeywordQueryInternal against the service application itself rather than its
            // proxy, with FQL disabled and only relevant results requested.
            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteSearchServerQuery");

            int startRow = request.PagingInfo.StartRow;
            int rowsPerPage = request.PagingInfo.RecordsPerPage;

            KeywordQueryInternal query = new KeywordQueryInternal(queryContext.QueryServiceApplication);
            query.KeywordQueryProperties.QueryText = request.QueryText;
            query.KeywordQueryProperties.ResultTypes = ResultType.RelevantResults;
            query.KeywordQueryProperties.SummaryLength = 400;
            query.KeywordQueryProperties.ResultsProvider = queryContext.ProviderType;
            query.KeywordQueryProperties.EnableFQL = false;
            // Converts the 1-based StartRow to the engine's 0-based index and clamps 0 or negative
            // input to 0. For example, StartRow 11 becomes index 10, the first row of page two at
            // 10 rows per page.
            query.KeywordQueryProperties.StartRow = Math.Max(startRow - 1, 0);
            query.KeywordQueryProperties.RowsPerPage = rowsPerPage;
            // RowsPerPage and RowLimit both take the page size, so one call returns at most one
            // page.
            query.KeywordQueryProperties.RowLimit = rowsPerPage;
            // Requests an exact total count covering at least 200 rows, or four pages past the
            // start index if that is larger. With start index 20 and 10 rows per page this gives
            // max(200, 60) = 200; with index 1000 and 50 rows per page it gives max(200, 1200) =
            // 1200.
            query.KeywordQueryProperties.TotalRowsExactMinimum = Math.Max(200, (query.KeywordQueryProperties.StartRow + (4 * rowsPerPage)));
            query.KeywordQueryProperties.EnableStemming = request.EnableStemming;
            // ImplicitAnd true requires all keywords to match; false, the default, matches any
            // keyword.
            query.KeywordQueryProperties.KeywordInclusion = (request.ImplicitAnd ? KeywordInclusion.AllKeywords : KeywordInclusion.AnyKeyword);

            // A positive Locale is used as a culture identifier, and GetCultureInfo throws for an
            // unknown one; such an exception is not among those tagged with an ErrorCode.
            if (request.Locale > 0)
            {
                query.KeywordQueryProperties.Culture = System.Globalization.CultureInfo.GetCultureInfo(request.Locale);
            }

            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteSearchServerQuery: Query Info : [{0}], Start:{1}, PageSize:{2}, Provider:{3} ",
                request.QueryText,
                query.KeywordQueryProperties.StartRow,
                rowsPerPage,
                query.KeywordQueryProperties.ResultsProvider);

            // An empty ReturnProperties list keeps the engine's default select properties.
            // Otherwise the defaults are cleared and replaced by exactly the requested names, in
            // order.
            if (request.ReturnProperties.Count > 0)
            {
                query.KeywordQueryProperties.SelectProperties.Clear();
                request.ReturnProperties.ForEach(delegate(string p) { query.KeywordQueryProperties.SelectProperties.Add(p); });
                LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteSearchServerQuery: Selected Properties List: {0} ", string.Join(",", request.ReturnProperties.ToArray()));
            }

            StringBuilder logBuilder = new StringBuilder();
            // Sort orders are added in list order; Ascending maps to ascending and every other
            // direction maps to descending.
            request.SortOrders.ForEach(delegate(SortOrder s)
            {
                query.KeywordQueryProperties.SortList.Add(s.PropertyName, (s.Direction == SortDirection.Ascending ? Microsoft.Office.Server.Search.Query.SortDirection.Ascending : Microsoft.Office.Server.Search.Query.SortDirection.Descending));
                logBuilder.AppendFormat(" {0}:{1} ", s.PropertyName, s.Direction);
            });
            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteSearchServerQuery: Sort List: {0} ", logBuilder.ToString());

            return query.Execute();
        }

        /// <summary>
        /// Query the FAST server for results
        /// </summary>
        /// <param name="request">The query properties to use for the search</param>
        /// <param name="queryContext">The query context</param>
        /// <returns>A collection of result tables.</returns>
        private ResultTableCollection ExecuteFastSearchQuery(KeywordQueryRequest request, QueryContext queryContext)
        {
            // Uses the public KeywordQuery over the service application proxy with the FAST Query
            // Language enabled. Unlike the standard path, it adds refiners, a ranking model and
            // similarity options, but it never sets Culture from Locale.
            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteFastSearchQuery");

            KeywordQuery query = new KeywordQuery(queryContext.QueryServiceApplicationProxy);
            int startRow = request.PagingInfo.StartRow;
            int rowsPerPage = request.PagingInfo.RecordsPerPage;

            query.QueryText = request.QueryText;
            query.ResultTypes = ResultType.RelevantResults;
            query.SummaryLength = 400;
            query.ResultsProvider = queryContext.ProviderType;
            query.EnableFQL = true;

            // If you don't convert the starting row to 0-based indexing, the last
            // result of each page (after the first page) will be duplicated on the
            // next page.
            query.StartRow = Math.Max(startRow - 1, 0);
            query.RowsPerPage = rowsPerPage;
            query.RowLimit = rowsPerPage;
            // Uses the same exact-count floor as the standard path: at least 200, or the start
            // index plus four pages.
            query.TotalRowsExactMinimum = Math.Max(200, (query.StartRow + (4 * rowsPerPage)));
            query.EnableStemming = request.EnableStemming;
            query.KeywordInclusion = (request.ImplicitAnd ? KeywordInclusion.AllKeywords : KeywordInclusion.AnyKeyword);

            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteFastSearchQuery: Query Info : [{0}], Start:{1}, PageSize:{2}, Provider:{3} ",
                request.QueryText,
                query.StartRow,
                rowsPerPage,
                query.ResultsProvider);

            if (request.EnableQueryRefinements)
            {
                // This bit is extremely important.  If you don't request a new result type, SharePoint
                // server does not return any information at all for this type, even if you use the
                // proper interpretation of that result type internally.
                query.ResultTypes |= ResultType.RefinementResults;
                // MSHelper returns the refiner definition string in First and the refinement
                // filters in Second; each is applied only when it is non-empty.
                Pair<string, StringCollection> refinementInfo = MSHelper.GetRefinerStringAndFilter(request.QueryRefiners);

                if (!string.IsNullOrEmpty(refinementInfo.First))
                {
                    // If you don't set this, you don't get any refinement results even if you've requested
                    // the appropriate result type.
                    query.Refiners = refinementInfo.First;
                }

                if (refinementInfo.Second.Count > 0)
                {
                    query.RefinementFilters = refinementInfo.Second;
                }

                LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteFastSearchQuery: Refinement Enabled with {0}:{1} ",
                    refinementInfo.First,
                    refinementInfo.Second.ToString());
            }

            // Sets RankingModelId only for a non-empty rank ID other than "default"; otherwise the
            // query keeps its default model.
            this.ApplyRankingContext(request, query);

            if (request.ReturnProperties.Count > 0)
            {
                query.SelectProperties.Clear();
                request.ReturnProperties.ForEach(delegate(string p) { query.SelectProperties.Add(p); });
                LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteFastSearchQuery: Selected Properties List: {0} ", string.Join(",", request.ReturnProperties.ToArray()));
            }

            StringBuilder logBuilder = new StringBuilder();
            request.SortOrders.ForEach(delegate(SortOrder s)
            {
                query.SortList.Add(s.PropertyName, (s.Direction == SortDirection.Ascending ? Microsoft.Office.Server.Search.Query.SortDirection.Ascending : Microsoft.Office.Server.Search.Query.SortDirection.Descending));
                logBuilder.AppendFormat(" {0}:{1} ", s.PropertyName, s.Direction);
            });
            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ExecuteFastSearchQuery: Sort List: {0} ", logBuilder.ToString());


            // Find, Refine and Exclude copy SimilarTo along with the mapped type. None, or any
            // other value, sets the type to None and leaves SimilarTo unset.
            switch (request.SimilarType)
            {
                case SimilarityType.Find:
                    query.SimilarType = Microsoft.Office.Server.Search.Query.SimilarType.Find;
                    query.SimilarTo = request.SimilarTo;
                    break;
                case SimilarityType.Refine:
                    query.SimilarType = Microsoft.Office.Server.Search.Query.SimilarType.Refine;
                    query.SimilarTo = request.SimilarTo;
                    break;
                case SimilarityType.Exclude:
                    query.SimilarType = Microsoft.Office.Server.Search.Query.SimilarType.Exclude;
                    query.SimilarTo = request.SimilarTo;
                    break;
                case SimilarityType.None:
                default:
                    query.SimilarType = Microsoft.Office.Server.Search.Query.SimilarType.None;
                    break;
            }

            return query.Execute();
        }

        private void ApplyRankingContext(KeywordQueryRequest request, KeywordQuery query)
        {
            // Every condition must hold before RankingModelId is set: request, query and rank
            // context are non-null, and the ID is non-empty and not "default" in any letter case.
            // For example, the ID "Default" is ignored, while any other non-empty ID is passed
            // through unchanged.
            if (request != null
                && request.CustomRankContext != null
                && query != null
                && (!string.IsNullOrEmpty(request.CustomRankContext.ID)
                    && string.Compare(request.CustomRankContext.ID, "default", true) != 0))
            {
                LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryService.ApplyRankingContext: RankID:{0} ", request.CustomRankContext.ID);
                query.RankingModelId = request.CustomRankContext.ID;
            }
        }

        public FullTextQueryResponse FullTextQuery(FullTextQueryRequest request)
        {
            // Returns null when there is no current WCF operation context, so a response is
            // produced only when the method runs inside a service operation.
            OperationContext currentContext = OperationContext.Current;
            FullTextQueryResponse response = null;

            if (currentContext != null)
            {
                response = new FullTextQueryResponse();

                string queryText = request.QueryText;
                int startRow = request.PagingInfo.StartRow;
                int rowsPerPage = request.PagingInfo.RecordsPerPage;

                // SSO requires the following bit of magic. The entire Search Service
                // Web Service API appears to live in a parallel universe where the concept
                // of anonymous authentication could have theoretically been. Passing this value
                // along will force the Query synchronous Query call to use local windows authentication
                // instead of attempting to use SSO.
                using (QueryContext queryContext = QueryContext.Create(request.Service))
                {
                    // Always uses the standard SharePoint provider with NT-authenticated queries,
                    // whatever the context's provider type; the request's SimilarTo and
                    // SimilarType are not applied.
                    FullTextSqlQueryInternal internalQuery = new FullTextSqlQueryInternal(queryContext.QueryServiceApplication);
                    internalQuery.FullTextSqlQueryProperties.AuthenticationType = Microsoft.Office.Server.Search.Query.QueryAuthenticationType.NtAuthenticatedQuery;
                    internalQuery.FullTextSqlQueryProperties.QueryText = queryText;
                    internalQuery.FullTextSqlQueryProperties.ResultTypes = ResultType.RelevantResults;
                    internalQuery.FullTextSqlQueryProperties.SummaryLength = 400;
                    internalQuery.FullTextSqlQueryProperties.ResultsProvider = SearchProvider.SharepointSearch;
                    // Applies the same paging rules as the keyword paths: the 1-based start
                    // becomes a 0-based index, and one page is returned per call.
                    internalQuery.FullTextSqlQueryProperties.StartRow = Math.Max(startRow - 1, 0);
                    internalQuery.FullTextSqlQueryProperties.RowsPerPage = rowsPerPage;
                    internalQuery.FullTextSqlQueryProperties.RowLimit = rowsPerPage;

                    if (request.Locale > 0)
                    {
                        internalQuery.FullTextSqlQueryProperties.Culture = System.Globalization.CultureInfo.GetCultureInfo(request.Locale);
                    }

                    // Uses the same exact-count floor as the keyword paths.
                    internalQuery.FullTextSqlQueryProperties.TotalRowsExactMinimum = Math.Max(200, (internalQuery.FullTextSqlQueryProperties.StartRow + (4 * rowsPerPage)));
                    internalQuery.FullTextSqlQueryProperties.EnableStemming = request.EnableStemming;
                    internalQuery.FullTextSqlQueryProperties.KeywordInclusion = (request.ImplicitAnd ? KeywordInclusion.AllKeywords : KeywordInclusion.AnyKeyword);

                    ResultTableCollection resultTables;

                    try
                    {
                        // Exceptions from Execute are tagged with the same ErrorCode values as in
                        // KeywordQuery before being rethrown.
                        resultTables = internalQuery.Execute();
                    }
                    catch (AllNoiseQueryException anex)
                    {
                        anex.Data.Add("ErrorCode", "ERROR_ALL_NOISE");
                        throw anex;
                    }
                    catch (SearchServiceNotFoundException snfex)
                    {
                        snfex.Data.Add("ErrorCode", "ERROR_NO_RESPONSE");
                        throw snfex;
                    }
                    catch (Microsoft.Office.Server.Search.Query.QueryMalformedException qmex)
                    {
                        qmex.Data.Add("ErrorCode", "ERROR_BAD_QUERY");
                        throw qmex;
                    }
                    catch (InvalidPropertyException ipex)
                    {
                        ipex.Data.Add("ErrorCode", "ERROR_BAD_PROPERTY");
                        throw ipex;
                    }
                    catch (ScopeNotFoundException scnfex)
                    {
                        scnfex.Data.Add("ErrorCode", "ERROR_BAD_SCOPE");
                        throw scnfex;
                    }
                    catch (UnauthorizedAccessException uaex)
                    {
                        uaex.Data.Add("ErrorCode", "ERROR_NO_AUTHORIZATION");
                        throw uaex;
                    }

                    ResultTable persistedResultTable = resultTables[ResultType.RelevantResults];
                    if (resultTables[ResultType.RelevantResults] != null)
                    {
                        response.RelevantResults = resultTables[ResultType.RelevantResults].Table;
                    }

                    response.ElapsedTime = resultTables.ElapsedTime;
                    response.SpellingSuggestion = resultTables.SpellingSuggestion;
                    // TotalRows is read from the relevant-results table kept above.
                    response.TotalRows = persistedResultTable.TotalRows;
                    response.Terms = new List<string>(resultTables.QueryTerms);
                }
            }

            return response;
        }
        #endregion
    }
}
