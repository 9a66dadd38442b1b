// SenseLib replacement (stubs/): the maker's library cannot be had; written from what MainWindow calls.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SenseLib.Utils.FrameOperations
{
    public static class Convert
    {
        /// <summary>
        /// A bitmap of the given format; a BGR buffer (3 bytes a pixel) given with Bgra32 is widened to
        /// 4 bytes a pixel, opaque.
        /// </summary>
        public static WriteableBitmap BytesToBitmap(byte[] bytes, int width, int height, PixelFormat format)
        {
            if (format == PixelFormats.Bgra32 && bytes.Length == width * height * 3)
            {
                byte[] wide = new byte[width * height * 4];
                for (int i = 0, j = 0; i < bytes.Length; i += 3, j += 4)
                {
                    wide[j] = bytes[i];
                    wide[j + 1] = bytes[i + 1];
                    wide[j + 2] = bytes[i + 2];
                    wide[j + 3] = 255;
                }
                bytes = wide;
            }

            WriteableBitmap bitmap = new WriteableBitmap(width, height, 96, 96, format, null);
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), bytes, width * ((format.BitsPerPixel + 7) / 8), 0);

            return bitmap;
        }
    }
}
