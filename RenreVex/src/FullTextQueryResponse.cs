/*
 * Result type for full-text queries; it carries only the shared QueryResponse fields.
 */
namespace RenreVex
{
    public class FullTextQueryResponse : QueryResponse
    {
        public FullTextQueryResponse()
        {
        }
    }
}
