/*
 * Request type for full-text SQL queries; it adds nothing to the shared QueryRequest options.
 */
namespace RenreVex
{
    /// <summary>
    /// Represents a subset of FullTextSqlQuery relevant to implementation in the web service extensibility model.
    /// </summary>
    public class FullTextQueryRequest : QueryRequest
    {
        public FullTextQueryRequest()
        {
        }
    }
}
