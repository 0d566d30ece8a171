/*
 * Builds a query context for search by reading an admin address from the application settings and
 * opening a site on the local machine at that address's scheme and port. The site and the query
 * service information are then handed to a nested chain of processors. The context the chain
 * returns carries the search service application, its proxy and the provider type. The context
 * owns a site object and releases it through the standard dispose pattern, with a finalizer as
 * backup.
 */
namespace Jallavik.MSSearch.Common
{
    #region USING DIRECTIVES

    using System;
    using System.Configuration;
    using System.Net;
    using Microsoft.Office.Server.Search.Administration;
    using Microsoft.Office.Server.Search.Query;
    using Microsoft.SharePoint;

    #endregion

    /// <summary>
    /// QueryContext. 
    /// Determines all the 3 search query providers and the search output Result Provider.
    /// Saves the determined parameters required to create the CoreQueryProcessingComponent
    /// for respective query providers.
    /// </summary>
    internal class QueryContext : IDisposable
    {
        /// <summary>
        /// SPSite Object.
        /// </summary>
        private SPSite site;

        /// <summary>
        /// Set once the site has been released, so that later calls to Dispose and the finalizer do
        /// nothing.
        /// </summary>
        protected bool _isAlreadyDisposed = false;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="site">SPSite object.</param>
        public QueryContext(SPSite site)
        {
            // The context takes ownership of this site, and Dispose releases it.
            this.site = site;
        }

        /// <summary>
        /// Creates QueryContext from the configured Query Service Information.
        /// </summary>
        /// <returns>QueryContext Object.</returns>
        public static QueryContext Create()
        {
            // The configured value always has a URL set, so the overload below does not read the
            // settings a second time unless that value is empty.
            return Create(FetchQueryServiceInfo());
        }

        private static QueryServiceInfo FetchQueryServiceInfo()
        {
            string applicationAdminURL = String.Empty;
            QueryServiceInfo serviceInfo = null;
            try
            {
                AppSettingsReader reader = new AppSettingsReader();
                // AppSettingsReader throws when the ProviderAdmin key is absent, and the catch
                // below logs that case.
                applicationAdminURL = (string)reader.GetValue(ProviderAdmin, typeof(string));
            }
            catch
            {
                PelvoZo.LogMgr.Logger.WriteLine(PelvoZo.LogLevel.Info, "QueryContext.Create(): Creating QueryContext Failed. Invalid Configuration. Check config file for key:[ProviderAdmin] ");
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            serviceInfo = new QueryServiceInfo();
            serviceInfo.ApplicationURL = applicationAdminURL;
            return serviceInfo;
        }

        /// <summary>
        /// Create the QueryContext - Plumbing code to set the
        /// Query Service Application, Query Service Application Proxy and
        /// the Search Provider type.
        /// Start here to understand the Plumbing between the configuration and the Enterprise Search.
        /// 
        /// </summary>
        /// <param name="queryServiceInfo">Optional Query Service Information to be populated in QueryContext</param>
        /// <returns>QueryContext object with the necessary objects to initialize and create the Search Query Access Instance.</returns>
        public static QueryContext Create( QueryServiceInfo queryServiceInfo ) 
        {
            // When the caller passes null or a value with an empty URL, the information is read
            // from the application settings instead.
            if ( null == queryServiceInfo ||
                 String.IsNullOrEmpty( queryServiceInfo.ApplicationURL ) )
            {
                queryServiceInfo = FetchQueryServiceInfo();
            }
           
            // The Uri constructor throws on a malformed or relative address, and that exception is
            // not caught here.
            Uri uri = new Uri(queryServiceInfo.ApplicationURL);

            PelvoZo.LogMgr.Logger.WriteLine(PelvoZo.LogLevel.Info, "QueryContext.Create: Creating QueryContext {0}", uri.AbsolutePath);
            SPSite currentSPSite = null;
            try
            {
                currentSPSite = new SPSite(String.Format("{0}://{1}:{2}", uri.Scheme, Dns.GetHostName(), uri.Port));
            }
            catch (Exception e)
            {
                // The error is logged and rethrown, so no processor receives a null site.
                PelvoZo.LogMgr.Logger.WriteLine(PelvoZo.LogLevel.Error, "Invalid Sharepoint Site Information ");
                PelvoZo.LogMgr.Logger.WriteException(PelvoZo.LogLevel.Error, e);
                throw;
            }
            
            PelvoZo.LogMgr.Logger.WriteLine(PelvoZo.LogLevel.Info, "QueryContext.Create: Created QueryContext {0}", uri.AbsolutePath);
            QueryServiceInfoProcessor messageProcessor = null;
            try
            {
                // The chain is nested so that the outermost processor receives the call and each
                // inner processor is passed to the constructor of the one around it.
                messageProcessor =
                    new WebConfigQueryServiceInfoProcessor(
                        new MessageQueryServiceInfoProcessor(
                            new DefaultQueryServiceInfoProcessor())
                        );

                // The returned context comes from the processor chain, so this method never
                // constructs one directly.
                return messageProcessor.Process(currentSPSite, queryServiceInfo);
            }
            catch (Exception e)
            {
                PelvoZo.LogMgr.Logger.WriteLine(PelvoZo.LogLevel.Error, "Unable to create QueryContext. Invalid information for Search Service Application/Invalid Search Service Application ");
                PelvoZo.LogMgr.Logger.WriteException(PelvoZo.LogLevel.Error, e);
                // No context is handed back to own the site, so it is released here.
                currentSPSite.Dispose();
                throw (e);
            }
        }

        /// <summary>
        /// get or set Query Service Application.
        /// </summary>
        public SearchServiceApplication QueryServiceApplication
        {
            get;
            set;
        }

        /// <summary>
        /// set or get Query Service Application Proxy.
        /// </summary>
        public SearchServiceApplicationProxy QueryServiceApplicationProxy
        {
            get;
            set;
        }

        /// <summary>
        /// get or set the Search Provider.
        /// </summary>
        public SearchProvider ProviderType
        {
            get;
            set;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// If isDisposing is true, the call came from Dispose and finalization is then suppressed.
        /// If it is false, the call came from the finalizer, and the site is released on that path
        /// too.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (!_isAlreadyDisposed)
            {
                if (null != this.site)
                {
                    this.site.Dispose();
                }
                this.site = null;
                _isAlreadyDisposed = true;
                if (isDisposing)
                    System.GC.SuppressFinalize(this);
            }
        }
        ~QueryContext()
        {
            Dispose(false);
        }

        /// <summary>
        /// The appSettings key that holds the admin URL.
        /// </summary>
        static readonly string ProviderAdmin = "ProviderAdmin";
    }
}
