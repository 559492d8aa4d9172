using System;
using System.IO;
using System.Security.Cryptography;
using ValdaTec.Abstract.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace ValdaTec.Concrete.Crypto
{
    /// <summary>
    /// Public-key encryption between servers. Each machine keeps its own RSA key pair in the machine key store;
    /// its public key is published as PEM so other servers can encrypt data only this machine can read.
    /// Data of any size is encrypted with a random AES-256 key, itself encrypted with RSA-OAEP:
    /// [2-byte big-endian length of the encrypted key][encrypted key][16-byte IV][AES-CBC ciphertext].
    /// </summary>
    public class AsymmetricEncryptionProvider : IAsymmetricEncryptionProvider
    {
        private const string KeyContainerName = "Garsavia for Active Directory Server Key";
        private const int KeySize = 2048;
        private const int IvLength = 16;
        private readonly object syncObject = new object();

        public string ExportPublicKeyToPem()
        {
            RSAParameters publicParameters;
            lock (syncObject)
            {
                using (var rsa = OpenMachineKey())
                {
                    publicParameters = rsa.ExportParameters(false);
                }
            }

            var publicKey = DotNetUtilities.GetRsaPublicKey(publicParameters);
            using (var writer = new StringWriter())
            {
                var pemWriter = new PemWriter(writer);
                pemWriter.WriteObject(publicKey);
                pemWriter.Writer.Flush();
                return writer.ToString();
            }
        }

        public byte[] Encrypt(string pemKey, byte[] data)
        {
            if (string.IsNullOrWhiteSpace(pemKey)) throw new ArgumentNullException(nameof(pemKey));
            if (data == null) throw new ArgumentNullException(nameof(data));

            RsaKeyParameters publicKey;
            using (var reader = new StringReader(pemKey))
            {
                publicKey = new PemReader(reader).ReadObject() as RsaKeyParameters;
            }

            if (publicKey == null) throw new CryptographicException("The PEM text does not hold an RSA public key.");

            using (var aes = CreateAes())
            using (var rsa = new RSACryptoServiceProvider())
            {
                aes.GenerateKey();
                aes.GenerateIV();
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters(publicKey));
                var encryptedKey = rsa.Encrypt(aes.Key, true);

                byte[] cipherText;
                using (var encryptor = aes.CreateEncryptor())
                {
                    cipherText = encryptor.TransformFinalBlock(data, 0, data.Length);
                }

                using (var output = new MemoryStream())
                {
                    output.WriteByte((byte) (encryptedKey.Length >> 8));
                    output.WriteByte((byte) (encryptedKey.Length & 0xFF));
                    output.Write(encryptedKey, 0, encryptedKey.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    output.Write(cipherText, 0, cipherText.Length);
                    return output.ToArray();
                }
            }
        }

        public byte[] Decrypt(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length < 2) throw new CryptographicException("Encrypted data is too short.");

            var keyLength = (data[0] << 8) | data[1];
            var headerLength = 2 + keyLength + IvLength;
            if (data.Length < headerLength) throw new CryptographicException("Encrypted data is too short.");

            var encryptedKey = new byte[keyLength];
            Buffer.BlockCopy(data, 2, encryptedKey, 0, keyLength);
            var iv = new byte[IvLength];
            Buffer.BlockCopy(data, 2 + keyLength, iv, 0, IvLength);

            byte[] key;
            lock (syncObject)
            {
                using (var rsa = OpenMachineKey())
                {
                    key = rsa.Decrypt(encryptedKey, true);
                }
            }

            using (var aes = CreateAes())
            {
                aes.Key = key;
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, headerLength, data.Length - headerLength);
                }
            }
        }

        private static RSACryptoServiceProvider OpenMachineKey()
        {
            var parameters = new CspParameters
            {
                KeyContainerName = KeyContainerName,
                Flags = CspProviderFlags.UseMachineKeyStore
            };

            return new RSACryptoServiceProvider(KeySize, parameters) { PersistKeyInCsp = true };
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
