/*
 * Scales an image file to fit a fixed-size canvas while keeping its aspect ratio, drawing it with
 * high-quality settings onto a transparent background and saving the result as PNG.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ValdaTec.Abstract;

namespace ValdaTec.Concrete
{
    public class ImageResizeProvider : IImageResizeProvider
    {
        /// <summary>
        /// Parameters are height then width. The output is always exactly width by height pixels,
        /// with unused area left transparent. It is saved as PNG whatever extension targetFilename
        /// has, and smaller sources are scaled up.
        /// </summary>
        public void ResizeImage(string sourceFilename,string targetFilename, int height, int width)
        {
            int newWidth = width;
            int newHeight = height;

            using (Image img = Image.FromFile(sourceFilename))
            {
                // resize the image based on original aspect ratios.
                int sourceWidth = img.Width;
                int sourceHeight = img.Height;
                
                // assuming horizontal resize.
                double nPercent;
                double nPercentW = (newWidth / (sourceWidth * 1.0));
                double nPercentH = (newHeight / (sourceHeight * 1.0));
                // Using the smaller ratio makes the whole image fit. Example: a 400x200 source
                // into width 100 and height 100 gives ratios 0.25 and 0.5, so 0.25 is used and the
                // drawn image is 100x50.
                nPercent = nPercentW < nPercentH ? nPercentW : nPercentH;

                // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                // value.
                int destHeight = System.Convert.ToInt32(sourceHeight * nPercent);
                int destWidth = System.Convert.ToInt32(sourceWidth * nPercent);

                // determine the placement of the target image.
                int destX = 0;
                // Centres vertically only. In the example, destY is (100 - 50) / 2 = 25, while
                // destX stays 0, so an image limited by height sits at the left edge rather than
                // in the middle.
                int destY = System.Convert.ToInt32(((newHeight - (sourceHeight * nPercent)) / 2));

                // resize into the new graphics object.
                using (Bitmap resizedBmp = new Bitmap(newWidth, newHeight))
                {
                    Graphics newG = Graphics.FromImage(resizedBmp);
                    newG.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    newG.SmoothingMode = SmoothingMode.HighQuality;
                    newG.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    newG.CompositingQuality = CompositingQuality.HighQuality;
                    newG.Clear(Color.Transparent);
                    
                    newG.DrawImage(img, destX, destY, destWidth, destHeight);
                    
                    resizedBmp.Save(targetFilename, ImageFormat.Png);
                }
            }            
        }
    }
}
