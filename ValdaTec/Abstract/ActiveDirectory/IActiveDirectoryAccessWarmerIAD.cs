/*
 * Declares a single parameterless Warm operation that returns nothing.
 */
namespace ValdaTec.Abstract.ActiveDirectory
{
    public interface IActiveDirectoryAccessWarmer
    {
        void Warm();        
    }
}
