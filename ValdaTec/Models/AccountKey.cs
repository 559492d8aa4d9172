/*
 * Holds an account key only in an encrypted, byte-masked form and recovers or hashes it on demand.
 * The string constructor encrypts the plain key with the provider, takes the UTF-8 bytes of the
 * result and XORs each byte with 210 before storing it. GetKey undoes those two steps in reverse
 * order, and Render hashes the recovered key with SHA-256. Value exposes the stored bytes, and the
 * byte-array constructor accepts them back unchanged.
 */
using System;
using System.Linq;
using System.Text;
using ValdaTec.Abstract.Crypto;
using System.Diagnostics.CodeAnalysis;



namespace ValdaTec.Models
{
    public class AccountKey
    {
        private readonly ISymmetricEncryptionProvider encryptionProvider;
        private readonly IDataHasher dataHasher;
        private readonly byte[] value;

        public AccountKey(ISymmetricEncryptionProvider encryptionProvider, IDataHasher dataHasher, string value)
            :this(encryptionProvider, dataHasher, PrepareToStore(encryptionProvider, value))
        {
        }

        /// <summary>
        /// Takes bytes already in stored form, such as an earlier Value, and rejects null or empty
        /// arrays.
        /// </summary>
        public AccountKey(ISymmetricEncryptionProvider encryptionProvider, IDataHasher dataHasher, byte[] value)
        {
            if (encryptionProvider == null)
                throw new ArgumentNullException(nameof(encryptionProvider));
            if (dataHasher == null)
                throw new ArgumentNullException(nameof(dataHasher));
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (!value.Any())
                throw new ArgumentException(nameof(value));

            this.encryptionProvider = encryptionProvider;
            this.dataHasher = dataHasher;
            this.value = value;
        }

        public byte[] Value => value;

        /// <summary>
        /// Computes the hashed value of this key. This is fast, though it has to decrypt the key first.
        /// </summary>
        public byte[] Render()
        {
            return dataHasher.calcSHA256Hash(GetKey());
        }

        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public string GetKey()
        {
            // XOR with the same constant is its own inverse, so a stored byte 0x93 turns back into
            // 0x41 before the UTF-8 decode and decryption.
            return encryptionProvider.DecryptString(Encoding.UTF8.GetString(value.Select(x => ((byte) (x ^ 210))).ToArray()));
        }

        private static byte[] PrepareToStore(ISymmetricEncryptionProvider encryptionProvider, 
            string value)
        {
            if (encryptionProvider == null)
                throw new ArgumentNullException(nameof(encryptionProvider));
            if (value == null) 
                throw new ArgumentNullException(nameof(value));
            // Keys made only of whitespace are rejected, as well as empty ones.
            if (value.Trim() == String.Empty) 
                throw new ArgumentException(nameof(value));

            return Encoding.UTF8.GetBytes(encryptionProvider.EncryptString(value))
                .Select(Xf)
                .ToArray();
        }

        /// <summary>
        /// Any byte XOR 210 stays within 0 to 255, so the conversion back to byte cannot fail.
        /// </summary>
        private static byte Xf(byte value)
        {
            return Convert.ToByte(value ^ 210);
        }
    }
}
