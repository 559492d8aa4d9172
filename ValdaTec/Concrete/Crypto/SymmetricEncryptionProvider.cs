using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValdaTec.Abstract.Crypto;

namespace ValdaTec.Concrete.Crypto
{
    /// <summary>
    /// AES-256-CBC encryption of strings with the product's key, shared by every installation so that data
    /// written by one machine (e.g. the license state in AD, the client's cache) can be read by another.
    /// Output is base64 of a random 16-byte IV followed by the ciphertext.
    /// </summary>
    public class SymmetricEncryptionProvider : ISymmetricEncryptionProvider
    {
        private const int IvLength = 16;
        private const string KeyPassphrase = "Garsavia for Active Directory \u2013 shared data key";
        private static readonly byte[] KeySalt = Encoding.UTF8.GetBytes("Garsavia.SymmetricEncryptionProvider.v1");
        private static readonly Lazy<byte[]> Key = new Lazy<byte[]>(DeriveKey);

        public string EncryptString(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));

            using (var aes = CreateAes())
            {
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                    {
                        var plain = Encoding.UTF8.GetBytes(text);
                        cryptoStream.Write(plain, 0, plain.Length);
                        cryptoStream.FlushFinalBlock();
                    }

                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public string DecryptString(string base64)
        {
            if (base64 == null) throw new ArgumentNullException(nameof(base64));

            var raw = Convert.FromBase64String(base64);
            if (raw.Length < IvLength) throw new CryptographicException("Encrypted data is too short.");

            using (var aes = CreateAes())
            {
                var iv = new byte[IvLength];
                Buffer.BlockCopy(raw, 0, iv, 0, IvLength);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(raw, IvLength, raw.Length - IvLength);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Key.Value;
            return aes;
        }

        private static byte[] DeriveKey()
        {
            using (var derive = new Rfc2898DeriveBytes(KeyPassphrase, KeySalt, 10000))
            {
                return derive.GetBytes(32);
            }
        }
    }
}
