/*
 * Declares reading an image file's System.Drawing Size and ImageFormat by filename.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace ValdaTec.Abstract
{
    public interface IImageQueryProvider
    {
        Size GetSize(string filename);
        ImageFormat GetFormat(string filename);
    }
}
