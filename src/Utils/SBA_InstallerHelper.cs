using System;
using System.Diagnostics;
using System.IO;
using System.Management.Instrumentation;
using System.Reflection;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// Install steps: runs the Windows tools and registers the WMI schema of the application folder.
    /// </summary>
    public static class SBA_InstallerHelper
    {
        private static readonly string ApplicationFolder = Path.GetDirectoryName(typeof(SBA_InstallerHelper).Assembly.Location);

        private const string CreateNamespaceMof = @"#pragma namespace(""\\\\.\\root"")
instance of __Namespace { Name = ""SBA""; };";

        private const string DeleteNamespaceMof = @"#pragma namespace(""\\\\.\\root"")
#pragma deleteinstance(""__Namespace.Name=\""SBA\"""", NOFAIL)";

        public static string ServiceDaclToolFilePath
        {
            get { return Path.Combine(ApplicationFolder, "ServiceDacl.exe"); }
        }

        /// <summary>
        /// Runs the file and waits for it; a non-zero exit code throws.
        /// </summary>
        public static void StartProcess(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(String.Format("{0} {1} exited with {2}.", fileName, arguments, process.ExitCode));
                }
            }
        }

        /// <summary>
        /// Registers with WMI every assembly of the application folder marked [Instrumented].
        /// </summary>
        public static void InstallUtils()
        {
            foreach (string file in Directory.GetFiles(ApplicationFolder))
            {
                if (!file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                    // A native library.
                    continue;
                }
                if (assembly.IsDefined(typeof(InstrumentedAttribute), false))
                {
                    Instrumentation.RegisterAssembly(assembly);
                }
            }
        }

        /// <summary>
        /// After an OS upgrade the WMI registrations are made again.
        /// </summary>
        public static void ReinstallUtils()
        {
            InstallUtils();
        }

        public static void InstallMofs()
        {
            CompileMof(CreateNamespaceMof);
        }

        public static void DeleteSbaWmiNamespace()
        {
            CompileMof(DeleteNamespaceMof);
        }

        private static void CompileMof(string mof)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, mof);
                StartProcess(Path.Combine(Environment.SystemDirectory, "wbem", "mofcomp.exe"), "\"" + file + "\"");
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
