using System;
using NLog;

namespace TabletDirector.Printer
{
    /// <summary>
    /// Thin wrapper over an NLog logger. Every entry written through it has its text prefixed with
    /// "Message: ", and the level methods add no other fields.
    /// </summary>
    public class LoggingService
    {
        /// <summary>
        /// Private NLog instance
        /// </summary>
        private readonly Logger _logger;

        /// <summary>
        /// Creates a new instance of <see cref="LoggingService"/> class.
        /// </summary>
        /// <param name="currentClassName">the name of the class from which the log entry originates.</param>
        public LoggingService(string currentClassName)
        {
            _logger = NLog.LogManager.GetLogger(currentClassName);
        }

        /// <summary>
        /// Logs a debug entry using the provided message and optionally and/or named arguments.
        /// </summary>
        /// <param name="message">the message to log.</param>
        /// <param name="args">The named arguments.</param>
        public void Debug(string message, params object[] args)
        {
            Log(LogLevel.Debug, message, args);
        }

        /// <summary>
        /// Logs an information entry using the provided information and optionally named arguments.
        /// </summary>
        /// <param name="message">the message to log.</param>
        /// <param name="args">The named arguments.</param>
        public void Info(string message, params object[] args)
        {
            Log(LogLevel.Info, message, args);
        }

        /// <summary>
        /// Logs an information entry using the provided information
        /// </summary>
        /// <param name="message">the message to log</param>
        public void Info(string message)
        {
            Log(LogLevel.Info, message);
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        /// <param name="message">the message to log</param>
        public void Error(string message)
        {
            Log(LogLevel.Error, message);
        }

        private void Log(LogLevel level, string message)
        {
            // The message is used as the whole event text, so braces in it are not treated as
            // format placeholders.
            var theEvent = new LogEventInfo(level, _logger.Name, string.Format("Message: {0}", message));
            _logger.Log(theEvent);
        }


        public void ErrorException(string message, Exception exception)
        {
            var theEvent = new LogEventInfo(LogLevel.Error, _logger.Name, string.Format("Message: {0}", message))
            {
                Exception = exception
            };
            // Passing the wrapper type lets NLog skip this class when it works out the caller for
            // call-site layouts.
            _logger.Log(typeof(LoggingService), theEvent);
        }

        /// <summary>
        /// The args fill the message's placeholders, so Info("Printing {0}", name) logs the name.
        /// </summary>
        private void Log(LogLevel logLevel, string message, params object[] args)
        {
            var theEvent = new LogEventInfo(logLevel, _logger.Name, null, "Message: " + message, args);
            _logger.Log(typeof(LoggingService), theEvent);
        }
    }
}
