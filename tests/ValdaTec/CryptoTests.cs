using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using ValdaTec.Concrete.Crypto;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    public class CryptoTests
    {
        public class Secret
        {
            public string Value { get; set; }
        }

        [Fact]
        public void SymmetricEncryptionUsesAFreshIvAndDecryptsInAnotherInstance()
        {
            var first = new SymmetricEncryptionProvider().EncryptString("licence – état");
            var second = new SymmetricEncryptionProvider().EncryptString("licence – état");

            Assert.NotEqual(first, second);
            Assert.Equal("licence – état", new SymmetricEncryptionProvider().DecryptString(first));
        }

        [Fact]
        public void AsymmetricEncryptionForOwnPublicKeyDecryptsDataLargerThanTheRsaBlock()
        {
            var provider = new AsymmetricEncryptionProvider();
            var data = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();

            var encrypted = provider.Encrypt(provider.ExportPublicKeyToPem(), data);

            Assert.Equal(data, provider.Decrypt(encrypted));
        }

        [Fact]
        public void AsymmetricDataEncryptedForAnotherKeyCannotBeDecrypted()
        {
            string otherPem;
            using (var rsa = new RSACryptoServiceProvider(2048))
            using (var writer = new StringWriter())
            {
                new PemWriter(writer).WriteObject(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
                otherPem = writer.ToString();
            }

            var provider = new AsymmetricEncryptionProvider();
            var encrypted = provider.Encrypt(otherPem, Encoding.UTF8.GetBytes("for another server"));

            Assert.ThrowsAny<CryptographicException>(() => provider.Decrypt(encrypted));
        }

        [Fact]
        public void DataProtectionRoundTripsAndNeedsTheSameEntropy()
        {
            var provider = new DataProtectionProvider(new DpapiWrapper());
            var protectedBytes = provider.Encrypt(new Secret { Value = "s3cret" }, new byte[] { 1, 2, 3 });

            Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(protectedBytes));
            Assert.Equal("s3cret", provider.Decrypt<Secret>(protectedBytes, new byte[] { 1, 2, 3 }).Value);
            Assert.ThrowsAny<CryptographicException>(() => provider.Decrypt<Secret>(protectedBytes, new byte[] { 9 }));
        }

        [Fact]
        public void HasherGivesKnownDigestsInLowercaseHex()
        {
            var hasher = new DataHasher();

            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hasher.calcSHA256HashHex("abc"));
            Assert.Equal(hasher.calcSHA256HashHex("abc"), hasher.calcSHA256HashHex(Encoding.UTF8.GetBytes("abc")));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", hasher.calcMD5HashHex("abc"));
        }
    }
}
