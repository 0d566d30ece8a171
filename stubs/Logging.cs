/*
 * Stand-in for Enterprise Library's logging block (Microsoft.Practices.EnterpriseLibrary.Logging),
 * which no registry serves: it hands each entry to System.Diagnostics.Trace, so the program's config
 * file chooses the listeners.
 */
namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    using System.Diagnostics;

    public static class Logger
    {
        public static void Write(object message, string category)
        {
            Trace.WriteLine(message, category);
        }
    }
}
