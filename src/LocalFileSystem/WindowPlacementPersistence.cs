/*
 * Saves and restores a window's position, size and show state as XML text. The Win32
 * WINDOWPLACEMENT struct is read with GetWindowPlacement and serialized, and later deserialized
 * and passed to SetWindowPlacement. The extension methods at the end take a WPF Window, get its
 * native handle through WindowInteropHelper and pass it to the handle-based methods. That handle
 * is zero until the window's native window exists, so restoring has to wait until then.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Serialization;

namespace WindowPlacement
{
    public static class WindowPlacementPersistence
    {
        /// <summary>
        /// The same encoding turns the input string into bytes and turns the written bytes back
        /// into a string.
        /// </summary>
        private static readonly Encoding encoding = new UTF8Encoding();
        /// <summary>
        /// The serializer is built once and reused, because building an XmlSerializer is costly.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(NativeTypes.WINDOWPLACEMENT));

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref NativeTypes.WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out NativeTypes.WINDOWPLACEMENT lpwndpl);

        public static void ApplyPlacement(IntPtr windowHandle, string placementXml)
        {
            // Null or empty text leaves the window where it is.
            if (string.IsNullOrEmpty(placementXml))
            {
                return;
            }
            NativeTypes.WINDOWPLACEMENT w;
            byte[] bytes = encoding.GetBytes(placementXml);
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                using (XmlReader reader = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    w = (NativeTypes.WINDOWPLACEMENT)serializer.Deserialize(reader);
                }
                // length is set to the real struct size, as SetWindowPlacement requires, whatever
                // the XML held, and flags are cleared.
                w.length = Marshal.SizeOf(typeof(NativeTypes.WINDOWPLACEMENT));
                w.flags = 0;
                // A saved showCmd of 2 becomes 1, and every other value passes through unchanged,
                // so 3 stays 3.
                w.showCmd = w.showCmd == 2 ? 1 : w.showCmd;
                SetWindowPlacement(windowHandle, ref w);
            }
            catch (InvalidOperationException)
            {
                // XmlSerializer raises InvalidOperationException for malformed or mismatched XML,
                // so bad text is skipped and the window keeps its current placement.
                return;
            }
        }

        public static string CapturePlacement(IntPtr windowHandle)
        {
            NativeTypes.WINDOWPLACEMENT placement = default(NativeTypes.WINDOWPLACEMENT);
            GetWindowPlacement(windowHandle, out placement);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlTextWriter writer = new XmlTextWriter(memoryStream, Encoding.UTF8))
                {
                    serializer.Serialize(writer, placement);
                    byte[] bytes = memoryStream.ToArray();
                    return encoding.GetString(bytes);
                }
            }
        }

        public static void RestorePlacement(this Window window, string placementXml)
        {
            ApplyPlacement(new WindowInteropHelper(window).Handle, placementXml);
        }

        public static string SavePlacement(this Window window)
        {
            return CapturePlacement(new WindowInteropHelper(window).Handle);
        }
    }
}
