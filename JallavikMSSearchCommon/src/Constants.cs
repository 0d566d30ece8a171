/*
 * Holds shared string constants; QSAKey names the appSettings entry that overrides the query
 * search application.
 */
namespace Jallavik.MSSearch.Common
{
    internal static class Constants
    {
        internal static readonly string QSAKey = "QuerySSA";
        internal static readonly string QProviderKey = "QueryProvider";
        internal static readonly string QDefaultSSA = "Search Service Application";
    }
}
