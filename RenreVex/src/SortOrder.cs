/*
 * One sort key for keyword requests; QueryService adds them to the engine's sort list in list
 * order.
 */
namespace RenreVex
{
    /// <summary>
    /// Encapsulates the Property Name and SortDirection that determines how to sort the results
    /// of a search query.
    /// </summary>
    public class SortOrder
    {
        public string PropertyName;
        public SortDirection Direction;

        /// <summary>
        /// Initializes a new instance of the <see cref="SortOrder"/> class.
        /// </summary>
        public SortOrder()
        {
            this.PropertyName = null;
            // Direction defaults to Descending, and QueryService maps every value other than
            // Ascending to descending.
            this.Direction = SortDirection.Descending;
        }
    }
}
