/*
 * Scales WinForms tool strips, menus, image lists, images, sizes, integers and list view columns
 * by one display factor, and loads image resources made for each scale. The factor is a static
 * field that InitializeScale fills once from the first control it is given. Most public methods
 * call it first, but GetIconForSize only reads the factor and throws if it was never set. The
 * resize methods change nothing unless the factor is above 1, while the resource lookup also uses
 * factors below 1 to pick a file.
 */
#pragma warning disable 1591

namespace App.ImageScaling
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using System.Drawing;
    
    internal class DpiScaler
    {
        /// <summary>
        /// Display factor shared by every method, as a multiple of 96 DPI in steps of 0.25; 0 means
        /// it has not been computed yet.
        /// </summary>
        private static double scale;
        
        internal static void InitializeScale(global::System.Windows.Forms.Control control)
        {
            // Computed only once, so the first control passed in decides the factor for the rest
            // of the process, even if later controls are on another display.
            if (scale == 0.00d)
            {
                using (global::System.Drawing.Graphics graphics = control.CreateGraphics())
                {
                    // Takes the larger axis DPI as a percentage of 96, truncates it, then rounds
                    // down to a multiple of 25 through integer division: 144 DPI gives 150 and
                    // 1.5, 120 gives 125 and 1.25, and 110 gives 114, then 100 and 1.0.
                    scale = (int)global::System.Math.Floor(global::System.Math.Max(graphics.DpiX, graphics.DpiY) / 96.00d * 100.00d) / 25 * 25 / 100.00d;
                }
            }
        }
        
        internal static void ScaleToolStrip(global::System.Windows.Forms.ToolStrip toolStrip)
        {
            InitializeScale(toolStrip);
            // Each call multiplies the current ImageScalingSize again, so apply it only once per
            // strip.
            if (scale > 1.00d)
            {
                int width = (int)(toolStrip.ImageScalingSize.Width * scale);
                int height = (int)(toolStrip.ImageScalingSize.Height * scale);
                toolStrip.ImageScalingSize = new global::System.Drawing.Size(width, height);
                toolStrip.AutoSize = false;
            }
        }
        
        internal static void ScaleContextMenu(global::System.Windows.Forms.ContextMenuStrip menu)
        {
            InitializeScale(menu);
            if (scale > 1.00d)
            {
                int width = (int)(menu.ImageScalingSize.Width * scale);
                int height = (int)(menu.ImageScalingSize.Height * scale);
                menu.ImageScalingSize = new global::System.Drawing.Size(width, height);
            }
        }
        
        internal static void ScaleImageList(global::System.Windows.Forms.ImageList imageList, global::System.Windows.Forms.Control control)
        {
            InitializeScale(control);
            if (scale > 1.00d)
            {
                int width = (int)(imageList.ImageSize.Width * scale);
                // Each side is capped at 255: a 200-pixel side at factor 1.5 would be 300 and
                // becomes 255.
                if (width >= 256) width = 255;
                int height = (int)(imageList.ImageSize.Height * scale);
                if (height >= 256) height = 255;
                imageList.ImageSize = new global::System.Drawing.Size(width, height);
            }
        }
        
        internal static global::System.Drawing.Image ScaleImage(global::System.Drawing.Image image, global::System.Windows.Forms.Control control)
        {
            InitializeScale(control);
            // When scaled, the result is a new bitmap owned by the caller; at factor 1 or below
            // the input image itself is returned.
            if (scale > 1.00d)
            {
                int width = (int)(image.Width * scale);
                if (width >= 256) width = 255;
                int height = (int)(image.Height * scale);
                if (height >= 256) height = 255;
                return new global::System.Drawing.Bitmap(image, new global::System.Drawing.Size(width, height));
            }
            return image;
        }
        
        internal static global::System.Drawing.Size ScaleSize(global::System.Drawing.Size size, global::System.Windows.Forms.Control control)
        {
            InitializeScale(control);
            if (scale > 1.00d)
            {
                int width = (int)(size.Width * scale);
                int height = (int)(size.Height * scale);
                return new global::System.Drawing.Size(width, height);
            }
            return size;
        }
        
        internal static int ScaleInt(int value, global::System.Windows.Forms.Control control)
        {
            InitializeScale(control);
            if (scale > 1.00d)
            {
                return (int)(value * scale);
            }
            return value;
        }
        
        private static global::System.Drawing.Image LoadScaledResource(string scalePercent, string fileName)
        {
            // Percentage 100 reads the default resource set, keyed by the file name with its last
            // extension removed, so "open.png" looks up "open".
            if (scalePercent == "100")
            {
                return (global::System.Drawing.Bitmap)CloudClient.Properties.Resources.ResourceStore.GetObject(fileName.Substring(0, fileName.LastIndexOf(".")));
            }
            // Other percentages read an embedded resource whose name joins the prefix, the
            // percentage and the file name, so 150 and "open.png" give
            // "CloudClient.Resources150.open.png"; a missing resource yields null.
            scalePercent = "CloudClient.Resources" + scalePercent + ".";
            global::System.IO.Stream stream = global::System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(scalePercent + fileName);
            if (stream != null)
            {
                return global::System.Drawing.Image.FromStream(stream);
            }
            return null;
        }
        
        private static global::System.Drawing.Image FindScaledResource(double scaleFactor, string fileName)
        {
            // Tries the exact percentage first, then larger steps of 25 up to 200, then smaller
            // steps down to 75; for 1.25 the order is 125, 150, 175, 200, 100, 75, and null is
            // returned if none exists.
            scaleFactor = (int)(scaleFactor * 100.00d);
            global::System.Drawing.Image image = LoadScaledResource(scaleFactor.ToString(), fileName);
            int percent = (int)scaleFactor;
            while (image == null)
            {
                if (percent >= 200) break;
                percent += 25;
                image = LoadScaledResource(percent.ToString(), fileName);
            }
            percent = (int)scaleFactor;
            while (image == null)
            {
                if (percent <= 99) break;
                percent -= 25;
                image = LoadScaledResource(percent.ToString(), fileName);
            }
            return image;
        }
        
        internal static global::System.Drawing.Image GetScaledImage(string fileName, int size, global::System.Windows.Forms.Control control, global::System.Drawing.Image fallback = null)
        {
            InitializeScale(control);
            // At factor 1, a supplied fallback is returned without reading any resource.
            if (scale == 1.00d && fallback != null)
            {
                return fallback;
            }
            else
            {
                global::System.Drawing.Image image = FindScaledResource(scale, fileName);
                // The target width is the logical size times the factor, so 16 at 1.5 gives 24. A
                // loaded image of another width is resized with its aspect ratio kept and the
                // loaded copy is disposed; otherwise the loaded image, or the fallback, is
                // returned.
                int width = (int)(size * scale);
                if (image != null && image.Width != width)
                {
                    global::System.Drawing.Image resized = ResizeImage(image, width);
                    image.Dispose();
                    return resized;
                }
                else
                {
                    return image ?? fallback;
                }
            }
        }
        
        internal static global::System.Drawing.Image GetIconForSize(global::CloudSearch.CloudDrive2 drive, int size)
        {
            // Requires an earlier call that set the factor, because this method does not
            // initialize it itself.
            if (scale == 0.00d)
            {
                throw new global::System.Exception("DPI Scale not initialized");
            }
            // Picks the drive image by scaled pixel size: 16 or less uses the small thumbnail, 32
            // the large thumbnail, 48 the preview; 17 to 31 is resized from the large thumbnail,
            // and 33 to 47 or above 48 from the preview. Size 16 at 1.25 gives 20, so the large
            // thumbnail is drawn at 20 by 20.
            int pixels = (int)(size * scale);
            if (pixels <= 16)
            {
                return drive.GetThumbnail();
            }
            else if (pixels < 32)
            {
                return ResizeImage(drive.GetThumbnailLarge(), pixels, pixels);
            }
            else if (pixels == 32)
            {
                return drive.GetThumbnailLarge();
            }
            else if (pixels > 32 && pixels < 48)
            {
                return ResizeImage(drive.GetPreviewImage(), pixels, pixels);
            }
            else if (pixels == 48)
            {
                return drive.GetPreviewImage();
            }
            else
            {
                return ResizeImage(drive.GetPreviewImage(), pixels, pixels);
            }
        }
        
        /// <summary>
        /// Draws into a new bitmap with high-quality bicubic interpolation and does not dispose the
        /// source. Height 0 keeps the aspect ratio with integer math, so 32 by 16 resized to width
        /// 24 becomes 24 by 12.
        /// </summary>
        private static global::System.Drawing.Image ResizeImage(global::System.Drawing.Image image, int width, int height = 0)
        {
            if (height == 0)
            {
                height = image.Height * width / image.Width;
            }
            global::System.Drawing.Bitmap bitmap = new global::System.Drawing.Bitmap(width, height);
            using (global::System.Drawing.Graphics graphics = global::System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = global::System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.InterpolationMode = global::System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = global::System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.DrawImage(image, new global::System.Drawing.Rectangle(0, 0, width, height));
            }
            return bitmap;
        }
        
        internal static void ScaleListViewColumns(global::System.Windows.Forms.ListView listView)
        {
            InitializeScale(listView);
            foreach (global::System.Windows.Forms.ColumnHeader h in listView.Columns)
            {
                // Unlike the other methods, this runs at any factor, including below 1. A changed
                // width is then cut by a tenth, so 100 at 1.5 becomes 150 and then 135, while at
                // 1.0 the widths stay as they are.
                int width = (int)(scale * h.Width);
                if (width != h.Width) h.Width = width - (int)(width * 0.10f);
            }
        }
    }
}

#pragma warning restore 1591
