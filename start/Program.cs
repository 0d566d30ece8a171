/*
 * The start: does the host's part for RenreVex.QueryService, which IIS would load from a .svc file.
 * It opens a ServiceHost over the endpoint of App.config, prints the address and runs until stopped
 * with Ctrl+C.
 */
namespace RenreVex.Host
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading;
    using PelvoZo;

    public static class Program
    {
        /// <summary>
        /// Opens the service. Mono's ServiceHost does not pick up IServiceBehavior attributes from
        /// the service class, so ErrorHandlerBehavior is added here when it is missing.
        /// </summary>
        public static ServiceHost Open()
        {
            ServiceHost host = new ServiceHost(typeof(QueryService));
            if (host.Description.Behaviors.Find<ErrorHandlerBehavior>() == null)
            {
                host.Description.Behaviors.Add(new ErrorHandlerBehavior());
            }

            host.Open();
            return host;
        }

        public static void Main()
        {
            using (ManualResetEvent stopped = new ManualResetEvent(false))
            {
                ServiceHost host = Open();
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
                {
                    e.Cancel = true;
                    stopped.Set();
                };

                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                {
                    LogMgr.Logger.WriteLine(LogLevel.Info, "Program.Main: QueryService listening at {0}", endpoint.Address);
                    Console.WriteLine("QueryService listening at {0}; Ctrl+C stops it.", endpoint.Address);
                }

                stopped.WaitOne();
                host.Close();
            }
        }
    }
}
