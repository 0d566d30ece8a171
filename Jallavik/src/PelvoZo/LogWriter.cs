/*
 * Writes log lines through Enterprise Library's Logger, with the level's name as the category, so
 * the program's configuration decides where they go.
 */
using System;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace PelvoZo
{
    public class LogWriter : ILogWriter
    {
        public void WriteLine(LogLevel level, string format, params object[] args)
        {
            Logger.Write(String.Format(format, args), level.ToString());
        }

        public void WriteException(LogLevel level, Exception exception)
        {
            Logger.Write(exception.ToString(), level.ToString());
        }
    }
}
