// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): logging and the context base.
using System;

namespace PriraTor.Connectors.Sdk.Core
{
    public enum LogLevel
    {
        Spam,
        Trace,
        Verbose,
        Debug,
        DEBUG = Debug,
        Info,
        INFO = Info,
        Information = Info,
        Warning,
        Warn = Warning,
        Error,
        ERROR = Error
    }

    public interface ILogger
    {
        void LogDebugMessage(LogLevel level, string message, params object[] args);

        void LogDebugMessage(string message, params object[] args);

        void LogException(LogLevel level, Exception exception, bool include_stack_trace = true);

        void LogException(Exception exception);
    }

    public interface IContextBase
    {
        bool RunningAsService { get; }

        bool RoutingMode { get; }

        string ReplacePlaceholders(string text);
    }

    public interface IDocumentReferenceCollection
    {
    }

    public interface IDocumentInfo
    {
    }
}
