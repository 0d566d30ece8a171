/*
 * Resolves the search application and proxy by the name configured under QuerySSA in appSettings,
 * which takes precedence over any name in the service info. It forwards to the successor when no
 * override is set or no service info was passed.
 */
using System.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using PelvoZo;
using Microsoft.Office.Server.Search;

namespace Jallavik.MSSearch.Common
{
    class WebConfigQueryServiceInfoProcessor : QueryServiceInfoProcessor
    {
        public WebConfigQueryServiceInfoProcessor() : base()
        {            
        }

        public WebConfigQueryServiceInfoProcessor(QueryServiceInfoProcessor successor)
            : base(successor)
        {            
        }

        public override QueryContext Process(SPSite site, QueryServiceInfo queryServiceInfo)
        {
            // An absent QuerySSA key reads as null, so the request is forwarded as with an empty one.
            string overridenQSA = ConfigurationManager.AppSettings[Constants.QSAKey];
            QueryContext queryContext = null;
            // A null queryServiceInfo forwards even with an override configured, since the
            // override applies only to requests carrying service info.
            if (queryServiceInfo == null || string.IsNullOrEmpty(overridenQSA))
            {                
                queryContext = this.Successor.Process(site, queryServiceInfo);
            }
            else
            {                
                queryContext = new QueryContext(site);
                queryContext.QueryServiceApplication = GetSearchApp(site, overridenQSA);
                queryContext.QueryServiceApplicationProxy = GetSearchAppProxy(site, overridenQSA);
                queryContext.ProviderType = GetSearchProvider(queryContext.QueryServiceApplication);
            }

            return queryContext;
        }
    }
}
