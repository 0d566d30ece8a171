/*
 * Builds a query context for the search application named in the request's service info. When no
 * info or no name is given, it hands the request unchanged to the successor.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using PelvoZo;
using Microsoft.Office.Server.Search;

namespace Jallavik.MSSearch.Common
{
    class MessageQueryServiceInfoProcessor : QueryServiceInfoProcessor
    {
        public MessageQueryServiceInfoProcessor() : base()
        {            
        }

        public MessageQueryServiceInfoProcessor(QueryServiceInfoProcessor successor)
            : base(successor)
        {            
        }

        public override QueryContext Process(SPSite site, QueryServiceInfo queryServiceInfo)
        {
            QueryContext queryContext = null;
            if (queryServiceInfo == null || string.IsNullOrEmpty(queryServiceInfo.ApplicationName))
            {
                // This path needs a successor; a processor built without one throws
                // NullReferenceException here.
                queryContext = this.Successor.Process(site, queryServiceInfo);                
            }
            else
            {
                queryContext = new QueryContext(site);
                // An unknown name does not fail: the helpers fall back to the site's default
                // application and proxy.
                queryContext.QueryServiceApplication = GetSearchApp(site, queryServiceInfo.ApplicationName);
                queryContext.QueryServiceApplicationProxy = GetSearchAppProxy(site, queryServiceInfo.ApplicationName);
                queryContext.ProviderType = GetSearchProvider(queryContext.QueryServiceApplication);
            }

            return queryContext;
        }
    }
}
