/*
 * Both calls work on strings, and DecryptString's parameter is named as base64 text.
 */
namespace ValdaTec.Abstract.Crypto
{
    public interface ISymmetricEncryptionProvider
    {
        string EncryptString(string text);
        string DecryptString(string base64);
    }
}
