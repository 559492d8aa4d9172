/*
 * Declares one parameterless Synchronize call with no return value.
 */
namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Management
{
    public interface IPublicEncryptionKeySynchronizer
    {
        void Synchronize();
    }
}
