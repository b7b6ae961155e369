/*
 * Builds one ImageList that holds shell icons per extension key and image thumbnails per file, and
 * maps each to its index in that list. GetIconIndex answers at once with the extension icon. For
 * sizes other than Small it also starts a BackgroundWorker that reads the item's bytes; the
 * completion handler then decodes and scales them with CreateThumbnail, appends the result and
 * raises IconLoaded. Later calls for that item return the thumbnail index instead. Both maps store
 * -1 for failures so the work is not repeated, and SetHost clears the list and both maps together
 * because every stored index is a position in the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Folders;
using FileSystem;
using IconCache;
using Shared.Helpers;
using SizeModel;

namespace ThumbnailCache
{
    class IconCache2
    {
        private Folder folder;
        /// <summary>
        /// Maps an item to its thumbnail index. A value of -1 marks an item whose content could not
        /// be read or decoded, and such an item falls back to its extension icon.
        /// </summary>
        private Dictionary<FileEntry, int> thumbnailIndexes;
        /// <summary>
        /// Maps an extension key to its icon index. A value of -1 marks a key for which no icon was
        /// obtained or added, so the shell is not asked again.
        /// </summary>
        private Dictionary<string, int> iconIndexes;
        /// <summary>
        /// Holds the items whose thumbnail worker is still running, so a repeated request does not
        /// start a second worker.
        /// </summary>
        List<FileEntry> pendingItems;
        private IconSize iconSize;
        public ImageList Images;

        public event IconLoadedHandler IconLoaded;
        public IconCache2(IconSize size)
        {
            iconSize = size;
            Images = new System.Windows.Forms.ImageList();
            Images.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            // Thumbnails are scaled to this same square size, since an ImageList holds images of
            // one size.
            int ImageSize = ShellIconProvider.GetPixelSize(size);
            Images.ImageSize = new Size(ImageSize, ImageSize);
            thumbnailIndexes = new Dictionary<FileEntry, int>();
            iconIndexes = new Dictionary<string, int>();
            pendingItems = new List<FileEntry>();
            // Preloads the icon for the key taken from this path. SetHost clears it again.
            LoadIconFromPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + ".FOLDER");
        }

        /// <summary>
        /// Every stored index points into Images, so the list and both maps are cleared together.
        /// Clearing only one of them would leave indexes pointing at other images.
        /// </summary>
        public void SetHost(Folder paletteStyle)
        {
            Images.Images.Clear();
            thumbnailIndexes.Clear();
            iconIndexes.Clear();
            folder = paletteStyle;
        }

        private uint GetSizeFlag()
        {
            switch (iconSize)
            {
                case IconSize.VeryLarge:
                    return 4;
                case IconSize.Large:
                    return 2;
                case IconSize.Medium:
                    return 0;
                case IconSize.Small:
                    return 1;
                default: return 0;
            }
        }

        public int LoadIconFromPath(string filename)
        {
            // Icons are cached per key, so all files that share a key share one image. An empty
            // key returns -1 without caching anything.
            string key = CommonHelpers.GetFileExtensionSafe(filename);
            if (String.IsNullOrEmpty(key)) return -1;
            if (iconIndexes.ContainsKey(key))
                return iconIndexes[key];
            Icon icon = ShellIconProvider.GetInstance().GetIcon(filename, iconSize);

            if (icon != null)
            {
                lock (this)
                {
                    try
                    {
                        Images.Images.Add(icon);
                    }
                    catch
                    {
                        // If the add throws, -1 is cached for this key, unless another caller has
                        // already stored an index for it.
                        if (iconIndexes.ContainsKey(key))
                            return iconIndexes[key];
                        iconIndexes.Add(key, -1);
                        return -1;
                    }
                    icon.Dispose();
                    // Another caller may have stored this key while the icon was being fetched. In
                    // that case the first stored index is kept and returned.
                    if (iconIndexes.ContainsKey(key))
                        return iconIndexes[key];
                    // The new image is appended at the end, so its index is Count - 1. For
                    // example, with 3 images before the add, the index is 3.
                    iconIndexes.Add(key, Images.Images.Count - 1);
                    return Images.Images.Count - 1;
                }
            }
            // No icon was returned, so -1 is cached to avoid asking the shell again for this key.
            if (iconIndexes.ContainsKey(key))
                return iconIndexes[key];
            else
            {
                iconIndexes.Add(key, -1);
            }
            return -1;
        }

        /// <summary>
        /// Returns the cached thumbnail index if there is one. A cached -1, or the Small size,
        /// falls back to the extension icon. Otherwise the item is marked pending, a worker is
        /// started, and the extension icon is returned until the thumbnail is ready.
        /// </summary>
        public int GetIconIndex(FileEntry item)
        {
            int result = 0;
            if (thumbnailIndexes.ContainsKey(item))
            {
                result = thumbnailIndexes[item];
                if (result == -1)
                    return LoadIconFromPath(item.Name);
                return result;
            }
            if (iconSize == IconSize.Small)
            {
                return LoadIconFromPath(item.Name);
            }
            lock (this)
            {
                // A worker is already running for this item, so only the icon is returned.
                if (pendingItems.Contains(item))
                {
                    return LoadIconFromPath(item.Name);
                }
                pendingItems.Add(item);
            }
            BackgroundWorker backgroundWorker1 = new BackgroundWorker();
            backgroundWorker1.DoWork += LoadThumbnailWork;
            backgroundWorker1.RunWorkerCompleted += LoadThumbnailCompleted;
            // The item is wrapped in an array, which LoadThumbnailWork unpacks.
            object[] data = new object[1];
            data[0] = item;
            backgroundWorker1.RunWorkerAsync(data);
            return LoadIconFromPath(item.Name);
        }
        private void LoadThumbnailWork(object sender, DoWorkEventArgs e)
        {
            FileEntry item = (FileEntry)((object[])e.Argument)[0];
            byte[] buf = null;
            try
            {
                // Any exception while reading is swallowed and leaves buf null, and the completion
                // handler records that as a failed thumbnail.
                buf = item.GetContent();
            }
            catch
            {
            }
            e.Result = new object[] { item, buf };

        }
        /// <summary>
        /// Fits the image inside the target box while keeping its aspect ratio, and centres it on
        /// the axis with spare room. For example, a 400x200 image into 100x100 gives nPercentW 0.25
        /// and nPercentH 0.5. The smaller value, 0.25, is used, so the image is drawn at 100x50
        /// with destY = (100 - 50) / 2 = 25.
        /// </summary>
        private static Bitmap CreateThumbnail(Image imgPhoto, int thumbnailWidth, int thumbnailHeight)
        {
            ///AspectRatio
            int sourceWidth = imgPhoto.Width;
            int sourceHeight = imgPhoto.Height;
            int sourceX = 0;
            int sourceY = 0;
            int destX = 0;
            int destY = 0;
            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;

            nPercentW = ((float)thumbnailWidth / (float)sourceWidth);
            nPercentH = ((float)thumbnailHeight / (float)sourceHeight);
            // The smaller ratio is the one that makes both sides fit, and the margin goes on the
            // other axis.
            if (nPercentH < nPercentW)
            {
                nPercent = nPercentH;
                destX = System.Convert.ToInt16((thumbnailWidth - (sourceWidth * nPercent)) / 2);
            }
            else
            {
                nPercent = nPercentW;
                destY = System.Convert.ToInt16((thumbnailHeight - (sourceHeight * nPercent)) / 2);
            }

            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);
            Bitmap bmPhoto = new Bitmap(thumbnailWidth, thumbnailHeight, PixelFormat.Format24bppRgb);
            bmPhoto.SetResolution(imgPhoto.HorizontalResolution, imgPhoto.VerticalResolution);
            Graphics grPhoto = Graphics.FromImage(bmPhoto);
            grPhoto.Clear(Color.Transparent);
            grPhoto.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            grPhoto.DrawImage(imgPhoto,
                new Rectangle(destX, destY, destWidth, destHeight),
                new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight),
                GraphicsUnit.Pixel);
            grPhoto.Dispose();
            return bmPhoto;
        }
        /// <summary>
        /// When the worker was started from a UI thread, BackgroundWorker raises this handler back
        /// on that thread.
        /// </summary>
        private void LoadThumbnailCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            object[] res = e.Result as object[];
            FileEntry item = (FileEntry)res[0];
            byte[] content = (byte[])res[1];
            // Null content means the read failed. Recording -1 makes later calls use the extension
            // icon without starting another worker.
            if (content == null)
            {
                if (!thumbnailIndexes.ContainsKey(item))
                    thumbnailIndexes.Add(item, -1);
            }
            else
            {
                try
                {
                    // Decoding and scaling errors, such as content that is not an image, go to the
                    // catch and also record -1.
                    Image img = Image.FromStream(new MemoryStream(content));
                    lock (this)
                    {
                        Bitmap img2 = CreateThumbnail(img, Images.ImageSize.Width, Images.ImageSize.Height);
                        Images.Images.Add(img2);
                        if (!thumbnailIndexes.ContainsKey(item))
                            thumbnailIndexes.Add(item, Images.Images.Count - 1);
                        // IconLoaded is raised only on success, with the item and its new index,
                        // so the listener can redraw that item.
                        if (IconLoaded != null)
                            IconLoaded(item, true, Images.Images.Count - 1);
                    }
                }
                catch
                {
                    if (!thumbnailIndexes.ContainsKey(item))
                        thumbnailIndexes.Add(item, -1);
                }
            }
            // Runs on both success and failure. By this point the item has a stored index, so
            // later calls are answered from thumbnailIndexes, unless SetHost cleared the maps in
            // the meantime.
            pendingItems.Remove(item);
        }
    }
}
