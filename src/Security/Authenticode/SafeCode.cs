using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Intel.SBA.Common;

namespace Intel.SBA.Security.Authenticode
{
    /// <summary>
    /// Refuses files that are not trusted and signed with one of Authenticode.IntelHash's
    /// thumbprints before the service loads them.
    /// </summary>
    public static class SafeCode
    {
        private static readonly string ApplicationFolder = Path.GetDirectoryName(typeof(SafeCode).Assembly.Location);

        /// <summary>
        /// Every listed file present in the folder (null: the application folder) must pass, else
        /// the process ends with -1. Absent files are not loaded, so they pass.
        /// </summary>
        [Conditional("TestSafeCode")]
        public static void TestSafeCode(List<string> files, string folder)
        {
            foreach (string file in files)
            {
                string path = Path.Combine(folder ?? ApplicationFolder, file);
                if (File.Exists(path) && !IsSafe(path))
                {
                    WriteToEventLog("The file " + path + " is not signed by a trusted publisher; the service stops.", EventLogEntryType.Error, true);
                    Environment.Exit(-1);
                }
            }
        }

        /// <summary>
        /// Every satellite assembly under folder\culture must pass, else a SecurityException.
        /// </summary>
        public static void TestSafeLocalizationResources(string culture, string folder)
        {
            string cultureFolder = Path.Combine(folder ?? ApplicationFolder, culture);
            if (!Directory.Exists(cultureFolder))
            {
                return;
            }
            foreach (string path in Directory.GetFiles(cultureFolder, "*.resources.dll", SearchOption.AllDirectories))
            {
                if (!IsSafe(path))
                {
                    throw new SecurityException("The resource file " + path + " is not signed by a trusted publisher.");
                }
            }
        }

        public static void WriteToEventLog(string message, EventLogEntryType type, bool createSource)
        {
            if (createSource && !EventLog.SourceExists(SbaServiceController.ServiceName))
            {
                EventLog.CreateEventSource(SbaServiceController.ServiceName, "Application");
            }
            EventLog.WriteEntry(SbaServiceController.ServiceName, message, type);
        }

        private static bool IsSafe(string path)
        {
            try
            {
                return Authenticode.VerifyFileTrust(path) && Authenticode.VerifyFileSignatureRootHash(path, Authenticode.IntelHash);
            }
            catch (Exception)
            {
                // VerifyFileSignatureRootHash throws for a file that carries no signature.
                return false;
            }
        }
    }
}
