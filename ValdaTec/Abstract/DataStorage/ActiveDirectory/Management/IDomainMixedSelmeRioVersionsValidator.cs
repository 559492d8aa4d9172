/*
 * Declares a single parameterless Validate call with no return value.
 */
namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Management
{
    public interface IDomainMixedSelmeRioVersionsValidator
    {
        void Validate();
    }
}
