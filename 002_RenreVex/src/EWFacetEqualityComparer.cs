/*
 * Defines when two facets count as equal, for use by the facet HashSet in KeywordQueryResponse,
 * which consults it when facets are added or merged.
 */
namespace RenreVex
{
    using System.Collections.Generic;
    using Faceted.Basic;


    internal class EWFacetEqualityComparer : IEqualityComparer<EWFacet> 
    {
        #region IEqualityComparer<EWFacet> Members

        public bool Equals(EWFacet lhs, EWFacet rhs)
        {
            // A null on either side is never equal to anything, including another null.
            if (lhs == null || rhs == null)
            {
                return false;
            }
            else if (!string.IsNullOrEmpty(lhs.Name) && !string.IsNullOrEmpty(rhs.Name))
            {
                return string.Compare(lhs.Name, rhs.Name, true) == 0;
            }
            else if (!string.IsNullOrEmpty(lhs.ID) && !string.IsNullOrEmpty(rhs.ID))
            {
                return string.Compare(lhs.ID, rhs.ID, true) == 0;
            }

            return false;
        }

        public int GetHashCode(EWFacet facet)
        {
            // When both Name and ID are present they are concatenated before hashing; for example,
            // Name "Author" and ID "A1" hash the string "AuthorA1". Otherwise whichever of the two
            // is non-empty is hashed.
            if (!string.IsNullOrEmpty(facet.Name))
            {
                if (!string.IsNullOrEmpty(facet.ID))
                {
                    return (facet.Name + facet.ID).GetHashCode();
                }

                return facet.Name.GetHashCode();
            }

            if (!string.IsNullOrEmpty(facet.ID))
            {
                return facet.ID.GetHashCode();
            }

            return base.GetHashCode();
        }

        #endregion
    }
}
