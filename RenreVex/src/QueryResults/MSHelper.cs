/*
 * Turns refinement rows from a SharePoint search service application into EWFacet objects and
 * decides the EWValueType of each facet. The static constructor reads app settings, resolves the
 * search service application proxy, and fills a case-insensitive map from managed property name to
 * type. That map comes from the FASTAdminProxy schema when one is exposed and from the proxy's
 * SharePoint managed properties otherwise. ExtractFacets groups rows into facets, asks
 * DetermineFacetValueType for each row's type, and hands the value string to PopulateFacetBucket
 * for range bounds. DetermineFacetValueType tries a type code matched inside the name first, then
 * the shared map, adding missing properties on demand under a ReaderWriterLockSlim that guards
 * every access to that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Threading;
using System.Configuration;
using System.Data;

using PelvoZo;

using RenreVex.Faceted.Basic;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Search.Extended.Administration.Schema;
using Microsoft.Office.Server.Search.Query;
using RenreVex.QueryResults;
using Microsoft.SharePoint.Administration;

namespace RenreVex.QueryResults
{
    static class MSHelper
    {
        #region Data Section
        /// <summary>
        /// Guards mgdPropertyToTypeMap. With NoRecursion a thread holding a mode cannot enter that
        /// same mode again, but it may upgrade from upgradeable read to write or take read while
        /// holding upgradeable, which is exactly what DetermineFacetValueType and
        /// AddToManagedPropertyMap rely on.
        /// </summary>
        static ReaderWriterLockSlim mgdPropertyMapUpdatelock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Type code found inside a property name, mapped to its value type; built once in the
        /// static constructor and afterwards only read, so it is used without the lock.
        /// </summary>
        static Dictionary<string, EWValueType> ektMgdTypeMap = null;
        static AppSettingsReader reader;
        /// <summary>
        /// Built from the ManagedPropRegexPatKey setting; DetermineFacetValueType reads the type
        /// code from its Config.FacetRegexTypeGp group.
        /// </summary>
        static Regex FacetTypeRegex = null;
        /// <summary>
        /// Case-insensitive property name to type map, replaced whole by PopulateManagedPropertyMap
        /// and extended by AddToManagedPropertyMap, always under mgdPropertyMapUpdatelock.
        /// </summary>
        static Dictionary<string, EWValueType> mgdPropertyToTypeMap;
        /// <summary>
        /// Resolved once in the static constructor and reused for every schema and managed-property
        /// lookup.
        /// </summary>
        static SearchServiceApplicationProxy querySSAProxy;

        /// <summary>
        /// Set from the QSAKey app setting, or to Constants.QDefaultSSA when that setting is
        /// missing or empty.
        /// </summary>
        public static string QuerySSA { get; set; }

        #endregion Data Section

        #region Constructor

        /// <summary>
        /// Runs once before first use, and the order matters: GetSearchAppProxy needs QuerySSA, and
        /// PopulateManagedPropertyMap needs querySSAProxy. AppSettingsReader.GetValue throws when a
        /// key is absent, and any exception here surfaces as a TypeInitializationException on every
        /// later use of the class.
        /// </summary>
        static MSHelper()
        {
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "static:MSHelper: Initialization of the MSHelper");

            mgdPropertyToTypeMap = new Dictionary<string, EWValueType>(StringComparer.InvariantCultureIgnoreCase);
            reader = new AppSettingsReader();

            // Names allowed on the right side of each TypeIdentifierMap pair; any other name makes
            // the dictionary lookup below throw KeyNotFoundException.
            Dictionary<string, EWValueType> typeToValueTypeMap = new Dictionary<string,EWValueType>()
                {
                    {"StringLiteral", EWValueType.StringLiteral},
                    {"Numeral", EWValueType.Numeral},
                    {"DateAndTime",EWValueType.DateAndTime},
                    {"DateAsInteger",EWValueType.DateAsInteger},
                    {"Precision",EWValueType.PrecisionNumeral},
                    {"Boolean",EWValueType.Boolean}
                };
            // Keeps the field non-null until the parsed map replaces it.
            ektMgdTypeMap = new Dictionary<string, EWValueType>();

            string MTRegex = (string)(reader.GetValue(Config.ManagedPropRegexPatKey, typeof(string)));
            FacetTypeRegex = new Regex(MTRegex, RegexOptions.Singleline);

            string mgdMapStr = (string)(reader.GetValue(Config.TypeIdentifierMapKey, typeof(string)));

            QuerySSA = ConfigurationManager.AppSettings[Constants.QSAKey];
            if (string.IsNullOrEmpty(QuerySSA))
            {
                QuerySSA = Constants.QDefaultSSA;
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "static:MSHelper: Initialization of the QuerySSA to the default:{0}", QuerySSA);
            }

            querySSAProxy = GetSearchAppProxy(QuerySSA);
            PopulateManagedPropertyMap();
            // This check comes after the proxy and property map are built, so those search service
            // calls still run before an empty setting throws.
            if (!string.IsNullOrEmpty(mgdMapStr))
            {
                // Matches pairs written as (Key-Value), with a letters-only key and a
                // word-character value. For example "(abc-Numeral)(xyz-Boolean)" yields abc to
                // Numeral and xyz to Boolean; text outside the parentheses is ignored, and a
                // repeated key makes ToDictionary throw ArgumentException.
                Regex kvRegex = new Regex(@"\((?<Key>[a-zA-Z]+?)-(?<Value>\w+?)\)");
                ektMgdTypeMap = kvRegex.Matches(mgdMapStr).Cast<Match>().ToDictionary(ma => ma.Groups["Key"].Value, ma => typeToValueTypeMap[ma.Groups["Value"].Value]);

            }
            else
            {
                LogMgr.Logger.WriteLine(LogLevel.FATAL_ERROR, "static:MSHelper: Couldn't initialize Property Type Map for the Jallavik Managed Types");
                throw new Exception("Empty Managed Property Type Pattern String in the configuration");
            }
        }
        #endregion Constructor

        #region Manage Private Data Structures
        /// <summary>
        /// Rebuilds the whole map under the write lock, choosing the schema or SharePoint source
        /// the same way AddToManagedPropertyMap does. Because the comparer ignores case, two
        /// properties whose names differ only by case make ToDictionary throw; the finally block
        /// still releases the lock.
        /// </summary>
        private static void PopulateManagedPropertyMap()
        {
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.PopulateManagedPropertyMap: Populating the ManagedProperty To Type Map");
            try 
            {
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.PopulateManagedPropertyMap: Acquiring Write Lock");
                mgdPropertyMapUpdatelock.EnterWriteLock();
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.PopulateManagedPropertyMap: Acquired Write Lock");

                // A null FASTAdminProxy is treated like a null schema, which selects the
                // SharePoint managed properties.
                Schema ssaSchema = querySSAProxy.FASTAdminProxy == null ? null : querySSAProxy.FASTAdminProxy.SchemaContext.Schema;
                if (ssaSchema == null)
                {
                    LogMgr.Logger.WriteLine(LogLevel.DEBUG_TRACE, "MSHelper.PopulateManagedPropertyMap: Null Schema reference. Using Sharepoint Managed Properties.");
                    mgdPropertyToTypeMap = querySSAProxy.GetManagedProperties().ToDictionary(
                    mp => mp.Name,
                   mp => ValueTypeMapper.GetEWValueType(mp.ManagedType),
                   StringComparer.InvariantCultureIgnoreCase);
                }
                else
                {
                    LogMgr.Logger.WriteLine(LogLevel.DEBUG_TRACE, "MSHelper.PopulateManagedPropertyMap: Fetching Managed Properties from the schema to do Property to PropertyType Mapping");
                    mgdPropertyToTypeMap = ssaSchema.AllManagedProperties.ToDictionary(
                     mp => mp.Name,
                    mp => ValueTypeMapper.GetEWValueType(mp.Type),
                    StringComparer.InvariantCultureIgnoreCase);
                }
            }
            finally
            {
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.PopulateManagedPropertyMap: Releasing Write Lock");
                mgdPropertyMapUpdatelock.ExitWriteLock();
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.PopulateManagedPropertyMap: Released Write Lock");
            }
        }

        /// <summary>
        /// Looks one property up by exact, case-sensitive name and adds it to the map if found; an
        /// unknown or empty name leaves the map unchanged. DetermineFacetValueType calls this while
        /// holding the upgradeable read lock, so entering the write lock here is an upgrade, not a
        /// recursion.
        /// </summary>
        private static void AddToManagedPropertyMap(string mgdPropName)
        {
            if (string.IsNullOrEmpty(mgdPropName))
            {
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.AddToManagedPropertyMap: Null Managed Property Name");
                return;
            }

            try
            {
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.AddToManagedPropertyMap: Acquiring Write Lock");
                mgdPropertyMapUpdatelock.EnterWriteLock();
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.AddToManagedPropertyMap: Acquired Write Lock");

                Schema ssaSchema = querySSAProxy.FASTAdminProxy == null ? null : querySSAProxy.FASTAdminProxy.SchemaContext.Schema;
                if (ssaSchema == null)
                {
                    LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.AddToManagedPropertyMap: Null Schema, Using Sharepoint Managed Properties");
                    ManagedPropertyInfo mgdPropInfo = querySSAProxy.GetManagedProperties().Find(mp => string.Compare(mp.Name, mgdPropName) == 0);
                    if (mgdPropInfo != null)
                    {
                        LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.AddToManagedPropertyMap: Added SP:Property:{0} to Property to Type Map", mgdPropInfo.Name);
                        // The caller reaches this only after ContainsKey returned false under the
                        // upgradeable lock, so Add meets no existing key.
                        mgdPropertyToTypeMap.Add(mgdPropInfo.Name, ValueTypeMapper.GetEWValueType(mgdPropInfo.ManagedType));
                    }
                }
                else
                {
                    ManagedProperty mgdPropInfo = ssaSchema.AllManagedProperties.FirstOrDefault(mp => string.Compare(mp.Name, mgdPropName) == 0);
                    if (mgdPropInfo != null)
                    {
                        mgdPropertyToTypeMap.Add(mgdPropInfo.Name, ValueTypeMapper.GetEWValueType(mgdPropInfo.Type));

                        LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.AddToManagedPropertyMap: Added FS4SP:Property:[{0}:{1}] to Property to Type Map", mgdPropInfo.Name, mgdPropertyToTypeMap[mgdPropInfo.Name]);
                    }
                }
            }
            finally
            {
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.AddToManagedPropertyMap: Releasing Write Lock");
                mgdPropertyMapUpdatelock.ExitWriteLock();
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.AddToManagedPropertyMap: Released Write Lock");
            }
        }
        #endregion Manage Private Data Structures

        #region Helper Methods
        /// <returns>Refiner Names: Comma separated string of the refiners, Token: Collection of refiner tokens.
        /// The first contains the refiner to be specified in the Managed Property Request: EWQueryRefinement.RefinerName and the
        /// second contains the same to be specified in the Value portion of (EWQueryRefinement.RefinementToken;EWQueryRefinement.RefinementValue)
        /// In the sample string ("DishWasher Care Fact11_cf_car_unitcapacity_pw_s_p” = “3*”;“DishWasher Care Fact11_cf_car_unitcapacity_pw_s_p” = “4*”), ""DishWasher Care Fact11_cf_car_unitcapacity_pw_s_p"” corresponds to EWQueryRefinement.RefinementToken
        /// while “3*” corresponds to the EWQueryRefinement.RefinementValue</returns>
        internal static Pair<string,StringCollection> GetRefinerStringAndFilter(ICollection<EWQueryRefinement> refiners)
        {
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.GetRefinerStringAndFilter");
            Pair<string, StringCollection> pair = new Pair<string, StringCollection>();
            pair.Second = new StringCollection();
            // Null or empty input returns First as null and Second as an empty collection.
            if (refiners == null || refiners.Count < 1)
            {
                return pair;
            }

            // For FacetNames "Brand", "" and "Price", First becomes "Brand, Price". Second
            // collects the non-empty RefinementIDs on its own, so its entries need not line up
            // with First.
            pair.First = String.Join(", ", refiners.Where(r => !string.IsNullOrEmpty(r.FacetName)).Select(r => r.FacetName).ToArray());
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.GetRefinerStringAndFilter Refiner List:{0} ", pair.First);
            pair.Second.AddRange(refiners.Where(r => !string.IsNullOrEmpty(r.RefinementID)).Select(r => r.RefinementID).ToArray());
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.GetRefinerStringAndFilter RefinementID Count:{0} ", pair.Second.Count);
            return pair;
        }
        /// <summary>
        /// Internal Helper Property Method to Determine the Refinement Type based on the Managed Property Name
        /// </summary>
        private static EWValueType DetermineFacetValueType(string facetName)
        {
            // Returned when neither the type code in the name nor the property map knows the
            // facet.
            EWValueType ewValType = EWValueType.StringLiteral;
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Ascertaining facet type for {0}.", facetName);

            // The Managed Property Type is Encoded in the Property Name
            string valueTypeStr = FacetTypeRegex.Match(facetName).Groups[Config.FacetRegexTypeGp].Value;
            
            // A type code embedded in the name wins over the map and needs no lock. When the
            // pattern does not match, the group value is empty and the map path is taken.
            if (!string.IsNullOrEmpty(valueTypeStr) && ektMgdTypeMap.ContainsKey(valueTypeStr))
            {
                ewValType = ektMgdTypeMap[valueTypeStr];
                LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Facet type for {0}:{1}", facetName, ewValType);
                return ewValType;
            }

            /*
             * Normal Strategy: Crawled Property Is Jallavik FS4SP Managed Property, so look up in the Property Type Map.
             */
            bool releaseReadLock = true;
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Acquiring Upgradeable Read Lock");
            // Only one thread holds the upgradeable lock at a time, so all map lookups here run
            // one after another. The lock keeps the check, a possible add and the read free from
            // another writer in between.
            mgdPropertyMapUpdatelock.EnterUpgradeableReadLock();
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Acquired Upgradeable Read Lock");
            try
            {
                if (!mgdPropertyToTypeMap.ContainsKey(facetName))
                {
                    // Upgrades to the write lock inside AddToManagedPropertyMap and fetches the
                    // property from the search service.
                    AddToManagedPropertyMap(facetName);
                }

                // It may never be present, so check whether it is present
                try
                {
                    if (mgdPropertyToTypeMap.ContainsKey(facetName))
                    {
                        LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Acquiring Read Lock");
                        // The read lock is taken before the upgradeable lock is released, so the
                        // map cannot change between the check and the read. Clearing
                        // releaseReadLock then means the inner finally exits the read lock and the
                        // outer finally skips the upgradeable release.
                        mgdPropertyMapUpdatelock.EnterReadLock();
                        LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Acquired Read & Releasing Upgradeable Read Lock");
                        mgdPropertyMapUpdatelock.ExitUpgradeableReadLock();
                        LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Released Upgradeable Read Lock");
                        releaseReadLock = false;
                        ewValType = mgdPropertyToTypeMap[facetName];
                        LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Facet Type for {0}:{1} ", facetName, ewValType);
                        return ewValType;
                    }
                }
                finally
                {
                    if (!releaseReadLock)
                    {
                        LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Releasing Read Lock");
                        mgdPropertyMapUpdatelock.ExitReadLock();
                        LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Released Read Lock");
                    }
                }
            }
            finally
            {
                // Still true when the property was not found, or when an exception left the block
                // before the downgrade; only the upgradeable lock is held then.
                if (releaseReadLock)
                {
                    LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Releasing Upgradeable Read Lock");
                    mgdPropertyMapUpdatelock.ExitUpgradeableReadLock();
                    LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.DetermineFacetValueType: Released Upgradeable Read Lock");
                }
            }

            // Still StringLiteral here, because a found type leaves through the early return
            // inside the lock block.
            return ewValType;
        }

        /// <summary>
        /// Looks the named proxy up among the local farm's search proxies. When the name is empty
        /// or unknown it falls back to the first SearchServiceApplicationProxy in the list, and
        /// First throws InvalidOperationException if the farm has none.
        /// </summary>
        internal static SearchServiceApplicationProxy GetSearchAppProxy(string querySSA)
        {
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.GetSearchAppProxy: Retrieving Search Service Application(SSA) {0} specified.", querySSA);
            SearchQueryAndSiteSettingsServiceProxy searchProxy = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
            SearchServiceApplicationProxy ssaProxy = null;
            if (!string.IsNullOrEmpty(querySSA))
            {
                ssaProxy = searchProxy.ApplicationProxies.GetValue<SearchServiceApplicationProxy>(querySSA);
            }
            if (null == ssaProxy)
            {
                LogMgr.Logger.WriteLine(LogLevel.DEBUG_TRACE, "MSHelper.GetSearchAppProxy: Specified Search Service Application(SSA): {0} not found. Please specify a valid SSA. The First SSA will be used.", querySSA);
                ssaProxy = searchProxy.ApplicationProxies.First(spSvcApp => spSvcApp is SearchServiceApplicationProxy) as SearchServiceApplicationProxy; 
                if (null == ssaProxy)
                {
                    LogMgr.Logger.WriteLine(LogLevel.FATAL_ERROR, "MSHelper.GetSearchAppProxy: No Search Service Application(SSA) has been setup");
                    throw new Exception("MSHelper.GetSearchAppProxy:No Search Service Application Configured");
                }
            }

            return ssaProxy;
        }

        /// <summary>
        /// Groups rows by RefinerName without regard to case. The first row for a name creates the
        /// EWFacet, stores it in facetDict and adds it to facets; later rows only append buckets,
        /// so buckets keep row order. A null table or a null set returns without changes.
        /// </summary>
        internal static void ExtractFacets(ResultTable facetTable, HashSet<EWFacet> facets)
        {
            if (facetTable == null || facetTable.Table == null || facets == null)
            {
                return;
            }
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.ExtractFacets: Extracting Facets from ResultTable Count:{0}", facetTable.Table.Rows.Count);
            Dictionary<string, EWFacet> facetDict = new Dictionary<string, EWFacet>(StringComparer.InvariantCultureIgnoreCase);
           
            foreach (DataRow dr in facetTable.Table.Rows)
			{
                if (dr[FacetColumns.FacetName] != null)
                {
                    EWFacet facet = null;
                    if (facetDict.ContainsKey(dr[FacetColumns.FacetName].ToString()))
                    {
                        facet = facetDict[dr[FacetColumns.FacetName].ToString()];
                    }
                    else
                    {
                        facet = new EWFacet();
                        // The facet keeps the casing of the first row seen for its name.
                        facet.Name = dr[FacetColumns.FacetName].ToString();
                        facetDict.Add(facet.Name, facet);
                        facets.Add(facet);
                    }
                    EWFacetBucket bucket = new EWFacetBucket();
                    bucket.ID = dr[FacetColumns.RefinementID].ToString();
                    bucket.Name = dr[FacetColumns.FacetBucketName].ToString();

                    int count = 0;
                    // An empty or unparsable count leaves ItemCount at 0.
                    int.TryParse(dr[FacetColumns.FacetBucketCount].ToString(), out count);

                    bucket.ItemCount = count;
                    // Now, Populate the bucket lowerlimit and upperlimits.

                    EWValueType bucketValType = DetermineFacetValueType(facet.Name);
                    
                    // The bucket's name is passed as the fallback lower bound, and the
                    // RefinementValue string decides whether range bounds replace it.
                    PopulateFacetBucket(bucket, dr[FacetColumns.FacetBucketValue].ToString(), bucket.Name, bucketValType);
                    
                    facet.BucketList.Add(bucket);
                }
			}
        }

        /// <summary>
        /// Treats the value as a range only when it splits on ';' into exactly two parts. For
        /// "[6000;10000]" IsRange becomes true, LowerInterval "6000" and UpperInterval "10000". For
        /// "Red" LowerInterval is the passed name and IsRange is left unchanged. A null bucket or
        /// an empty value leaves the bucket untouched, ValType included.
        /// </summary>
        internal static void PopulateFacetBucket(EWFacetBucket bucket, string facetInfo, string facetName, EWValueType facetValueType)
        {
            if (bucket == null || string.IsNullOrEmpty(facetInfo))
            {
                return;
            }
            LogMgr.Logger.WriteLine(LogLevel.INFO_TRACE, "MSHelper.PopulateFacetBucket: Populating FacetBucket:{0},{1},{2}", facetName ,facetInfo ,facetValueType);

            string[] limits = facetInfo.Split(';');
            bucket.ValType = facetValueType;
            bucket.LowerInterval = facetName;
            if (limits.Length == 2)
            {
                bucket.IsRange = true;
                // Two parts without the enclosing brackets still mark a range, but the name stays
                // as LowerInterval and UpperInterval is left unset.
                if (limits[0].ElementAt(0) == '[' && limits[1].ElementAt(limits[1].Length - 1) == ']')
                {
                    bucket.LowerInterval = limits[0].TrimStart('[');
                    bucket.UpperInterval = limits[1].TrimEnd(']');
                }
            }
        }

        #endregion Helper Methods
    }
}
