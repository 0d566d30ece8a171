/*
 * Forms a chain of processors in which each subclass's Process either builds a QueryContext itself
 * or forwards to its Successor. The shared helpers resolve a search application and proxy by name.
 * They fall back to the site's default proxy and the application it names, and throw once nothing
 * resolves. The provider type is derived from the resolved application, so subclasses fetch the
 * application before computing it.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using PelvoZo;
using System.Net.NetworkInformation;
using Microsoft.Office.Server.Search;

namespace Jallavik.MSSearch.Common
{
    abstract class QueryServiceInfoProcessor   
    {
        public QueryServiceInfoProcessor() : this(null)
        {            
        }

        public QueryServiceInfoProcessor(QueryServiceInfoProcessor successor)
        {
            this.Successor = successor;
        }

        /// <summary>
        /// Set once through a constructor and null when the parameterless one is used, so only
        /// processors that never forward can be built that way.
        /// </summary>
        protected QueryServiceInfoProcessor Successor { get; private set; }

        public abstract QueryContext Process(SPSite site, QueryServiceInfo queryServiceInfo);

        protected SearchServiceApplicationProxy GetSearchAppProxy(SPSite site)
        {
            // The first central administration URL, or an empty string when there is none, becomes
            // querySsa; an empty string skips the named lookup, so the default proxy is returned.
            return GetSearchAppProxy(site, GetCentralAdminUrl());
        }

        protected SearchServiceApplication GetSearchApp(SPSite site)
        {
            // The URL is passed on as the application name; when no application has that name, the
            // overload falls back to the default proxy's application.
            return GetSearchApp(site, GetCentralAdminUrl());
        }

        private static string GetCentralAdminUrl()
        {
            // Collects the root web URL of every site collection in the administration service's
            // web applications whose root web title, lowercased, equals "central administration".
            var sites = SPWebService.AdministrationService.WebApplications.SelectMany(w => w.Sites, (w, s) => new { w = w, s = s }).ToList();
            var webApps = sites.Where(s => s.s.RootWeb.Title.ToLower() == "central administration")
                .Select(s => s.s.RootWeb.Url).ToList();
            // Each site collection is opened for this lookup alone; disposing it releases its root web.
            sites.ForEach(s => s.s.Dispose());
            return webApps.FirstOrDefault() ?? string.Empty;
        }

        protected SearchServiceApplication GetSearchApp(SPSite site, string querySsa)
        {
            SearchServiceApplication serviceApp = null;
            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryServiceInfoProcessor.GetSearchApp for QuerySSA:{0}", querySsa);
            SearchService searchService = site.WebApplication.Farm.Services.GetValue<SearchService>();
            // A null result is not yet an error; the default proxy's application is tried next.
            serviceApp = SearchService.Service.SearchApplications.GetValue<SearchServiceApplication>(querySsa);
            if (null == serviceApp)
            {
                // Null skips the named lookup, so this yields the site's default proxy, or throws
                // if there is none.
                SearchServiceApplicationProxy searchProxy = GetSearchAppProxy(site, null);

                serviceApp = SearchService.Service.SearchApplications.GetValue<SearchServiceApplication>(searchProxy.GetSearchApplicationName());
                if (serviceApp == null)
                {
                    LogMgr.Logger.WriteLine(LogLevel.Error, "QueryServiceInfoProcessor.GetSearchApp: Failed to retrieve default Search Application.", querySsa);
                    throw new Exception("QueryService.GetSearchAppProxy:No Search Service Application Configured");
                }
            }
            return serviceApp;
        }
        
        protected SearchServiceApplicationProxy GetSearchAppProxy(SPSite site, string querySsa)
        {
            SPFarm localFarm = site.WebApplication.Farm;

            LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryServiceInfoProcessor.GetSearchAppProxy for QuerySSA:{0}", querySsa);
            // Named proxies are searched among the application proxies of the farm's
            // SearchQueryAndSiteSettingsServiceProxy.
            SearchQueryAndSiteSettingsServiceProxy searchQueryProxy = localFarm.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
            SearchServiceApplicationProxy queryServiceAppProxy = null;

            //if a query ssa was passed in, try to retrieve it from the app proxies
            if(!string.IsNullOrEmpty(querySsa))
            {
                queryServiceAppProxy = searchQueryProxy.ApplicationProxies.GetValue<SearchServiceApplicationProxy>(querySsa);
            }

            if (null == queryServiceAppProxy)
            {
                LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryServiceInfoProcessor.GetSearchAppProxy: QuerySSA:{0} Empty/Does not exist! Attempting to retrieve default.", querySsa);
                SPServiceContext serviceContext = SPServiceContext.GetContext(site);
                
                // The fallback also covers a name that matched no proxy, so an unknown name
                // silently resolves to the site's default.
                queryServiceAppProxy = serviceContext.GetDefaultProxy(typeof(SearchServiceApplicationProxy)) as SearchServiceApplicationProxy;
                if (null == queryServiceAppProxy)
                {
                    LogMgr.Logger.WriteLine(LogLevel.Error, "QueryServiceInfoProcessor.GetSearchAppProxy: Failed to retrieve default Query SSA.", querySsa);
                    // Throwing here means every caller receives a non-null proxy.
                    throw new Exception("QueryService.GetSearchAppProxy:No Search Service Application Configured");
                }
                LogMgr.Logger.WriteLine(LogLevel.Debug, "QueryServiceInfoProcessor.GetSearchAppProxy: Default Search Proxy SSA:{0} ", queryServiceAppProxy.GetSearchApplicationName());
                
            }
            return queryServiceAppProxy;
        }
        
        protected SearchProvider GetSearchProvider(SearchServiceApplication ssa)
        {
            // A null application yields SearchProvider.Default. Otherwise a FAST admin proxy wins
            // over the application's DefaultSearchProvider; for example, an application with
            // FASTAdminProxy set reports FASTSearch whatever its default is.
            SearchProvider provider = SearchProvider.Default;
            if (null != ssa)
            {
                if (null != ssa.FASTAdminProxy)
                {
                    provider = SearchProvider.FASTSearch;
                }
                else
                {
                    provider = ssa.DefaultSearchProvider;
                }
                
            }
            return provider;
        }
    }
}
