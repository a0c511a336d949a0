/*
 * Gives each type a logger that writes one text line per call to System.Diagnostics.Trace,
 * prefixed with the level and the type's full name. Debug and Info go out as trace information,
 * Error and Fatal as trace errors.
 */
using System;
using System.Diagnostics;

namespace bravelia.Logging
{
    /// <summary>
    /// A logger for one type.
    /// </summary>
    public interface ILog
    {
        void Debug(object message, Exception exception = null);
        void Info(object message, Exception exception = null);
        void Error(object message, Exception exception = null);
        void Fatal(object message, Exception exception = null);
    }

    /// <summary>
    /// Hands out loggers that forward to System.Diagnostics.Trace.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Creates a new logger on every call. type must not be null, since its FullName is read
        /// here.
        /// </summary>
        public static ILog GetLogger(Type type) => new TraceLog(type.FullName);

        private sealed class TraceLog : ILog
        {
            private readonly string mName;

            internal TraceLog(string name)
            {
                mName = name;
            }

            public void Debug(object message, Exception exception = null) => write("DEBUG", message, exception);
            public void Info(object message, Exception exception = null) => write("INFO", message, exception);
            public void Error(object message, Exception exception = null) => write("ERROR", message, exception);
            public void Fatal(object message, Exception exception = null) => write("FATAL", message, exception);

            private void write(string level, object message, Exception exception)
            {
                // For example, Error("failed") on a logger for bravelia.Helpers.TimeBase gives
                // "ERROR bravelia.Helpers.TimeBase: failed", and an exception's text is added on
                // its own line.
                var text = $"{level} {mName}: {message}";
                if (exception != null)
                    text += Environment.NewLine + exception;
                // The level string picks the trace channel, so only the two lowest levels map to
                // information.
                if (level == "DEBUG" || level == "INFO")
                    Trace.TraceInformation(text);
                else
                    Trace.TraceError(text);
            }
        }
    }
}
