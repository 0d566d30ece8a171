using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace RenreVex.Faceted.Basic
{
    /// <summary>
    /// Similar to Microsoft.Search.Query.RefinementRange
    /// </summary>
    [DataContract]
    public class EWTypedValue
    {
        [DataMember]
        public EWValueType ValType { get; set; }
        /// <summary>
        /// String Representation of the Value
        /// </summary>
        [DataMember]
        public string Value{get;set;}

    }
    /// <summary>
    /// Same as Microsoft.Search.Query.Refinement
    /// </summary>
    [DataContract]
    public class EWFacetBucket 
    {
        [DataMember]
        public EWValueType ValType { get; set; }
        /// <summary>
        /// RefinementID
        /// </summary>
        [DataMember]
        public string ID{get;set;}

        /// <summary>
        /// Refinement Name
        /// </summary>
        [DataMember]
        public string Name { get; set; }
        
        /// <summary>
        /// Refinement  String|Range (6K-, 6K-10K)
        /// </summary>
        [DataMember]
        public bool IsRange { get; set; }

        /// <summary>
        /// Number of Items in the facet
        /// </summary>
        [DataMember]
        public int ItemCount { get; set; }
        [DataMember]
        
        public string UpperInterval { get; set; }
        [DataMember]
        public string LowerInterval { get; set; }
        
    }
    /// <summary>
    /// Same as RefinementRangeCollection
    /// </summary>
    [DataContract]
    public class EWFacet
    {

        public EWFacet()
        {
            BucketList = new List<EWFacetBucket>();
        }
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public ICollection<EWFacetBucket> BucketList { get; set; }
    }
}
