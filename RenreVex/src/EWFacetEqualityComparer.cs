/*
 * Defines when two facets count as equal, for use by the facet HashSet in KeywordQueryResponse,
 * which consults it when facets are added or merged.
 */
namespace RenreVex
{
    using System;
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
            // The Name is hashed when present, else the ID, ignoring case as Equals does; for
            // example, Name "Author" with ID "A1" and Name "AUTHOR" with ID "A2" hash alike.
            if (!string.IsNullOrEmpty(facet.Name))
            {
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(facet.Name);
            }

            if (!string.IsNullOrEmpty(facet.ID))
            {
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(facet.ID);
            }

            return base.GetHashCode();
        }

        #endregion
    }
}
