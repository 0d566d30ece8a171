/*
 * Declares a WCF service contract with two query operations, each pairing a request type with its
 * response type, plus enums for similarity mode and sort direction.
 */
using System.ServiceModel;

namespace RenreVex
{
    [ServiceContract]
    public interface IQueryService
    {
        [OperationContract]
        KeywordQueryResponse KeywordQuery(KeywordQueryRequest request);

        [OperationContract]
        FullTextQueryResponse FullTextQuery(FullTextQueryRequest request);
    }

    public enum SimilarityType
    {
        None,
        Find,
        Refine,
        Exclude,
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
