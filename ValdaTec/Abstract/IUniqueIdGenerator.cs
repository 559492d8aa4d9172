/*
 * Declares generating new unique id strings in a normal and a short form.
 */
namespace ValdaTec.Abstract
{
    public interface IUniqueIdGenerator
    {
        string NewId();
        string NewShortId();
    }
}
