// Shared by the cloud API stand-ins (compiled into each): a stored image scaled to fit a box, as the image hosts give their
// thumbnails. A JPEG gets 96 dpi in its JFIF header, as GDI+ writes it (libgdiplus leaves it out, and Mono reads that back as 0 dpi).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace StandIns
{
    internal static class Thumbnail
    {
        public static byte[] Scaled(byte[] data, int width, int height, ImageFormat format)
        {
            using (var image = Image.FromStream(new MemoryStream(data)))
            {
                double scale = Math.Min(1, Math.Min((double)width / image.Width, (double)height / image.Height));
                using (var thumb = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                using (var ms = new MemoryStream())
                {
                    thumb.Save(ms, format);
                    byte[] bytes = ms.ToArray();
                    if (format == ImageFormat.Jpeg && bytes[13] == 0) { bytes[13] = 1; bytes[15] = bytes[17] = 96; }
                    return bytes;
                }
            }
        }
    }
}
