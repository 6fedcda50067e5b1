/*
 * Wraps one NLog logger in static methods, so any code can log at info, debug or error level
 * without holding a logger of its own.
 */
using System;
using NLog;

namespace DordeTor
{
    /// <summary>
    /// Writes through NLog, configured by IOManager.InitLogger from the logger&lt;PARTNER&gt; section.
    /// </summary>
    public static class LogHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static void LogInfo(string message) => logger.Info(message);

        public static void LogDebug(string message) => logger.Debug(message);

        public static void LogError(string message) => logger.Error(message);

        /// <summary>
        /// NLog takes the exception first and the message second, the reverse of this method's
        /// parameters.
        /// </summary>
        public static void LogError(string message, Exception ex) => logger.Error(ex, message);

        /// <summary>
        /// Uses the exception's own message as the log text.
        /// </summary>
        public static void LogError(Exception ex) => logger.Error(ex, ex.Message);
    }
}
