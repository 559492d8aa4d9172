/*
 * Declares resizing an image file into a target file. height comes before width, the reverse of
 * the Size(width, height) order.
 */
namespace ValdaTec.Abstract
{
    public interface IImageResizeProvider
    {
        void ResizeImage(string sourceFilename, string targetFilename, int height, int width);
    }
}
