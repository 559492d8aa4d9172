using System.Security.Cryptography;
using System.Text;
using ValdaTec.Abstract.Crypto;

namespace ValdaTec.Concrete.Crypto
{
    /// <summary>
    /// MD5 / SHA-256 digests; strings are hashed as UTF-8 and hex output is lowercase.
    /// </summary>
    public class DataHasher : IDataHasher
    {
        public string calcMD5HashHex(string input)
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }
        }

        public string calcSHA256HashHex(string input)
        {
            return ToHex(calcSHA256Hash(input));
        }

        public string calcSHA256HashHex(byte[] input)
        {
            using (var sha256 = SHA256.Create())
            {
                return ToHex(sha256.ComputeHash(input));
            }
        }

        public byte[] calcSHA256Hash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
        }

        private static string ToHex(byte[] hash)
        {
            var builder = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
