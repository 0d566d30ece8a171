/*
 * Data contract whose only serialized member is Name.
 */
namespace RenreVex
{
	using System.Runtime.Serialization;
	
	
	[DataContract]
    public class Profile
    {
        [DataMember]
        public string Name { get; set; }
    }
}
