/*
 * Maps a managed property's type, as SharePoint search or the FAST schema reports it, to the value
 * type that facet buckets carry; a type with no closer fit is a string literal.
 */
namespace RenreVex.QueryResults
{
    using Microsoft.Office.Server.Search.Administration;
    using Microsoft.SharePoint.Search.Extended.Administration.Schema;
    using RenreVex.Faceted.Basic;

    internal static class ValueTypeMapper
    {
        internal static EWValueType GetEWValueType(ManagedDataType managedType)
        {
            switch (managedType)
            {
                case ManagedDataType.Integer:
                    return EWValueType.Numeral;
                case ManagedDataType.Decimal:
                    return EWValueType.PrecisionNumeral;
                case ManagedDataType.DateTime:
                    return EWValueType.DateAndTime;
                case ManagedDataType.YesNo:
                    return EWValueType.Boolean;
                default:
                    return EWValueType.StringLiteral;
            }
        }

        internal static EWValueType GetEWValueType(ManagedType managedType)
        {
            switch (managedType)
            {
                case ManagedType.Integer:
                    return EWValueType.Numeral;
                case ManagedType.Decimal:
                case ManagedType.Float:
                    return EWValueType.PrecisionNumeral;
                case ManagedType.DateTime:
                    return EWValueType.DateAndTime;
                case ManagedType.Boolean:
                    return EWValueType.Boolean;
                default:
                    return EWValueType.StringLiteral;
            }
        }
    }
}
