/*
 * Holds read-only string constants for the query results code: two key names and a default service
 * application name.
 */
namespace RenreVex.QueryResults
{
    internal static class Constants
    {
        internal static readonly string QSAKey = "QuerySSA";
        internal static readonly string QProviderKey = "QueryProvider";
        internal static readonly string QDefaultSSA = "Search Service Application";
    }
}
