/*
 * Declares hash helpers that return either hex text or raw bytes; the SHA-256 hex call accepts
 * string or byte input.
 */
namespace ValdaTec.Abstract.Crypto
{
    public interface IDataHasher
    {
        string calcMD5HashHex(string input);
        string calcSHA256HashHex(string input);
        string calcSHA256HashHex(byte[] input);
        byte[] calcSHA256Hash(string input);
    }
}
