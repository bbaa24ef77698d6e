using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using Intel.SBA.Common.Configuration;
using Intel.SBA.Security.Authenticode;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// The service's one logger, also the container's ILogger export. It appends
    /// "time level message exception" lines to SBA.log in the log folder.
    /// </summary>
    public class SbaLogger : ILogger
    {
        public static readonly string LogFilePath = Path.Combine(GlobalApplicationInfo.ApplicationDataPath, "Logs");
        private static readonly SbaLogger _instance = new SbaLogger();
        private static readonly object SyncObject = new object();

        private SbaLogger()
        {
        }

        [Export(typeof(ILogger))]
        public static SbaLogger Instance
        {
            get { return _instance; }
        }

        public void Init(string message)
        {
            Log(LoggingLevel.SupportInfo, null, message);
        }

        public void Log(LoggingLevel level, Exception ex, string message)
        {
            lock (SyncObject)
            {
                Directory.CreateDirectory(LogFilePath);
                File.AppendAllText(Path.Combine(LogFilePath, "SBA.log"), String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}{4}", DateTime.Now, level, message, ex, Environment.NewLine));
            }
        }

        public void Verbose(string message)
        {
            Log(LoggingLevel.Verbose, null, message);
        }

        public void Verbose(Exception ex)
        {
            Log(LoggingLevel.Verbose, ex, null);
        }

        public void Warning(Exception ex)
        {
            Log(LoggingLevel.Warning, ex, null);
        }

        public void Error(Exception ex)
        {
            Log(LoggingLevel.Error, ex, null);
        }

        public void Error(Exception ex, string message)
        {
            Log(LoggingLevel.Error, ex, message);
        }

        public void Critical(Exception ex, string message)
        {
            Log(LoggingLevel.Critical, ex, message);
        }

        public void SupportInfo(string message)
        {
            Log(LoggingLevel.SupportInfo, null, message);
        }

        public void SupportInfo(Exception ex, string message)
        {
            Log(LoggingLevel.SupportInfo, ex, message);
        }

        public void SupportInfo(MessagesId messageId)
        {
            Log(LoggingLevel.SupportInfo, null, LocalizedMessages.GetUnlocalizedMessage(messageId));
        }

        public void LogEventLog(MessagesId messageId, EventLogEntryType type)
        {
            SafeCode.WriteToEventLog(LocalizedMessages.GetMessage(messageId), type, true);
        }
    }
}
