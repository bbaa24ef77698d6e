/*
 * Checks the two ways FileCertInfo records are compared: strict equality on subject, signed flag
 * and root thumbprint, and a partial match that also copies leaf thumbprint, hash and root into
 * the record passed in. The partial match excuses a missing root only on the side flagged as
 * offline, and then requires the leaf thumbprint and hash to agree.
 */
using Intel.SBA.Security.Authenticode;
using Xunit;

namespace Intel.SBA.Tests
{
    public class FileCertInfoTests
    {
        /// <summary>
        /// Every record is signed with subject CN=A; only the root, leaf thumbprint, hash and
        /// offline flag vary.
        /// </summary>
        private static FileCertInfo Record(string root, string thumbprint = null, string hash = null, bool offline = false)
        {
            return new FileCertInfo { Subject = "CN=A", IsSign = true, RootThumbprint = root, SubjectThumbprint = thumbprint, FileHash = hash, RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat = offline };
        }

        [Fact]
        public void IsSignatureEqualComparesSubjectSignedFlagAndRoot()
        {
            // Leaf thumbprint and hash play no part in strict equality.
            Assert.True(Record("R").IsSignatureEqual(Record("R", "S", "H")));
            Assert.False(Record("R").IsSignatureEqual(Record("X")));
            // Same subject and root but not signed, so unequal.
            Assert.False(Record("R").IsSignatureEqual(new FileCertInfo { Subject = "CN=A", RootThumbprint = "R" }));
            Assert.False(Record("R").IsSignatureEqual(null));
        }

        [Fact]
        public void IsSignaturePartiallyEqualAndUpdateFillsTheArgumentAndFallsBackToLeafAndHash()
        {
            FileCertInfo bare = Record("R");
            // The argument has no leaf thumbprint or hash, so it gets the caller's.
            Assert.True(Record("R", "S", "H").IsSignaturePartiallyEqualAndUpdate(bare));
            Assert.Equal("S", bare.SubjectThumbprint);
            Assert.Equal("H", bare.FileHash);

            // A record that lost its root while offline gets the caller's root and drops the
            // offline flag.
            FileCertInfo offline = Record(null, "S", "H", offline: true);
            Assert.True(Record("R", "S", "H").IsSignaturePartiallyEqualAndUpdate(offline));
            Assert.Equal("R", offline.RootThumbprint);
            Assert.False(offline.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat);

            // When the caller is the one missing its root offline, leaf thumbprint and hash
            // decide, so a different hash fails.
            Assert.True(Record(null, "S", "H", offline: true).IsSignaturePartiallyEqualAndUpdate(Record("R", "S", "H")));
            Assert.False(Record(null, "S", "H", offline: true).IsSignaturePartiallyEqualAndUpdate(Record("R", "S", "other")));
            // Without the offline flag, a missing root is not excused.
            Assert.False(Record(null, "S", "H").IsSignaturePartiallyEqualAndUpdate(Record("R", "S", "H")));
        }
    }
}
