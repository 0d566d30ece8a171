/*
 * Serializable identifier for a ranking model; QueryService passes its ID to the engine.
 */
namespace RenreVex
{
    using System.Runtime.Serialization;


    [DataContract]
    public class RankContext
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
