/*
 * Checks the Authenticode helpers against files signed at test time: trust verification, the
 * signature record for signed, unsigned and missing files, the excuse for a chain whose root can't
 * be reached, root-thumbprint matching, and the form of the built-in thumbprint list. Signed files
 * come from TestFiles, which signs a copy of a built assembly with openssl and osslsigncode, so
 * each test works with its own keys and certificates. The last test asserts that no internet is
 * reported, so its result depends on the machine's network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Intel.SBA.Security.Authenticode;
using Xunit;

namespace Intel.SBA.Tests
{
    public class AuthenticodeTests
    {
        [Fact]
        public void VerifyFileTrustAcceptsOnlySignedFiles()
        {
            Assert.True(Authenticode.VerifyFileTrust(TestFiles.Signed("trusted.dll")));
            Assert.False(Authenticode.VerifyFileTrust(TestFiles.Unsigned("untrusted.dll")));
            // An empty path throws instead of giving false.
            Assert.Throws<ArgumentException>(() => Authenticode.VerifyFileTrust(""));
        }

        [Fact]
        public void GetFileSignatureDescribesSignedUnsignedAndMissingFiles()
        {
            string file = TestFiles.Signed("record.dll");
            FileCertInfo info = Authenticode.GetFileSignature(file);
            Assert.True(info.FileExist && info.IsSign);
            // The subject lists O before CN, the reverse of the -subj order that TestFiles gives
            // openssl.
            Assert.Equal("O=SBA Tests, CN=record.dll", info.Subject);
            Assert.Equal("record.dll", info.CN);
            Assert.Equal(TestFiles.Thumbprint(file), info.SubjectThumbprint);
            // The certificate is self-signed, so the leaf is its own root and both thumbprints are
            // the same.
            Assert.Equal(info.SubjectThumbprint, info.RootThumbprint);
            Assert.False(info.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat);
            // The hash covers the whole signed file, as SHA-256 in BitConverter's uppercase,
            // hyphen-separated hex.
            Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(file))), info.FileHash);

            FileCertInfo unsigned = Authenticode.GetFileSignature(TestFiles.Unsigned("plain.dll"));
            Assert.True(unsigned.FileExist);
            Assert.False(unsigned.IsSign);
            // A missing file still yields a record, with FileExist false, rather than an
            // exception.
            Assert.False(Authenticode.GetFileSignature(Path.Combine(TestFiles.Folder, "missing.dll")).FileExist);
        }

        [Fact]
        public void OnlyAPartialChainWithoutOtherFaultsIsExcusedAsOffline()
        {
            // The CA's certificate isn't carried in the signature, so the root can't be found;
            // with no other chain fault this counts as an acceptable offline failure.
            FileCertInfo partial = Authenticode.GetFileSignature(TestFiles.Signed("partial.dll", issuedByCa: true));
            Assert.True(partial.IsSign);
            Assert.Null(partial.RootThumbprint);
            Assert.True(partial.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat);

            // An expired leaf adds a second fault, so the missing root is no longer excused.
            FileCertInfo expired = Authenticode.GetFileSignature(TestFiles.Signed("expired.dll", issuedByCa: true, expired: true));
            Assert.Null(expired.RootThumbprint);
            Assert.False(expired.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat);
        }

        [Fact]
        public void VerifyFileSignatureRootHashMatchesTheSignersThumbprint()
        {
            string file = TestFiles.Signed("thumbprint.dll");
            string own = TestFiles.Thumbprint(file);
            string other = TestFiles.Thumbprint(TestFiles.Signed("other.dll"));
            // A lower-case thumbprint still matches, so the comparison ignores case.
            Assert.True(Authenticode.VerifyFileSignatureRootHash(file, own.ToLowerInvariant()));
            Assert.False(Authenticode.VerifyFileSignatureRootHash(file, other));
            // The list overload accepts the file when any entry matches.
            Assert.True(Authenticode.VerifyFileSignatureRootHash(file, new List<string> { other, own }));
            // An unsigned file has no signer certificate to compare, so the call throws.
            Assert.ThrowsAny<Exception>(() => Authenticode.VerifyFileSignatureRootHash(TestFiles.Unsigned("nothumbprint.dll"), own));
        }

        [Fact]
        public void IntelHashEntriesArePlainThumbprints()
        {
            // Each entry must be exactly 40 uppercase hex digits, the form of a SHA-1 thumbprint.
            Assert.All(Authenticode.IntelHash, hash => Assert.Matches("^[0-9A-F]{40}$", hash));
        }

        [Fact]
        public void InternetIsNotAvailableWhenTheProbeNamesDoNotResolve()
        {
            Assert.False(NetworkAccessibility.Instance.IsInternetAvailable());
        }
    }
}
