/*
 * Resolves Windows shell icons and file type descriptions for file paths and special folders at
 * four sizes, and caches each result per size under the path's extension or a special key. GetIcon
 * and GetIconForSpecial share one pattern. Small and Medium come straight from SHGetFileInfo.
 * Large and VeryLarge are read from a system image list by icon index. If that larger image has no
 * pixels outside the next smaller size's area, the smaller icon is centred on a bigger canvas
 * instead. Type names gathered along the way feed GetDisplayName. The special folder entries are
 * preloaded by the constructor, so those keys are cache hits from the first call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections;
using Native;
using Shared.Helpers;
using SizeModel;

namespace IconCache
{
    /// <summary>
    /// Shared through a static instance, but the public constructor still allows separate instances
    /// with their own caches. The caches are plain Dictionary and Hashtable objects with no
    /// locking.
    /// </summary>
    internal class ShellIconProvider
    {
        #region Constants

        private const uint SHGFI_LARGEICON = 0x0;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SHGFI_OPENICON = 0x2;
        private const uint SHGFI_SHELLICONSIZE = 0x4;
        private const uint SHGFI_PIDL = 0x8;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_DISPLAYNAME = 0x200;
        private const uint SHGFI_TYPENAME = 0x400;
        private const uint SHGFI_SYSICONINDEX = 0x4000;

        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        private const int SHIL_EXTRALARGE = 2;
        private const int SHIL_JUMBO = 4;

        private const int CSIDL_NETWORK = 0x12;

        #endregion Constants

        #region Fields (6) 

        /// <summary>
        /// One cache per IconSize, keyed by extension or special key. A cached null records a
        /// failed lookup so it is not retried, and every caller receives the same Icon instance.
        /// </summary>
        private Dictionary<String, Icon> DirectoryIconCacheLarge;
        private Dictionary<String, Icon> DirectoryIconCacheMedium;
        private Dictionary<String, Icon> DirectoryIconCacheSmall;
        private Dictionary<String, Icon> DirectoryIconCacheVeryLarge;
        /// <summary>
        /// Maps an extension or special key to the shell's type description string. Entries are
        /// only added, never replaced.
        /// </summary>
        private Hashtable PathIconTypeDescriptionMapping = new Hashtable();
        /// <summary>
        /// Built during type initialisation, so the constructor's special folder preloading runs
        /// before the first GetInstance call returns.
        /// </summary>
        private static ShellIconProvider instance = new ShellIconProvider();

        #endregion Fields 

        public static ShellIconProvider GetInstance()
        {
            return instance;
        }

        #region Constructors (1) 

        public ShellIconProvider()
        {
            // All four dictionaries must exist before FillSpecialCacheSmall, which writes into
            // every one of them.
            this.DirectoryIconCacheMedium = new Dictionary<String, Icon>();
            this.DirectoryIconCacheLarge = new Dictionary<String, Icon>();
            this.DirectoryIconCacheSmall = new Dictionary<String, Icon>();
            this.DirectoryIconCacheVeryLarge = new Dictionary<String, Icon>();

            this.FillSpecialCacheSmall();
        }

        #endregion Constructors 

        #region Methods (9) 


        /// <summary>
        /// Any IconSize outside the four cases yields null. GetIcon then throws on the lookup, and
        /// its catch turns that into a null result.
        /// </summary>
        private Dictionary<String, Icon> GetDirectoryIconCacheForSize(IconSize size)
        {
            switch (size)
            {
                case IconSize.VeryLarge:
                    return DirectoryIconCacheVeryLarge;
                case IconSize.Large:
                    return DirectoryIconCacheLarge;
                case IconSize.Medium:
                    return DirectoryIconCacheMedium;
                case IconSize.Small:
                    return DirectoryIconCacheSmall;
            }

            return null;
        }

        /// <summary>
        /// Supplies the extra SHGetFileInfo size flag. Only the Small and Medium results reach a
        /// call in this class, through the direct SHGetFileInfo branches.
        /// </summary>
        private uint GetShellFlagForSize(IconSize size)
        {
            switch (size)
            {
                case IconSize.VeryLarge:
                    return SHGFI_SHELLICONSIZE;
                case IconSize.Large:
                    return SHGFI_OPENICON;
                case IconSize.Medium:
                    return SHGFI_LARGEICON;
                case IconSize.Small:
                    return SHGFI_SMALLICON;
            }

            return 0;
        }
        /// <summary>
        /// Target edge length in pixels. Unknown sizes fall back to 32, the Medium value.
        /// </summary>
        public static int GetPixelSize(IconSize size)
        {
            switch (size)
            {
                case IconSize.VeryLarge:
                    return 256;
                case IconSize.Large:
                    return 48;
                case IconSize.Medium:
                    return 32;
                case IconSize.Small:
                    return 16;
            }

            return 32;
        }
        /// <summary>
        /// Fallback chain VeryLarge to Large to Medium to Small. Small maps to itself, but GetIcon
        /// never recurses for Small or Medium, so the chain ends at Medium.
        /// </summary>
        private IconSize GetBackupSize(IconSize size)
        {
            switch (size)
            {
                case IconSize.VeryLarge:
                    return IconSize.Large;
                case IconSize.Large:
                    return IconSize.Medium;
                case IconSize.Medium:
                    return IconSize.Small;
                case IconSize.Small:
                    return IconSize.Small;
            }

            return IconSize.Small;
        }

        public Icon GetIcon(String path, IconSize size)
        {
            try
            {
                // retrieve an extension mapping if we have on
                String extension = CommonHelpers.GetFileExtensionSafe(path);

                // The cache check comes before any suffix stripping, so a path ending in ".FOLDER"
                // is cached under whatever extension GetFileExtensionSafe reports for the
                // unstripped path.
                Dictionary<String, Icon> cache = GetDirectoryIconCacheForSize(size);
                if (cache.ContainsKey(extension))
                    return cache[extension];

                bool folderOnly = false;
                // A ".FOLDER" suffix marks a request for a generic folder icon. Removing it and
                // switching to the directory attribute makes the shell answer by attribute rather
                // than by extension.
                if (path.EndsWith(".FOLDER"))
                {
                    path = path.Replace(".FOLDER", "");
                    folderOnly = true;
                }

                // Strips a trailing ".DRIVE" plus one word character, for example "C:\.DRIVEC"
                // becomes "C:\", so the shell sees the bare drive path.
                if (path.Contains(".DRIVE") && Regex.IsMatch(path, @"\.DRIVE\w$"))
                    path = Regex.Replace(path, @"(\.DRIVE\w)$", "");

                uint attributes = folderOnly ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;


                NativeMethods.ShellFileInfo shellInformation = new NativeMethods.ShellFileInfo();


                // Large and VeryLarge need the system image lists, because SHGetFileInfo's own
                // size flags only produce small and large shell icons.
                if (size != IconSize.Small && size != IconSize.Medium)
                {
                    // With SHGFI_SYSICONINDEX the call returns the image list handle, and zero
                    // means failure. The null is cached so that extension is not queried again.
                    if (NativeMethods.SHGetFileInfo(path, attributes, ref shellInformation, (uint)Marshal.SizeOf(typeof(NativeMethods.ShellFileInfo)), SHGFI_SYSICONINDEX | SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES) == IntPtr.Zero)
                    {
                        if (!cache.ContainsKey(extension))
                            cache.Add(extension, null);
                        return null;
                    }

                    Icon systemIcon;
                    int iconIndex = shellInformation.iIcon;

                    Guid kk = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");

                    NativeMethods.ShellImageFactory RegularImageList;
                    // The enum value 0 selects the jumbo list and any other value the extra-large
                    // list. The Guid names the interface the returned list object is requested as.
                    NativeMethods.SHGetImageList((int)size == 0 ? SHIL_JUMBO : SHIL_EXTRALARGE, ref kk, out RegularImageList);
                    IntPtr ptr = IntPtr.Zero;
                    RegularImageList.GetIcon(iconIndex, 1, ref ptr);
                    int sfdwidth = 0;
                    int sffheight = 0;
                    RegularImageList.GetIconSize(ref sfdwidth, ref sffheight);

                    systemIcon = Icon.FromHandle(ptr);

                    // The test uses the backup size as its margin. For VeryLarge it scans from
                    // pixel 48 inward; if nothing there is non-transparent, the jumbo image is
                    // treated as an upscaled small icon and replaced.
                    if (!IsImageIcon(systemIcon, GetPixelSize(GetBackupSize(size))))
                    {
                        // Recursion: VeryLarge asks for Large, which may ask for Medium. A null
                        // from that call throws on ToBitmap and the outer catch returns null.
                        Bitmap sb = GetIcon(path, GetBackupSize(size)).ToBitmap();

                        Bitmap bmp = new Bitmap(GetPixelSize(size), GetPixelSize(size));
                        using (Graphics gph = Graphics.FromImage(bmp))
                        {
                            // Centres the smaller image. For a 256 canvas and a 48 source, the
                            // offset is 128 - 24 = 104 on each axis.
                            gph.DrawImage(sb, (bmp.Width / 2) - (sb.Width / 2), (bmp.Height / 2) - (sb.Height / 2));
                        }

                        // White becomes transparent so the empty border does not show as a white
                        // square. This also clears any pure white pixels in the drawn icon.
                        bmp.MakeTransparent(Color.White);
                        // The Icon wraps the HICON created by GetHicon, so disposing the bitmap
                        // afterwards leaves the icon usable.
                        systemIcon = Icon.FromHandle(bmp.GetHicon());
                        bmp.Dispose();
                    }


                    if (!cache.ContainsKey(extension))
                        cache.Add(extension, systemIcon);

                    // Only non-null type names are stored here, unlike the Small/Medium branch
                    // below.
                    if (!PathIconTypeDescriptionMapping.ContainsKey(extension) && shellInformation.szTypeName != null)
                        PathIconTypeDescriptionMapping.Add(extension, shellInformation.szTypeName);

                    return systemIcon;
                }

                else
                {
                    // The return value is not checked. A zero hIcon still becomes an Icon via
                    // FromHandle, or throws into the catch, depending on the handle.
                    NativeMethods.SHGetFileInfo(path, attributes, ref shellInformation, (uint)Marshal.SizeOf(shellInformation), SHGFI_ICON | SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES | GetShellFlagForSize(size));
                    Icon icon = Icon.FromHandle(shellInformation.hIcon);
                    if (!cache.ContainsKey(extension))
                        cache.Add(extension, icon);
                    // Unlike the large branch, this stores szTypeName without a null check, so
                    // GetDisplayName can return null for such an extension.
                    if (!PathIconTypeDescriptionMapping.ContainsKey(extension))
                        PathIconTypeDescriptionMapping.Add(extension, shellInformation.szTypeName);

                    return icon;
                }
            }
            catch
            {
                // Every failure, including native and drawing errors, collapses to null, and
                // nothing is cached for it.
                return null;
            }
        }
        /// <summary>
        /// Returns "" when the extension is null or no description could be found.
        /// </summary>
        public String GetDisplayName(String path)
        {
            String extension = CommonHelpers.GetFileExtensionSafe(path);
            if (extension == null)
                return "";

            if (PathIconTypeDescriptionMapping.ContainsKey(extension))
                return (String)PathIconTypeDescriptionMapping[extension];

            // Called only for its side effect of filling PathIconTypeDescriptionMapping. Passing
            // the bare extension as the path works because SHGFI_USEFILEATTRIBUTES lets the shell
            // answer without the file existing.
            GetIcon(extension, IconSize.Small);

            if (PathIconTypeDescriptionMapping.ContainsKey(extension))
                return (String)PathIconTypeDescriptionMapping[extension];

            return "";
        }
        /// <summary>
        /// Reports whether any pixel in the square from iconMinSize to width-2 and height-2 has a
        /// non-zero ARGB value. A fully transparent area there means the image only occupies its
        /// top-left corner.
        /// </summary>
        private bool IsImageIcon(Icon icon, int iconMinSize)
        {
            Bitmap img = icon.ToBitmap();

            // If the bitmap is no larger than iconMinSize + 1, the loops never run and the icon
            // counts as empty.
            for (int x = iconMinSize; x < img.Size.Width - 1; x++)
            {
                for (int y = iconMinSize; y < img.Size.Height - 1; y++)
                {
                    if (img.GetPixel(x, y).ToArgb() != 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each special key may be filled only once
        /// per instance. GetIconForSpecial swallows its own errors, so a null icon may be stored.
        /// </summary>
        private void FillCacheForSpecialSilent(Environment.SpecialFolder specialFolder, String cacheKey)
        {
            Icon icon;
            icon = GetIconForSpecial(specialFolder, cacheKey, IconSize.Small);
            DirectoryIconCacheSmall.Add(cacheKey, icon);
            icon = GetIconForSpecial(specialFolder, cacheKey, IconSize.Medium);
            DirectoryIconCacheMedium.Add(cacheKey, icon);
            icon = GetIconForSpecial(specialFolder, cacheKey, IconSize.Large);
            DirectoryIconCacheLarge.Add(cacheKey, icon);
            icon = GetIconForSpecial(specialFolder, cacheKey, IconSize.VeryLarge);
            DirectoryIconCacheVeryLarge.Add(cacheKey, icon);
        }

        private void FillSpecialCacheSmall()
        {
            // These keys are what GetFileExtensionSafe must yield for special folder paths to hit
            // the preloaded entries in GetIcon.
            FillCacheForSpecialSilent(Environment.SpecialFolder.Personal, ".MYDOCUMENTS");
            FillCacheForSpecialSilent(Environment.SpecialFolder.MyMusic, ".MYMUSIC");
            FillCacheForSpecialSilent(Environment.SpecialFolder.MyPictures, ".MYPICTURES");

            FillCacheForSpecialSilent(Environment.SpecialFolder.MyComputer, ".MYCOMPUTER");
            // The desktop entry reuses the MyComputer folder, so both keys show the same icon.
            FillCacheForSpecialSilent(Environment.SpecialFolder.MyComputer, ".DESKTOP");
            // The raw CSIDL value is cast into SpecialFolder, because the enum has no network
            // member.
            FillCacheForSpecialSilent((Environment.SpecialFolder)CSIDL_NETWORK, ".NETWORK");
        }

        /// <summary>
        /// Mirrors GetIcon, but resolves the folder to an item ID list instead of a path, and does
        /// not write the icon cache. FillCacheForSpecialSilent does that.
        /// </summary>
        private Icon GetIconForSpecial(Environment.SpecialFolder folder, String key, IconSize size)
        {
            Dictionary<String, Icon> cache = GetDirectoryIconCacheForSize(size);

            NativeMethods.ShellFileInfo shellInformation = new NativeMethods.ShellFileInfo();
            try
            {
                IntPtr pidl;

                // The ID list is obtained from the shell and passed to the SHGFI_PIDL queries
                // below.
                NativeMethods.HResult hr = NativeMethods.SHGetFolderLocation((IntPtr)0, (int)folder, (IntPtr)0, 0, out pidl);

                // The thrown exception is caught below, so a missing folder simply yields null.
                if (hr.Failed())
                    throw new Exception("Special folder not found");

                // Same split as GetIcon: Large and VeryLarge use the image lists, Small and Medium
                // use SHGetFileInfo directly.
                if (size != IconSize.Small && size != IconSize.Medium)
                {

                    if (NativeMethods.SHGetFileInfoByPidl(pidl, FILE_ATTRIBUTE_NORMAL, out shellInformation,
                        (uint)Marshal.SizeOf(typeof(NativeMethods.ShellFileInfo)), SHGFI_SYSICONINDEX | SHGFI_TYPENAME | SHGFI_PIDL) == 0)
                    {
                        return null;
                    }

                    int iconIndex = shellInformation.iIcon;

                    Guid kk = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
                    NativeMethods.ShellImageFactory RegularImageList;
                    NativeMethods.SHGetImageList((int)size == 0 ? SHIL_JUMBO : SHIL_EXTRALARGE, ref kk, out RegularImageList);

                    IntPtr ptr = IntPtr.Zero;
                    RegularImageList.GetIcon(iconIndex, 1, ref ptr);
                    int sfdwidth = 0;
                    int sffheight = 0;
                    RegularImageList.GetIconSize(ref sfdwidth, ref sffheight);

                    Icon icon = Icon.FromHandle(ptr);
                    if (!IsImageIcon(icon, GetPixelSize(GetBackupSize(size))))
                    {
                        // Recursion goes down to Medium, which uses the direct branch. A null from
                        // there throws and ends in the catch.
                        Bitmap sb = GetIconForSpecial(folder, key, GetBackupSize(size)).ToBitmap();

                        Bitmap bmp = new Bitmap(GetPixelSize(size), GetPixelSize(size));
                        using (Graphics gph = Graphics.FromImage(bmp))
                        {
                            gph.DrawImage(sb, (bmp.Width / 2) - (sb.Width / 2), (bmp.Height / 2) - (sb.Height / 2));
                        }

                        bmp.MakeTransparent(Color.White);
                        icon = Icon.FromHandle(bmp.GetHicon());
                        bmp.Dispose();
                    }


                    if (!PathIconTypeDescriptionMapping.ContainsKey(key) && shellInformation.szTypeName != null)
                        PathIconTypeDescriptionMapping.Add(key, shellInformation.szTypeName);

                    return icon;
                }

                // This branch requests SHGFI_DISPLAYNAME, not SHGFI_TYPENAME, so only a non-null
                // szTypeName is recorded below.
                NativeMethods.SHGetFileInfoByPidl(pidl, FILE_ATTRIBUTE_NORMAL, out shellInformation,
                        (uint)Marshal.SizeOf(typeof(NativeMethods.ShellFileInfo)),
                        SHGFI_PIDL | SHGFI_ICON | SHGFI_DISPLAYNAME | GetShellFlagForSize(size));

                Icon icon1 = Icon.FromHandle(shellInformation.hIcon);

                if (!PathIconTypeDescriptionMapping.ContainsKey(key) && shellInformation.szTypeName != null)
                    PathIconTypeDescriptionMapping.Add(key, shellInformation.szTypeName);

                return icon1;
            }
            catch
            {
                // Records an empty description only if a type name had already been read before
                // the failure.
                if (!PathIconTypeDescriptionMapping.ContainsKey(key) && shellInformation.szTypeName != null)
                    PathIconTypeDescriptionMapping.Add(key, "");
            }

            return null;
        }

        #endregion Methods 
    }
}
