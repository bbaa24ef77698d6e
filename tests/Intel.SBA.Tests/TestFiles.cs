/*
 * Builds the files the tests need in a temp folder named after the process id, so separate test
 * runs don't share files. Unsigned files are copies of the built Intel.SBA.Security.dll; Signed
 * makes a key and certificate with openssl, optionally issued by a shared test CA, then signs a
 * fresh unsigned copy with osslsigncode. Run starts an external tool and throws with its output
 * when it fails, which the service tests also use to send signals.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Intel.SBA.Security.Authenticode;

namespace Intel.SBA.Tests
{
    /// <summary>
    /// Makes test files at test time: copies of a built PE, signed with openssl and osslsigncode.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// The folder of the built assemblies, which the service tests also copy as the app.
        /// </summary>
        public static readonly string AppFolder = Path.GetDirectoryName(typeof(Authenticode).Assembly.Location);
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sba-tests-" + Process.GetCurrentProcess().Id)).FullName;
        /// <summary>
        /// Gives each CA-issued certificate its own serial number.
        /// </summary>
        private static int _count;

        public static string Unsigned(string name)
        {
            string file = Path.Combine(Folder, name);
            // Overwrites, so reusing a name gives a fresh unsigned copy.
            File.Copy(Path.Combine(AppFolder, "Intel.SBA.Security.dll"), file, true);
            return file;
        }

        /// <summary>
        /// Self-signed, or with a leaf issued by a CA that the signature does not carry.
        /// </summary>
        public static string Signed(string name, bool issuedByCa = false, bool expired = false)
        {
            string key = Path.Combine(Folder, name + ".key"), cert = Path.Combine(Folder, name + ".crt");
            // -1 days gives a certificate that has already expired.
            string days = expired ? "-1" : "30";
            string subject = "/CN=" + name + "/O=SBA Tests";
            if (issuedByCa)
            {
                string caKey = Path.Combine(Folder, "ca.key"), caCert = Path.Combine(Folder, "ca.crt");
                // The CA is made once per folder and shared by every CA-issued file; only the leaf
                // certificate is passed to osslsigncode.
                if (!File.Exists(caCert))
                    Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -keyout {0} -out {1} -subj /CN=SBA-Test-CA -days 30", caKey, caCert));
                Run("openssl", string.Format("req -newkey rsa:2048 -nodes -keyout {0} -out {1}.csr -subj \"{2}\"", key, cert, subject));
                // Signs the request with the CA; cert names both the .csr stem and the output
                // certificate.
                Run("openssl", string.Format("x509 -req -in {0}.csr -CA {1} -CAkey {2} -set_serial {3} -days {4} -out {0}", cert, caCert, caKey, ++_count, days));
            }
            else
            {
                Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -keyout {0} -out {1} -subj \"{2}\" -days {3}", key, cert, subject, days));
            }
            string file = Path.Combine(Folder, name);
            File.Delete(file);
            // Signs a separate name.unsigned copy, so input and output are different files.
            Run("osslsigncode", string.Format("sign -certs {0} -key {1} -in {2} -out {3}", cert, key, Unsigned(name + ".unsigned"), file));
            return file;
        }

        public static string Thumbprint(string signedFile)
        {
            // Reads the signer certificate from the Authenticode signature; Thumbprint is the
            // SHA-1 hash in uppercase hex.
            return new X509Certificate2(X509Certificate.CreateFromSignedFile(signedFile)).Thumbprint;
        }

        public static void Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit so the tool isn't left blocked
                // writing to a full pipe.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit becomes an exception carrying the command and its output.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + arguments + ": " + output);
            }
        }
    }
}
