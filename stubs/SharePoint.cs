/*
 * Stand-in for the SharePoint farm (Microsoft.SharePoint and its Administration namespace), which no
 * registry serves. SPFarm.Local reads the farm from farm.xml beside the binaries: the central
 * administration site, the search service applications and their proxies. Only the members that
 * the project calls are here.
 */
namespace Microsoft.SharePoint
{
    using System;
    using Microsoft.Office.Server.Search.Administration;
    using Microsoft.SharePoint.Administration;

    public class SPSite : IDisposable
    {
        /// <summary>
        /// Unlike SharePoint, which throws FileNotFoundException when no site exists at the URL,
        /// this stub builds a site for any URL, with an empty title.
        /// </summary>
        public SPSite(string url)
            : this(url, string.Empty)
        {
        }

        internal SPSite(string url, string title)
        {
            this.RootWeb = new SPWeb { Url = url, Title = title };
        }

        /// <summary>
        /// The farm has one web application, and every site opens in it.
        /// </summary>
        public SPWebApplication WebApplication
        {
            get { return SPFarm.Local.AdministrationService.WebApplications.GetValue<SPWebApplication>(); }
        }

        public SPWeb RootWeb { get; private set; }

        /// <summary>
        /// Does nothing in this stub, whereas SharePoint's SPSite releases the site's resources
        /// here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb
    {
        public string Title { get; internal set; }

        public string Url { get; internal set; }
    }

    public class SPServiceContext
    {
        /// <summary>
        /// The site is ignored, so every context looks up the same farm-wide default, where
        /// SharePoint uses the site's own proxy group.
        /// </summary>
        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext();
        }

        /// <summary>
        /// The proxy of the farm's default search application, or null when none is marked default.
        /// </summary>
        public object GetDefaultProxy(Type type)
        {
            foreach (SearchServiceApplicationProxy proxy in SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>().ApplicationProxies)
            {
                if (type.IsInstanceOfType(proxy) && proxy.Application.IsDefault)
                {
                    return proxy;
                }
            }

            return null;
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Office.Server.Search;
    using Microsoft.Office.Server.Search.Administration;

    public class SPFarm
    {
        /// <summary>
        /// SharePoint gives null on a machine outside a farm. This stub throws when farm.xml is
        /// missing or unreadable, and Lazy keeps that exception for every later call.
        /// </summary>
        private static readonly Lazy<SPFarm> local = new Lazy<SPFarm>(() => new SPFarm(XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farm.xml")).Root));

        private SPFarm(XElement farm)
        {
            SPSite centralAdministration = new SPSite((string)farm.Attribute("centralAdministration"), "Central Administration");
            SPWebApplication webApplication = new SPWebApplication { Sites = new SPPersistedObjectCollection<SPSite>(new[] { centralAdministration }, null) };
            this.AdministrationService = new SPWebService { WebApplications = new SPPersistedObjectCollection<SPWebApplication>(new[] { webApplication }, null) };

            List<SearchServiceApplication> applications = farm.Elements("application").Select(a => new SearchServiceApplication(a)).ToList();
            this.Services = new SPPersistedObjectCollection<object>(new object[] { new SearchService(applications) }, null);
            this.ServiceProxies = new SPPersistedObjectCollection<object>(new object[] { new SearchQueryAndSiteSettingsServiceProxy(applications) }, null);
        }

        public static SPFarm Local
        {
            get { return local.Value; }
        }

        public SPPersistedObjectCollection<object> Services { get; private set; }

        public SPPersistedObjectCollection<object> ServiceProxies { get; private set; }

        internal SPWebService AdministrationService { get; private set; }
    }

    public class SPWebApplication
    {
        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        public SPPersistedObjectCollection<SPSite> Sites { get; internal set; }
    }

    public class SPWebService
    {
        public static SPWebService AdministrationService
        {
            get { return SPFarm.Local.AdministrationService; }
        }

        public SPPersistedObjectCollection<SPWebApplication> WebApplications { get; internal set; }
    }

    /// <summary>
    /// The farm's collections: enumerable, and searched by type, and by name where the items have one.
    /// </summary>
    public class SPPersistedObjectCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items;
        private readonly Func<T, string> nameOf;

        internal SPPersistedObjectCollection(IEnumerable<T> items, Func<T, string> nameOf)
        {
            this.items = items.ToList();
            this.nameOf = nameOf;
        }

        public TValue GetValue<TValue>() where TValue : class
        {
            return this.items.OfType<TValue>().FirstOrDefault();
        }

        public TValue GetValue<TValue>(string name) where TValue : class
        {
            return this.items.Where(i => this.nameOf != null && string.Equals(this.nameOf(i), name, StringComparison.OrdinalIgnoreCase)).OfType<TValue>().FirstOrDefault();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
