/*
 * Search errors reach the SOAP caller as faults whose code is the ErrorCode that QueryService tags
 * them with, and whose reason is the exception's message.
 */
namespace RenreVex.Tests
{
    using System.ServiceModel;
    using Xunit;

    /// <summary>
    /// The Service collection gives every test class in it the one ServiceFixture, so these tests
    /// share a single host and channel factory and run one after another rather than in parallel.
    /// </summary>
    [Collection("Service")]
    public class FaultTests
    {
        private readonly ServiceFixture service;

        public FaultTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Runs a keyword query that must fail and returns the caught fault; ThrowsAny also accepts
        /// subclasses of FaultException, so typed faults still reach the checks on code and reason.
        /// </summary>
        private FaultException KeywordFault(KeywordQueryRequest request)
        {
            return Assert.ThrowsAny<FaultException>(() => this.service.Client.KeywordQuery(request));
        }

        [Fact]
        public void AnEmptyQueryIsABadQueryFault()
        {
            // An empty query text is the simplest input that is rejected before any search runs.
            FaultException fault = this.KeywordFault(new KeywordQueryRequest { QueryText = string.Empty });

            // Code.Name carries the tagged ErrorCode name and Reason carries the exception's
            // message, so both can be checked exactly.
            Assert.Equal("ERROR_BAD_QUERY", fault.Code.Name);
            Assert.Equal("The query text is empty.", fault.Reason.ToString());
            // The stack trace, exception types and inner exceptions stay on the server.
            Assert.IsNotType<FaultException<ExceptionDetail>>(fault);

            // The full-text path maps errors the same way; this text lacks the FROM SCOPE() and
            // CONTAINS() parts of the well-formed query in FullTextQueryTests.
            fault = Assert.ThrowsAny<FaultException>(() => this.service.Client.FullTextQuery(new FullTextQueryRequest { QueryText = "SELECT Title WHERE guide" }));
            Assert.Equal("ERROR_BAD_QUERY", fault.Code.Name);
        }

        [Fact]
        public void AnErrorWithoutAnErrorCodeIsAReceiverFault()
        {
            // The test expects this request to fail with an error that carries no ErrorCode, so
            // the fault falls back to the generic Receiver code.
            FaultException fault = this.KeywordFault(new KeywordQueryRequest { QueryText = "search", Locale = 99999 });

            Assert.Equal("Receiver", fault.Code.Name);
        }

        [Fact]
        public void NoiseWordsAloneAreAnAllNoiseFault()
        {
            // Every word here is a noise word, so no searchable term is left.
            Assert.Equal("ERROR_ALL_NOISE", this.KeywordFault(new KeywordQueryRequest { QueryText = "the and of" }).Code.Name);
        }

        [Fact]
        public void AnUnknownPropertyIsABadPropertyFault()
        {
            KeywordQueryRequest request = new KeywordQueryRequest { QueryText = "search" };
            // An unknown name is rejected whether it is asked for as a returned column or used as
            // a sort key.
            request.ReturnProperties.Add("Colour");
            Assert.Equal("ERROR_BAD_PROPERTY", this.KeywordFault(request).Code.Name);

            // The test builds a fresh request so that the bad return property above cannot be the
            // cause of this second fault.
            request = new KeywordQueryRequest { QueryText = "search" };
            request.SortOrders.Add(new SortOrder { PropertyName = "Colour" });
            Assert.Equal("ERROR_BAD_PROPERTY", this.KeywordFault(request).Code.Name);
        }
    }
}
