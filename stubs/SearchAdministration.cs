/*
 * Stand-in for the search service applications of SharePoint and FAST search
 * (Microsoft.Office.Server.Search and its Administration namespace, and the FAST schema), which no
 * registry serves. Each application is one <application> element of farm.xml: its managed
 * properties and documents. A FAST application carries a FAST admin proxy whose schema lists the
 * managed properties; a standard one lists them through its proxy's GetManagedProperties.
 */
namespace Microsoft.Office.Server.Search
{
    using System.Collections.Generic;
    using Microsoft.Office.Server.Search.Administration;
    using Microsoft.SharePoint.Administration;

    public class SearchService
    {
        internal SearchService(IEnumerable<SearchServiceApplication> applications)
        {
            this.SearchApplications = new SPPersistedObjectCollection<SearchServiceApplication>(applications, a => a.Name);
        }

        public static SearchService Service
        {
            get { return SPFarm.Local.Services.GetValue<SearchService>(); }
        }

        public SPPersistedObjectCollection<SearchServiceApplication> SearchApplications { get; private set; }
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Office.Server.Search.Query;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Search.Extended.Administration.Schema;

    public class SearchServiceApplication
    {
        internal SearchServiceApplication(XElement data)
        {
            this.Data = data;
            this.Name = (string)data.Attribute("name");
            this.IsDefault = (bool?)data.Attribute("default") == true;
            this.DefaultSearchProvider = SearchProvider.SharepointSearch;
            if ((bool?)data.Attribute("fast") == true)
            {
                this.FASTAdminProxy = new FASTAdminProxy(this);
                this.DefaultSearchProvider = SearchProvider.FASTSearch;
            }
        }

        public FASTAdminProxy FASTAdminProxy { get; private set; }

        public SearchProvider DefaultSearchProvider { get; private set; }

        internal string Name { get; private set; }

        internal bool IsDefault { get; private set; }

        /// <summary>
        /// The application's element of farm.xml: its property and document elements.
        /// </summary>
        internal XElement Data { get; private set; }

        internal IEnumerable<KeyValuePair<string, string>> PropertyTypes
        {
            get { return this.Data.Elements("property").Select(p => new KeyValuePair<string, string>((string)p.Attribute("name"), (string)p.Attribute("type"))); }
        }
    }

    public class SearchServiceApplicationProxy
    {
        internal SearchServiceApplicationProxy(SearchServiceApplication application)
        {
            this.Application = application;
        }

        public FASTAdminProxy FASTAdminProxy
        {
            get { return this.Application.FASTAdminProxy; }
        }

        internal SearchServiceApplication Application { get; private set; }

        public string GetSearchApplicationName()
        {
            return this.Application.Name;
        }

        public List<ManagedPropertyInfo> GetManagedProperties()
        {
            // SharePoint reads these from the application's schema; this stub parses each type
            // string of farm.xml with Enum.Parse, which is case-sensitive and throws
            // ArgumentException for any name outside ManagedDataType, so a FAST-only type such as
            // Float or Boolean makes this call fail.
            return this.Application.PropertyTypes.Select(p => new ManagedPropertyInfo { Name = p.Key, ManagedType = (ManagedDataType)Enum.Parse(typeof(ManagedDataType), p.Value) }).ToList();
        }
    }

    /// <summary>
    /// Holds one proxy, of the same name, for each search application of the farm.
    /// </summary>
    public class SearchQueryAndSiteSettingsServiceProxy
    {
        internal SearchQueryAndSiteSettingsServiceProxy(IEnumerable<SearchServiceApplication> applications)
        {
            this.ApplicationProxies = new SPPersistedObjectCollection<SearchServiceApplicationProxy>(
                applications.Select(a => new SearchServiceApplicationProxy(a)),
                p => p.GetSearchApplicationName());
        }

        public SPPersistedObjectCollection<SearchServiceApplicationProxy> ApplicationProxies { get; private set; }
    }

    public class ManagedPropertyInfo
    {
        public string Name { get; set; }

        public ManagedDataType ManagedType { get; set; }
    }

    public enum ManagedDataType
    {
        Text,
        Integer,
        Decimal,
        DateTime,
        YesNo
    }

    public class FASTAdminProxy
    {
        internal FASTAdminProxy(SearchServiceApplication application)
        {
            this.SchemaContext = new SchemaContext { Schema = new Schema(application) };
        }

        public SchemaContext SchemaContext { get; private set; }
    }

    public class SchemaContext
    {
        public Schema Schema { get; internal set; }
    }
}

namespace Microsoft.SharePoint.Search.Extended.Administration.Schema
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Office.Server.Search.Administration;

    public class Schema
    {
        private readonly SearchServiceApplication application;

        internal Schema(SearchServiceApplication application)
        {
            this.application = application;
        }

        public IEnumerable<ManagedProperty> AllManagedProperties
        {
            // The same parsing against ManagedType, so a property typed YesNo in farm.xml throws
            // here once the sequence is enumerated.
            get { return this.application.PropertyTypes.Select(p => new ManagedProperty { Name = p.Key, Type = (ManagedType)Enum.Parse(typeof(ManagedType), p.Value) }); }
        }
    }

    public class ManagedProperty
    {
        public string Name { get; set; }

        public ManagedType Type { get; set; }
    }

    public enum ManagedType
    {
        Text,
        Integer,
        Decimal,
        Float,
        DateTime,
        Boolean
    }
}
