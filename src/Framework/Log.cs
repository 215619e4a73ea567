using System;

namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Debug,
        Verbose,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Receives the updater's messages. Callers pass either a composite format with its arguments,
    /// or a finished message (which may hold braces) with no arguments.
    /// </summary>
    public interface IAPIUpdaterListener : IDisposable
    {
        void Log(LogLevel level, string format, params object[] args);
    }

    public static class LoggingService
    {
        public static void LogInvalidExpressionInMethodRetargeting(IAPIUpdaterListener listener, string expression, string location, string config)
        {
            listener.Log(LogLevel.Warning, "{0}: '{1}' cannot be retargeted ({2}): only a call in the form receiver.Method(arguments) can be. Please, change this manually.", location, expression, config);
        }
    }
}
