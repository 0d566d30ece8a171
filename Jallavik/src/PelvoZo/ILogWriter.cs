/*
 * What every caller logs through: LogMgr.Logger hands out the one writer object.
 */
using System;

namespace PelvoZo
{
    public interface ILogWriter
    {
        void WriteLine(LogLevel level, string format, params object[] args);

        void WriteException(LogLevel level, Exception exception);
    }
}
