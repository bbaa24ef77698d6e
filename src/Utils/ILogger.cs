using System;
using System.Diagnostics;

namespace Intel.SBA.Utils
{
    public enum LoggingLevel
    {
        Verbose,
        SupportInfo,
        Warning,
        Error,
        Critical
    }

    public interface ILogger
    {
        void Init(string message);
        void Log(LoggingLevel level, Exception ex, string message);
        void Verbose(string message);
        void Verbose(Exception ex);
        void Warning(Exception ex);
        void Error(Exception ex);
        void Error(Exception ex, string message);
        void Critical(Exception ex, string message);
        void SupportInfo(string message);
        void SupportInfo(Exception ex, string message);
        void SupportInfo(MessagesId messageId);
        void LogEventLog(MessagesId messageId, EventLogEntryType type);
    }
}
