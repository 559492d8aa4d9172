/*
 * Declares one call that takes a machine identifier and returns nothing.
 */
namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    public interface IServerHealthStatusContainerInitializer
    {
        void Run(string machineId);
    }
}
