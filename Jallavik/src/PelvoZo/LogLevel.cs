/*
 * The levels a log line is written at; LogWriter passes the level's name on as the log category.
 */
namespace PelvoZo
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error,
        DEBUG_TRACE,
        INFO_TRACE,
        FATAL_ERROR
    }
}
