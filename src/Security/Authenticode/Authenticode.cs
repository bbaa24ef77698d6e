namespace Intel.SBA.Security.Authenticode
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Linq;

    /// <summary>
    /// Authenticode checks through WinVerifyTrust, plus certificate chain and thumbprint helpers.
    /// </summary>
    public class Authenticode
    {
        #region Public Members
        /// <summary>
        /// Leaf certificate thumbprints, compared case-insensitively.
        /// </summary>
        public static readonly List<string> IntelHash = new List<string>
            {
                "F19B68BEB4ACB3F92AFD1008F2456FBC28FCC49C",
                "C1090B1606F9BC9293BAE8BFC3CF12C3061EE5E9"
            };

        public static readonly string IntelSmartConnectHash = "5CC4A7D43138BF8FC86CA9107E9753B0228EBDD6";
        public static readonly string IntelConnectCenterHash = "4AB584BBF4C1A1E6DE0CF085583E8EC8EF4C36C7";
        public static readonly string IntelWidiCertificateSubjectCNv3 = "Intel Corporation";
        public static readonly string IntelWidiCertificateSubjectCNv4 = "Intel Wireless Display";
        public static readonly string IntelSmartConnectCertificateSubjectCNv4 = "Intel(R) Smart Connect software";
        public static readonly string IntelSmartConnectCertificateSubjectCNv5 = "Intel CASE";
        #endregion

        #region Definitions
        /// <summary>
        /// Contains information about a file that is being verified using the function WinVerifyTrust.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO : IDisposable
        {
            /// <summary>
            /// The size, in bytes, of this structure.
            /// </summary>
            public UInt32 CbStruct;

            /// <summary>
            /// A pointer to a constant null-terminated Unicode string of a file name to be verified.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string PcwszFilePath;

            /// <summary>
            /// A pointer to an open handle to the file to be verified, with read and write access to the file handle.
            /// Note that the WinVerifyTrust function does not close the handle. The calling function must close the 
            /// handle when it is no longer needed.  This member is optional and can be NULL.
            /// </summary>
            /// <remarks>
            /// <para>
            /// There are several other issues to consider related to using read and write access for hFile. These issues are documented with the 
            /// MinCrypt.dll (WinTrust) group of methods, see Remarks in the CryptCATAdminAcquireContext method for more information.
            /// </para>
            /// <para>
            /// If the hFile handle is NULL, the WinVerifyTrust function will find the file name by using the pcwszFilePath member. 
            /// WinVerifyTrust will not attempt to open a file if both members are NULL.
            /// </para>
            /// <para>
            /// If the calling application is verifying the identity of a specific file, a good practice is to provide both 
            /// the file handle and the file path name, if possible, in order to ensure the identity of the file against path 
            /// name remapping tricks against NTFS junction points, mapped drives, and other methods. 
            /// </para>
            /// </remarks>
            public IntPtr HFile;

            /// <summary>
            /// A pointer to a GUID that represents the known subject type to be verified.  This member is optional and can be NULL.
            /// </summary>
            public IntPtr PgKnownSubject;

            /// <summary>
            /// This method releases all resource used by the current instance of
            /// the <see cref="T:WINTRUST_FILE_INFO" /> class.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.PgKnownSubject)
                {
                    Marshal.DestroyStructure(this.PgKnownSubject, typeof(Guid));
                    Marshal.FreeHGlobal(this.PgKnownSubject);
                }
            }
        }

        /// <summary>
        /// Contains information that the function uses to perform the trust verification action specified by 
        /// the WINTRUST_ACTION_GENERIC_VERIFY_V2 policy provider. This structure is passed as the pWVTData 
        /// parameter to the WinVerifyTrust function.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA : IDisposable
        {
            /// <summary>
            /// The size, in bytes, of this structure. This member can be used to determine the version of the structure being used.
            /// </summary>
            public UInt32 CbStruct;

            /// <summary>
            /// Pointer to a WINTRUST_POLICY_CALLBACK_DATA structure used for additional data for the policy provider. 
            /// This member is optional and can be set to NULL.
            /// </summary>
            public IntPtr PPolicyCallbackData;

            /// <summary>
            /// A pointer to a WINTRUST_SIP_CLIENT_DATA structure that is used by the SIP dispatch functions. 
            /// The contents of this member are dependent on the trust provider being used. 
            /// This member is optional and can be set to NULL.
            /// </summary>
            public IntPtr PSipClientData;

            /// <summary>
            /// Determines how, and if, an error popup box is to be displayed to the user. It is recommended that 
            /// applications set this member to WTD_UI_NONE. This action ensures that all errors are correctly passed back to the calling application.
            /// </summary>
            public UInt32 DwUiChoice;

            /// <summary>
            /// Determines whether the revocation of the certificate will be checked using the default Crypto API that retrieves 
            /// a CRL from a CDP. This member is typically set to WTD_REVOKE_NONE because revocation checking is specified 
            /// using the DWORD dwProvFlags member. This member must be explicitly set.
            /// </summary>
            public UInt32 FdwRevocationChecks;

            /// <summary>
            /// Specifies the action taken by the WinVerifyTrust function based upon data contained in a subsequent structure. 
            /// It is contained in the UnionInfo member, which can contain one of the following definitions. By definition, UnionInfo 
            /// can only contain one choice value at a time. This member must be explicitly set.
            /// </summary>
            public UInt32 DwUnionChoice;

            /// <summary>
            /// Pointer to a WINTRUST_FILE_INFO structure if only one file needs to be verified. This member is required 
            /// if dwUnionChoice is WTD_CHOICE_FILE.
            /// </summary>
            public IntPtr PFile;

            /// <summary>
            /// Action being taken.
            /// </summary>
            public UInt32 DwStateAction;

            /// <summary>
            /// Handle to the state data. This is normally generated by specifying WTD_STATEACTION_VERIFY for the dwStateAction member.
            /// </summary>
            public IntPtr HWvtStateData;

            /// <summary>
            /// This member is used by secure dialog providers that require UI description or each signature.
            /// </summary>
            public IntPtr PwszUrlReference;

            /// <summary>
            /// This member controls the certificate verification procedure. Setting the bits of dwProvFlags to 
            /// different values may significantly affect the results of this procedure.
            /// </summary>
            public UInt32 DwProvFlags;

            /// <summary>
            /// Determines whether the action performed is an interactive operation or a background operation. This member must be set.
            /// </summary>
            public UInt32 DwUiContext;

            /// <summary>
            /// This method releases all resource used by the current instance of the <see cref="T:WINTRUST_DATA" /> class.
            /// </summary>
            public void Dispose()
            {
                // PFile is only allocated for the file choice, so it is only freed for that
                // choice.
                if (WTD_CHOICE_FILE == this.DwUnionChoice)
                {
                    WINTRUST_FILE_INFO fileInfo = (WINTRUST_FILE_INFO)Marshal.PtrToStructure(this.PFile, typeof(WINTRUST_FILE_INFO));
                    fileInfo.Dispose();

                    Marshal.DestroyStructure(this.PFile, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(this.PFile);
                }
            }
        }

        private static class NativeMethods
        {
            /// <summary>
            /// The WinVerifyTrust function uses the specified provider to verify which actions are
            /// to be taken for regardless of the trust provider.
            /// </summary>
            /// <param name="hWnd">
            /// Pointer to a HWND structure that contains the handle of the caller's window, or 0 
            /// to indicate that there is no parent window. If there is no parent window, operations 
            /// such as verifying a certificate chain will be performed without required user interaction.
            /// </param>
            /// <param name="pgActionID">
            /// A pointer to a GUID structure that contains the identifier of the action to perform. 
            /// This identifier must be supported by the trust provider that handles this action.
            /// </param>
            /// <param name="pWVTData">
            /// A pointer to a structure that contains information that the trust provider uses to 
            /// retrieve information pertinent to making a trust (validation) decision on an object.
            /// </param>
            /// <returns>
            /// 0 if the object is trusted. Otherwise, it returns an error code defined in Trust.h 
            /// and winerror.h, or the error returned by the trust provider.
            /// </returns>
            [DllImport("Wintrust.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern UInt32 WinVerifyTrust(
                IntPtr hWnd,
                IntPtr pgActionID,
                IntPtr pWVTData);
        }

        /// <summary>
        /// Unique verification type.
        /// </summary>
        // DEFINE_GUID(WINTRUST_ACTION_GENERIC_VERIFY_V2,0x00AAC56B,0xCD44,0x11d0,0x8C,0xC2,0x00,0xC0,0x4F,0xC2,0x95,0xEE);
        private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00aac56b-cd44-11d0-8cc2-00c04fc295ee}");

        /// <summary>
        /// Revocation check the whole chain.
        /// </summary>
        private const UInt32 WTD_REVOCATION_CHECK_END_CERT = 0x00000020;
        /// <summary>
        /// Replaces the end-certificate flag, not ORs with it, when revocation checking is
        /// requested.
        /// </summary>
        private const UInt32 WTD_REVOCATION_CHECK_CHAIN = 0x00000040;
        /// <summary>
        /// Limits CRL and AIA retrieval to the local URL cache, so the default check does not go to
        /// the network.
        /// </summary>
        private const UInt32 WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000; // affects CRL retrieval and AIA retrieval


        /// <summary>
        /// The verification action is an action other than starting or stopping the verification process.
        /// </summary>
        private const UInt32 WTD_STATEACTION_IGNORE = 0x00000000;

        /// <summary>
        /// Disables all Authenticode user interface.
        /// </summary>
        private const UInt32 WTD_UI_NONE = 2;

        /// <summary>
        /// Used when performing an action that performs an in-place execution of a file.
        /// </summary>
        private const UInt32 WTD_UICONTEXT_EXECUTE = 0;

        /// <summary>
        /// Use the file referenced by the WINTRUST_FILE_INFO structure.
        /// </summary>
        private const UInt32 WTD_CHOICE_FILE = 1;

        /// <summary>
        /// Used only with the revocation check, so the default call leaves whole-chain revocation
        /// off.
        /// </summary>
        private const uint WTD_REVOKE_NONE = 0x00000000;
        private const uint WTD_REVOKE_WHOLECHAIN = 0x00000001;

        /// <summary>
        /// Shaped for a thread start delegate taking an object; the bool result is discarded.
        /// </summary>
        private static void VerifyFileTrustWithCrlCheckThread(object fileNameAsObject)
        {
            Authenticode.VerifyFileTrust(fileNameAsObject as string, /*withRevocationCheck */true);
        }

        public static bool VerifyFileTrust(string fileName)
        {
            return Authenticode.VerifyFileTrust(fileName, /*withRevocationCheck*/false);
        }

        /// <summary>
        /// True only when WinVerifyTrust returns 0. Any exception during marshalling or the call
        /// also yields false rather than propagating. Null or empty names throw before that.
        /// </summary>
        public static bool VerifyFileTrust(string fileName, bool checkRevocation)
        {
            // Validate incoming arguments.
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException();
            }

            // Environment variables such as %ProgramFiles% are expanded before the path is handed
            // to native code.
            string fullFilePath = System.Environment.ExpandEnvironmentVariables(fileName);

            IntPtr pgActionID = IntPtr.Zero;
            IntPtr pWinTrustData = IntPtr.Zero;
            WINTRUST_DATA winTrustData = new WINTRUST_DATA();

            try
            {
                //
                // Allocate the structures on the heap so they can be passed to the unmanaged code.
                //
                pgActionID = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                pWinTrustData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));

                WINTRUST_FILE_INFO winTrustFileInfo = new WINTRUST_FILE_INFO
                {
                    PcwszFilePath = fullFilePath,
                    PgKnownSubject = IntPtr.Zero,
                    HFile = IntPtr.Zero,
                    CbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))
                };

                winTrustData = new WINTRUST_DATA
                {
                    CbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    DwProvFlags = WTD_REVOCATION_CHECK_END_CERT | WTD_CACHE_ONLY_URL_RETRIEVAL,
                    DwStateAction = WTD_STATEACTION_IGNORE,
                    DwUiChoice = WTD_UI_NONE,
                    DwUiContext = WTD_UICONTEXT_EXECUTE,
                    DwUnionChoice = WTD_CHOICE_FILE,
                    FdwRevocationChecks = WTD_REVOKE_NONE,
                    HWvtStateData = IntPtr.Zero,
                    PFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))),
                    PPolicyCallbackData = IntPtr.Zero,
                    PSipClientData = IntPtr.Zero,
                    PwszUrlReference = IntPtr.Zero
                };

                if (checkRevocation)
                {
                    winTrustData.DwProvFlags = WTD_REVOCATION_CHECK_CHAIN;
                    winTrustData.FdwRevocationChecks = WTD_REVOKE_WHOLECHAIN;
                }

                //
                // Marshall the managed structures to unmanaged memory.
                //
                Marshal.StructureToPtr(winTrustFileInfo, winTrustData.PFile, false);
                // fDeleteOld true here asks the marshaller to destroy contents of freshly
                // allocated, uninitialised memory.
                Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, pgActionID, true);
                Marshal.StructureToPtr(winTrustData, pWinTrustData, true);

                // Call WinVerifyTrust to validate the file.
                uint result = NativeMethods.WinVerifyTrust(IntPtr.Zero, pgActionID, pWinTrustData);
                // Any nonzero status, including untrusted root, expired or unsigned, is treated as
                // not trusted.
                return result == 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                winTrustData.Dispose();

                if (IntPtr.Zero != pgActionID)
                {
                    Marshal.FreeHGlobal(pgActionID);
                }

                if (IntPtr.Zero != pWinTrustData)
                {
                    Marshal.FreeHGlobal(pWinTrustData);
                }
            }
        }

        /// <summary>
        /// Never throws for a missing file. FileExist distinguishes absent files from present but
        /// unsigned ones, and IsSign stays false unless trust verification passes.
        /// </summary>
        public static FileCertInfo GetFileSignature(string fileName)
        {
            string fullFilePath = System.Environment.ExpandEnvironmentVariables(fileName);
            var fileCertInfo = new FileCertInfo();
            if (!File.Exists(fullFilePath))
            {
                fileCertInfo.FileExist = false;
                return fileCertInfo;
            }

            fileCertInfo.FileExist = true;
            try
            {
                // Uses the variant without revocation checking, so only cached URL data is
                // consulted.
                if (Authenticode.VerifyFileTrust(fullFilePath))
                {
                    fileCertInfo.IsSign = true;
                    var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(fullFilePath));

                    fileCertInfo.Subject = cert.Subject;
                    fileCertInfo.SubjectThumbprint = cert.Thumbprint;
                    // Fills RootThumbprint and the offline flag as side effects; its return value
                    // is ignored.
                    Authenticode.X509Chain(cert, fileCertInfo);
                    fileCertInfo.CN = cert.GetNameInfo(X509NameType.SimpleName, false);
                    // Null if the file cannot be read, leaving a signed record with no hash.
                    fileCertInfo.FileHash = GetFileHash(fullFilePath);
                }
            }
            catch
            {
                // A failure after IsSign was set resets it, but fields already assigned stay
                // populated.
                fileCertInfo.IsSign = false;
            }

            return fileCertInfo;
        }

        private static string GetFileHash(string fileName)
        {
            try
            {
                // A 1 MiB buffer reduces read calls while hashing large binaries.
                using (var reader = new BufferedStream(File.OpenRead(fileName), 1024 * 1024))
                {
                    var sha = new SHA256Managed();
                    byte[] checksum = sha.ComputeHash(reader);
                    // Hex bytes joined by dashes, for example "0A-1B-...", 95 characters for
                    // SHA-256.
                    return BitConverter.ToString(checksum);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the chain build result. The last chain element is taken as the root even when
        /// the build failed.
        /// </summary>
        private static bool X509Chain(X509Certificate2 cert, FileCertInfo fileCertInfo)
        {
            var chain = new X509Chain(true) { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
            bool chainStatus = chain.Build(cert);
            X509ChainStatus[] builtChainStatus = chain.ChainStatus;

            if (chainStatus == false)
            {
                // Replaces the chain with a new, unbuilt one. Its ChainElements is then empty, so
                // the root lookup below throws and RootThumbprint is set to null.
                if (chain.ChainStatus.Any(status => status.Status == X509ChainStatusFlags.PartialChain))
                {
                    chain = new X509Chain(false) { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
                }
            }

            try
            {
                fileCertInfo.RootThumbprint = chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint;
            }
            catch
            {
                fileCertInfo.RootThumbprint = null;
            }

            if (chainStatus == false)
            {
                var thisCouldBeBecauseThereIsNoNetwork = true;

                // Reads the statuses of the chain that was built, not of its replacement.
                foreach (X509ChainStatus x509ChainStatus in builtChainStatus)
                {
                    // Any status other than a partial chain or NoError means a real validation
                    // fault, so the offline excuse is dropped.
                    if (
                        x509ChainStatus.Status != X509ChainStatusFlags.PartialChain &&
                        x509ChainStatus.Status != X509ChainStatusFlags.NoError
                        )
                    {
                        thisCouldBeBecauseThereIsNoNetwork = false;
                    }
                }

                fileCertInfo.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat =
                    thisCouldBeBecauseThereIsNoNetwork;
            }

            chain.Reset();
            return chainStatus;
        }
        #endregion

        /// <summary>
        /// Compares the leaf signer's certificate thumbprint, not the root's, despite the name.
        /// </summary>
        public static bool VerifyFileSignatureRootHash(string fileName, string hash)
        {
            return VerifyFileSignatureRootHash(fileName, new List<string>(){hash});
        }

        public static bool VerifyFileSignatureRootHash(string fileName, List<string> hashList)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException();

            // Throws if the file is missing or unsigned; callers must handle that.
            var fileCert = X509Certificate.CreateFromSignedFile(fileName);
            string hashString = fileCert.GetCertHashString();

            foreach (string hash in hashList)
            {
                if (string.Equals(hash, hashString, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
