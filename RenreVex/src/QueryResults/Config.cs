/*
 * Holds static names of configuration entries and the regular-expression group name used to
 * identify facet types; none of them need an instance.
 */
namespace RenreVex.QueryResults
{
    internal class Config
    {
        public Config() { }

        internal static readonly string TypeIdentifierMapKey = @"TypeIdentifierMap";
        internal static readonly string ManagedPropRegexPatKey = @"EKTMgdPropRegex";

        /// <summary>
        /// All factes are expected to contain an element with this name in its
        /// content to identify it's type.
        /// </summary>
        internal static readonly string FacetRegexTypeGp = "TypeID";
    }
}
