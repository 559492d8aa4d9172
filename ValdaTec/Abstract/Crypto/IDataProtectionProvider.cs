/*
 * Turns any class-typed value with a parameterless constructor into bytes and back;
 * secondaryEntropy defaults to null.
 */
namespace ValdaTec.Abstract.Crypto
{
    public interface IDataProtectionProvider
    {
        byte[] Encrypt<T>(T data, byte[] secondaryEntropy = null) where T : class, new();
        T Decrypt<T>(byte[] data, byte[] secondaryEntropy = null) where T : class, new();
    }
}
