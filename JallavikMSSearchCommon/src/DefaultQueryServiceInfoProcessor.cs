/*
 * Builds a query context from the site's default search application and proxy. It ignores the
 * passed service info and never calls a successor, so it can end a chain of processors.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using PelvoZo;
using Microsoft.Office.Server.Search;

namespace Jallavik.MSSearch.Common
{
    class DefaultQueryServiceInfoProcessor : QueryServiceInfoProcessor
    {
        public DefaultQueryServiceInfoProcessor() : base()
        {            
        }

        public DefaultQueryServiceInfoProcessor(QueryServiceInfoProcessor successor)
            : base(successor)
        {            
        }

        public override QueryContext Process(SPSite site, QueryServiceInfo queryServiceInfo)
        {
            QueryContext queryContext = new QueryContext(site);
            // Both lookups throw when nothing resolves, so a returned context never has a null
            // application or proxy.
            queryContext.QueryServiceApplication = GetSearchApp(site);
            queryContext.QueryServiceApplicationProxy = GetSearchAppProxy(site);
            queryContext.ProviderType = GetSearchProvider(queryContext.QueryServiceApplication);
            return queryContext;
        }
    }
}
