/*
 * Opens the query service once through the start's own code, on the start's App.config, and hands
 * the tests a SOAP client for it; every test that needs the service runs in this one collection.
 */
namespace RenreVex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.ServiceModel;
    using RenreVex.Host;
    using Xunit;

    public class ServiceFixture : IDisposable
    {
        public ServiceFixture()
        {
            this.Host = Program.Open();
            this.Factory = new ChannelFactory<IQueryService>(new BasicHttpBinding(), this.Host.Description.Endpoints[0].Address);
        }

        public ServiceHost Host { get; private set; }

        public ChannelFactory<IQueryService> Factory { get; private set; }

        public IQueryService Client
        {
            get { return this.Factory.CreateChannel(); }
        }

        public static List<string> Column(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column])).ToList();
        }

        public void Dispose()
        {
            this.Factory.Close();
            this.Host.Close();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
