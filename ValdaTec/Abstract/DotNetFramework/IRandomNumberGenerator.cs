/*
 * Next takes a lower and an upper bound, as System.Random.Next does.
 */
namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IRandomNumberGenerator
    {
        int Next(int minValue, int maxValue);
    }
}
