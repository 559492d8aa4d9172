/*
 * Encrypt takes the recipient key as PEM text, while Decrypt takes no key at all.
 */
namespace ValdaTec.Abstract.Crypto
{
    public interface IAsymmetricEncryptionProvider
    {
        string ExportPublicKeyToPem();

        byte[] Encrypt(string pemKey, byte[] data);
        byte[] Decrypt(byte[] data);
    }
}
