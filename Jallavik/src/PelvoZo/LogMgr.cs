// addl logging
using Microsoft.Practices.EnterpriseLibrary.Logging;
using PelvoZo;

namespace PelvoZo
{
    public class LogMgr
    {
        private ILogWriter logger;
        /// <summary>
        /// Every caller gets the same writer object.
        /// </summary>
        public static ILogWriter Logger
        {
            get
            {
                return _instance.logger;
            }
        }

        private LogMgr()
        {
            // Implemnetation using EntLibrary LogWriter
            logger = new LogWriter();
        }

        /// <summary>
        /// Created once, when the class is first used, so Logger always reaches a built instance
        /// and callers never construct their own.
        /// </summary>
        private static LogMgr _instance = new LogMgr();
    }
}
