/*
 * Declares one call that takes x and y integers and returns an int.
 */
namespace ValdaTec.Abstract
{
    public interface IMouseMover
    {
        int Bounce(int x, int y);
    }
}
