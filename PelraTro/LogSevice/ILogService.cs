using System;

namespace PelraTro.LogSevice
{
    /// <summary>
    /// Unified interface for logger libraries.
    /// </summary>
    public interface ILogService
    {
        /// <summary>
        /// Logs a message with Trace level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Trace(string message);

        /// <summary>
        /// Logs a message with Info level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Info(string message);
        
        /// <summary>
        /// Logs a message with Warn level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Warn(string message);

        /// <summary>
        /// Logs a message with Debug level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Debug(string message);
        
        /// <summary>
        /// Logs a message with Error level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Error(string message);
        
        /// <summary>
        /// Logs a message of an exception with Error level.
        /// </summary>
        /// <param name="exception">Exception to log.</param>
        void Exception(Exception exception);

        /// <summary>
        /// Logs a message with Fatal level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Fatal(string message);
    }

    /// <summary>
    /// Logging level.
    /// </summary>
    public enum LoggingLevel : long
    {
        /// <summary>
        /// Values rise with severity, so levels can be compared as numbers: Warn (4) passes a
        /// minimum of Info (3), while Debug (2) does not. No member is 0, so default(LoggingLevel)
        /// matches no named level.
        /// </summary>
        Trace = 1,
        Debug = 2,
        Info = 3,
        Warn = 4,
        Error = 5,
        Fatal = 6,
    }
}
