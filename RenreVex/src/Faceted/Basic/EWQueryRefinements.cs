/*
 * Holds one serializable facet refinement: which facet it targets, named parameter values,
 * optional interval bounds kept as strings, the value type, and whether it is a range.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenreVex.Faceted.Basic
{
    [DataContract]
    public class EWQueryRefinement
    {
        public EWQueryRefinement()
        {
            // The case-insensitive comparer means keys such as "Color" and "color" resolve to the
            // same entry.
            ParamValues = new Dictionary<string, ICollection<EWTypedValue>>(StringComparer.InvariantCultureIgnoreCase);
        }

        [DataMember]
        public string RefinementID { get; set; }

        [DataMember]
        public string FacetID { get; set; }
        
        [DataMember]
        public string FacetName { get; set; }

        [DataMember]
        public IDictionary<string, ICollection<EWTypedValue>> ParamValues { get; set; }

        [DataMember]
        public string UpperInterval { get; set; }

        [DataMember]
        public string LowerInterval { get; set; }

        [DataMember]
        public EWValueType ValType { get; set; }

        [DataMember]
        public bool IsRange { get; set; }
    }

    /// <summary>
    /// The enum values are pinned to explicit numbers, so reordering members does not change their
    /// integers.
    /// </summary>
    [DataContract]
    public enum EWValueType
    {
        [EnumMember]
        StringLiteral = 0,

        [EnumMember]
        Numeral = 1,

        [EnumMember]
        PrecisionNumeral = 2,

        [EnumMember]
        DateAndTime = 3,

        [EnumMember]
        DateAsInteger = 4,

        [EnumMember]
        Boolean = 5,
    }
}
