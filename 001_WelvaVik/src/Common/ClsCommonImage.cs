/*
 * Turns a System.Drawing bitmap into a frozen WPF BitmapImage by encoding it as PNG into memory
 * and decoding it from there.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace Common
{
    public static class ClsCommonImage
    {
        /// <summary>
        /// A BitmapImage of the bitmap; null for null.
        /// </summary>
        public static BitmapImage ToBitmapImage(Bitmap bitmap)
        {
            if (bitmap == null)
                return null;

            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                // Save leaves the position at the end, so the stream is rewound before it is
                // decoded.
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image stays usable after
                // the using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the image read-only and usable from any thread.
                image.Freeze();
                return image;
            }
        }
    }
}
