/*
 * Records the signature facts that Authenticode.GetFileSignature gathers for one file and compares
 * two such records. An exact match needs equal subject, signed flag and root thumbprint; a partial
 * match also accepts equal leaf thumbprint and file hash when this record's root lookup failed
 * only through partial-chain statuses. IsSignaturePartiallyEqualAndUpdate may write into its
 * argument before comparing.
 */
namespace Intel.SBA.Security.Authenticode
{
    public class FileCertInfo
    {
        #region Properties

        public string Subject { get; set; }
        public string CN { get; set; }
        public string SubjectThumbprint { get; set; }
        public string FileHash { get; set; }
        public string RootThumbprint { get; set; }
        public bool IsSign { get; set; }
        public bool FileExist { get; set; }
        public bool IsCompromised { get; set; }
        public bool RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat { get; set; }
        #endregion

        #region Public methods

        /// <summary>
        /// Two null root thumbprints compare equal, so two unsigned records with the same subject
        /// match.
        /// </summary>
        public bool IsSignatureEqual(FileCertInfo fileCertInfo)
        {
            if (fileCertInfo == null)
            {
                return false;
            }

            return Subject == fileCertInfo.Subject &&
                fileCertInfo.IsSign == IsSign &&
                fileCertInfo.RootThumbprint== RootThumbprint;
        }

        private bool IsSignaturePartiallyEqual(FileCertInfo fileCertInfo)
        {
            if (fileCertInfo == null)
            {
                return false;
            }

            return Subject == fileCertInfo.Subject &&
                fileCertInfo.IsSign == IsSign &&
                (
                (RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat && SubjectThumbprint == fileCertInfo.SubjectThumbprint && FileHash == fileCertInfo.FileHash) ||
                fileCertInfo.RootThumbprint == RootThumbprint
                );
        }

        public bool IsSignaturePartiallyEqualAndUpdate(FileCertInfo fileCertInfo)
        {
            // Only when the other record lacks both leaf thumbprint and hash yet matches exactly
            // are they copied from this one, so the later partial check sees them as equal.
            if ((fileCertInfo.FileHash == null && fileCertInfo.SubjectThumbprint == null) && IsSignatureEqual(fileCertInfo))
            {
                fileCertInfo.SubjectThumbprint = this.SubjectThumbprint;
                fileCertInfo.FileHash = this.FileHash;
            }

            // Adopts this record's root when only the other one lost its root to a partial chain,
            // then clears that record's flag.
            if (fileCertInfo.RootThumbprint == null && !this.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat && fileCertInfo.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat)
            {
                fileCertInfo.RootThumbprint = this.RootThumbprint;
                fileCertInfo.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat = false;
            }
            return IsSignaturePartiallyEqual(fileCertInfo);
        }
        #endregion
    }
}
