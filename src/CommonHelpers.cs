/*
 * Collects static helpers used across the application: fixed identity strings and web endpoints,
 * proxy credential setup from settings, formatting of sizes, speeds and durations, file-name
 * uniqueness and sanitizing, list reordering, registry lookups, localized labels for enum values,
 * and conversions between WPF and GDI+ images. Most methods stand alone, but some chain.
 * GetUniqueFilePath and GetUniqueItemName rely on GetFileExtensionSafe, RenderIconBitmap runs
 * through RenderWpfIcon, GetViewboxIcon, RenderVisual and ToBitmap, and ApplyThemeToForm walks a
 * control tree with GetThemeColor. The class keeps no fields; shared state is read at call time
 * from the Localizer and settings singletons, the registry and the current WPF application
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fluent;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;

namespace Shared.Helpers
{
	internal static class CommonHelpers
	{
		public static string GetAppName()
		{
			return "CydeTro";
		}

		public static string GetProductName()
		{
			return "CydeTro";
		}

		public static string GetVersion()
		{
			return "1.1.0";
		}

		/// <summary>
		/// The query string carries the hard-coded version and the current culture's name, for
		/// example "en-US", so the server sees both on each check.
		/// </summary>
		public static string GetVersionCheckUrl()
		{
			return "https://www.filesync-app.example/checkversion/?v=" + "1.1.0" + "&l=" + CultureInfo.CurrentCulture.Name;
		}

		public static string GetWebsiteUrl()
		{
			return "https://www.filesync-app.example/";
		}

		public static string GetDownloadUrl()
		{
			return "https://download.filesync-app.example/";
		}

		public static string GetHelpUrl()
		{
			return "https://www.filesync-app.example/links/help.php";
		}

		public static string GetContactFormUrl()
		{
			return "https://www.filesync-app.example/links/contactform/";
		}

		public static string GetTranslateUrl()
		{
			return "https://www.filesync-app.example/en/translate/";
		}

		public static string GetBugReportUrl()
		{
			return "https://www.filesync-app.example/links/bugReport/sendbug.php";
		}

		public static string GetCheckLicenseUrl()
		{
			return "https://www.filesync-app.example/store/checklic.php";
		}

		public static string GetActivateUrl()
		{
			return "https://www.filesync-app.example/store/activate.php";
		}

		public static string GetProVersionUrl()
		{
			return "https://www.filesync-app.example/links/proversion.php";
		}

		public static string GetHashComparisonUrl()
		{
			return "https://www.filesync-app.example/en/hash-comparision/";
		}

		public static string GetContactEmail()
		{
			return "contact@filesync-app.example";
		}

		public static int GetNumberTwo()
		{
			return 2;
		}

		public static int GetNumberThree()
		{
			return 3;
		}

		/// <summary>
		/// Runs in one of two modes chosen by the "DefailtProxyAuth" setting. When it is true, the
		/// logged-on user's default credentials are attached to the default web proxy. Otherwise a
		/// stored user name and a password decoded with JsonEncoder.DecodeString are used.
		/// </summary>
		internal static void ApplyProxyCredentials()
		{
			if (AppSettings.SettingsStore.GetInstance().settingsFile.GetBool("DefailtProxyAuth"))
			{
				WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
				return;
			}
			string user = AppSettings.SettingsStore.GetInstance().settingsFile.GetString("ProxyUser");
			string password = Http.JsonEncoder.DecodeString(AppSettings.SettingsStore.GetInstance().settingsFile.GetString("ProxyPass"));
			// An empty user name leaves whatever credentials the default proxy already had
			// untouched, so this method never clears them.
			if (user.Length > 0)
			{
				WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(user, password);
			}
		}

		/// <summary>
		/// The replacement is a Regex substitution pattern applied to the first match only. For
		/// example, input "v=1.2", pattern "v=(\d+\.\d+)" and replacement "$1" give "1.2". No match
		/// yields an empty string rather than null. Singleline lets '.' span newlines, and matching
		/// ignores case.
		/// </summary>
		internal static string ExtractRegexGroup(string input, string pattern, string replacement)
		{
			Regex regex = new Regex(pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
			Match match = regex.Match(input);
			if (match.Success)
			{
				return match.Result(replacement);
			}
			return "";
		}

		internal static SizeModel.IconSize GetIconSize(SizeSource.ExplorerViewMode viewMode)
		{
			// Only three view modes are mapped explicitly; every other value, including any mode
			// added later, falls back to Small.
			switch (viewMode)
			{
			case SizeSource.ExplorerViewMode.Medium:
				return SizeModel.IconSize.Medium;
			case SizeSource.ExplorerViewMode.Large:
				return SizeModel.IconSize.Large;
			case SizeSource.ExplorerViewMode.VeryLarge:
				return SizeModel.IconSize.VeryLarge;
			default:
				return SizeModel.IconSize.Small;
			}
		}

		/// <summary>
		/// Puts low in bits 0 to 15 and high in bits 16 to 31. The ushort cast stops a negative low
		/// from sign-extending into the high half. For example, low 5 and high 1 give 0x10005,
		/// which is 65541. A negative high still sets the top bit: low 5 and high -1 give
		/// 0xFFFF0005, which is -65531.
		/// </summary>
		internal static int PackShortPair(short low, short high)
		{
			return (int)((ushort)low | (uint)high << 16);
		}

		internal static string GetFileExtensionSafe(string path)
		{
			string extension = "";
			try
			{
				extension = Path.GetExtension(path);
			}
			catch
			{
				if (path.Contains('.'))
				{
					extension = path.Substring(path.LastIndexOf('.'));
				}
			}
			return extension;
		}

		/// <summary>
		/// KB values use integer division, so 1536 bytes shows as "1 KB". MB and GB keep up to two
		/// decimals, so 1572864 gives "1.5 MB". Any value below 1024, negatives included, is shown
		/// in plain bytes.
		/// </summary>
		internal static string FormatByteSize(long bytes)
		{
			if (bytes == 0L)
			{
				return "0 bytes";
			}
			StringBuilder stringBuilder = new StringBuilder();
			if (bytes < 1024)
			{
				stringBuilder.Append(bytes);
				stringBuilder.Append(" B");
			}
			else if (bytes >= 1024L && bytes < 1048576)
			{
				stringBuilder.Append(bytes / 1024);
				stringBuilder.Append(" KB");
			}
			else if (bytes >= 1048576L && bytes < 1073741824)
			{
				stringBuilder.Append(((float)bytes / 1048576f).ToString("###0.##"));
				stringBuilder.Append(" MB");
			}
			else if (bytes >= 1073741824)
			{
				stringBuilder.Append(((float)bytes / 1073741824f).ToString("###0.##"));
				stringBuilder.Append(" GB");
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Maps a task state to its localized label. States without a case, such as values added
		/// later, show the raw enum name instead of throwing.
		/// </summary>
		internal static string GetStatusText(ProcessState.TaskState state)
		{
			switch (state)
			{
			case ProcessState.TaskState.Running:
				return Configuration2.Localizer.GetInstance()["RUNNING"];
			case ProcessState.TaskState.Stopped:
				return Configuration2.Localizer.GetInstance()["STOPPED"];
			case ProcessState.TaskState.Error:
				return Configuration2.Localizer.GetInstance()["ERROR"];
			case ProcessState.TaskState.Completed:
				return Configuration2.Localizer.GetInstance()["COMPLETED"];
			case ProcessState.TaskState.Queued:
				return Configuration2.Localizer.GetInstance()["QUEUED"];
			case ProcessState.TaskState.GettingLink:
				return Configuration2.Localizer.GetInstance()["CONNECTING"];
			case ProcessState.TaskState.Cancelled:
				return Configuration2.Localizer.GetInstance()["CANCELLED"];
			default:
				return state.ToString();
			}
		}

		/// <summary>
		/// File.GetAttributes throws for a path that does not exist, so callers must check
		/// existence or catch. The result is true only when the Directory flag is set.
		/// </summary>
		internal static bool IsDirectory(string path)
		{
			FileAttributes attributes = File.GetAttributes(path);
			bool result = false;
			if ((attributes & FileAttributes.Directory) != 0)
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Appends " (n)" before the extension, starting at 1, until no file exists. If
		/// "report.txt" and "report (1).txt" both exist, the result is "report (2).txt". The check
		/// and any later creation are separate steps, so the name is only free at the moment it is
		/// tested.
		/// </summary>
		internal static string GetUniqueFilePath(string path)
		{
			if (!File.Exists(path))
			{
				return path;
			}
			string directoryName = Path.GetDirectoryName(path);
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
			string extension = GetFileExtensionSafe(path);
			int counter = 0;
			string candidate;
			do
			{
				counter++;
				candidate = Path.Combine(directoryName, fileNameWithoutExtension + " (" + counter + ")" + extension);
			}
			while (File.Exists(candidate));
			return candidate;
		}

		/// <summary>
		/// Same numbering scheme as GetUniqueFilePath, but checked against the in-memory folder:
		/// FindFile returning null is what counts as a free name.
		/// </summary>
		internal static string GetUniqueItemName(Folders.Folder folder, string name)
		{
			if (folder.FindFile(name) == null)
			{
				return name;
			}
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(name);
			string extension = GetFileExtensionSafe(name);
			int counter = 0;
			string candidate;
			do
			{
				counter++;
				candidate = fileNameWithoutExtension + " (" + counter + ")" + extension;
			}
			while (folder.FindFile(candidate) != null);
			return candidate;
		}

		/// <summary>
		/// Moves item within the list and returns its resulting index. An item that is not found
		/// returns 0, which looks the same as an item already at index 0. A move that would leave
		/// the range, such as Up on the first item, changes nothing and returns the current index.
		/// Direction values without a case also leave the item in place.
		/// </summary>
		public static int MoveListItem<T>(List<T> list, T item, CloudClient.MoveDirection direction)
		{
			int index = list.IndexOf(item);
			if (index < 0)
			{
				return 0;
			}
			int newIndex = index;
			switch (direction)
			{
			case CloudClient.MoveDirection.Up:
				newIndex = index - 1;
				break;
			case CloudClient.MoveDirection.Down:
				newIndex = index + 1;
				break;
			case CloudClient.MoveDirection.First:
				newIndex = 0;
				break;
			case CloudClient.MoveDirection.Last:
				newIndex = list.Count - 1;
				break;
			}
			// After RemoveAt the list is one shorter, but newIndex is at most the old Count - 1,
			// which equals the new Count, so Insert stays valid. For example, moving C Up in
			// [A,B,C] gives index 1 and the list [A,C,B].
			if (newIndex >= 0 && newIndex < list.Count)
			{
				if (newIndex == index)
				{
					return index;
				}
				list.RemoveAt(index);
				list.Insert(newIndex, item);
				return newIndex;
			}
			return index;
		}

		/// <summary>
		/// Same rules as MoveListItem. On an ObservableCollection, though, the RemoveAt and Insert
		/// pair raises two change notifications, a remove and then an add, instead of a single
		/// move.
		/// </summary>
		public static int MoveObservableItem<T>(ObservableCollection<T> list, T item, CloudClient.MoveDirection direction)
		{
			int index = list.IndexOf(item);
			if (index < 0)
			{
				return 0;
			}
			int newIndex = index;
			switch (direction)
			{
			case CloudClient.MoveDirection.Up:
				newIndex = index - 1;
				break;
			case CloudClient.MoveDirection.Down:
				newIndex = index + 1;
				break;
			case CloudClient.MoveDirection.First:
				newIndex = 0;
				break;
			case CloudClient.MoveDirection.Last:
				newIndex = list.Count - 1;
				break;
			}
			if (newIndex >= 0 && newIndex < list.Count)
			{
				if (newIndex == index)
				{
					return index;
				}
				list.RemoveAt(index);
				list.Insert(newIndex, item);
				return newIndex;
			}
			return index;
		}

		/// <summary>
		/// Null or empty input becomes "NONAME". Each character in the explicit set and each
		/// character Path.GetInvalidFileNameChars returns is replaced with '_'.
		/// </summary>
		public static string SanitizeFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				return "NONAME";
			}
			fileName = fileName.Replace("|", "_");
			fileName = fileName.Replace("\\", "_");
			fileName = fileName.Replace("/", "_");
			fileName = fileName.Replace(":", "_");
			fileName = fileName.Replace("*", "_");
			fileName = fileName.Replace("?", "_");
			fileName = fileName.Replace("<", "_");
			fileName = fileName.Replace(">", "_");
			fileName = fileName.Replace("\"", "_");
			char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
			for (int i = 0; i < invalidFileNameChars.Length; i++)
			{
				char oldChar = invalidFileNameChars[i];
				fileName = fileName.Replace(oldChar, '_');
			}
			// Reserved device names, whether alone or followed by a dot, get a leading underscore.
			// "con.txt" becomes "_con.txt" and "COM1" becomes "_COM1". "console.txt" is not
			// matched, because the pattern requires the name to end or a dot to follow
			// immediately.
			Regex regex = new Regex("^con$|^prn$|(^lpt[0-9]$)|(^com[0-9]$)|(^con\\.)|(^prn\\.)|(^lpt[0-9]\\.)|(^com[0-9]\\.)", RegexOptions.IgnoreCase);
			Match match = regex.Match(fileName);
			if (match.Success)
			{
				fileName = "_" + fileName;
			}
			return fileName;
		}

		/// <summary>
		/// Maps a transfer operation to its localized verb; operations without a case fall back to
		/// the enum name.
		/// </summary>
		internal static string GetTransferOperationText(TransferHost.TransferOperation operation)
		{
			switch (operation)
			{
			case TransferHost.TransferOperation.Download:
				return Configuration2.Localizer.GetInstance()["DOWNLOAD"];
			case TransferHost.TransferOperation.Upload:
				return Configuration2.Localizer.GetInstance()["UPLOAD"];
			case TransferHost.TransferOperation.Delete:
				return Configuration2.Localizer.GetInstance()["DELETE"];
			case TransferHost.TransferOperation.Rename:
				return Configuration2.Localizer.GetInstance()["RENAME"];
			case TransferHost.TransferOperation.Copy:
				return Configuration2.Localizer.GetInstance()["COPY"];
			case TransferHost.TransferOperation.Transfer:
				return Configuration2.Localizer.GetInstance()["TRANSFER"];
			case TransferHost.TransferOperation.Move:
				return Configuration2.Localizer.GetInstance()["MOVE"];
			default:
				return operation.ToString();
			}
		}

		/// <summary>
		/// Both paths are wrapped in file URIs with a dummy host and a trailing slash, so each is
		/// treated as a directory. Uri.MakeRelativeUri computes the difference, and the result is
		/// unescaped back to plain text. Forward slashes are swapped for the platform separator
		/// only when useSystemSeparator is set.
		/// </summary>
		internal static string GetRelativePath(string fromPath, string toPath, bool useSystemSeparator)
		{
			if (fromPath == null)
			{
				throw new ArgumentNullException("fromPath");
			}
			if (toPath == null)
			{
				throw new ArgumentNullException("toPath");
			}
			Uri fromUri = new Uri("file://HOST/" + Uri.EscapeDataString(fromPath) + "/");
			Uri toUri = new Uri("file://HOST/" + Uri.EscapeDataString(toPath) + "/");
			Uri relativeUri = fromUri.MakeRelativeUri(toUri);
			string relativePath = Uri.UnescapeDataString(relativeUri.ToString());
			if (useSystemSeparator)
			{
				relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);
			}
			return relativePath;
		}

		/// <summary>
		/// The unit is chosen from total alone, so done is always shown in the same unit as total.
		/// For example, done 512000 and total 1024000 give "500 / 1000 KB". Returns an empty string
		/// only when both are zero.
		/// </summary>
		internal static string FormatSizeProgress(long done, long total)
		{
			if (total == 0L && done == 0L)
			{
				return "";
			}
			if (total < 1048576)
			{
				string doneText = ((float)done / 1024f).ToString("##0.##");
				string totalKb = ((float)total / 1024f).ToString("##0.##");
				return doneText + " / " + totalKb + " KB";
			}
			if (total < 1073741824)
			{
				string doneText = ((float)done / 1048576f).ToString("##0.##");
				string totalMb = ((float)total / 1048576f).ToString("##0.##");
				return doneText + " / " + totalMb + " MB";
			}
			string doneGb = ((float)done / 1073741824f).ToString("##0.##");
			string totalGb = ((float)total / 1073741824f).ToString("##0.###");
			return doneGb + " / " + totalGb + " GB";
		}

		/// <summary>
		/// Adds a leading dot if it is missing, then follows the extension's default value (its
		/// ProgID) to that ProgID's shell\open\command default value. A missing key makes
		/// OpenSubKey return null, and the next call throws. An empty extension makes Substring
		/// throw. Both cases end in the catch and return "".
		/// </summary>
		internal static string GetFileAssociationCommand(string extension)
		{
			RegistryKey extensionKey = Registry.ClassesRoot;
			RegistryKey commandKey = Registry.ClassesRoot;
			string progId = "";
			try
			{
				if (extension.Substring(0, 1) != ".")
				{
					extension = "." + extension;
				}
				extensionKey = extensionKey.OpenSubKey(extension);
				progId = (string)extensionKey.GetValue("");
				commandKey = commandKey.OpenSubKey(progId + "\\shell\\open\\command");
				return Convert.ToString(commandKey.GetValue(null));
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Checks the Wow6432Node path first and then the native path. It returns the default value
		/// of the first key found, or null when neither key exists.
		/// </summary>
		internal static string GetVlcInstallPath()
		{
			RegistryKey localMachine = Registry.LocalMachine;
			RegistryKey vlcKey = localMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\VideoLAN\\VLC", writable: false);
			if (vlcKey == null)
			{
				vlcKey = localMachine.OpenSubKey("SOFTWARE\\VideoLAN\\VLC", writable: false);
			}
			if (vlcKey != null)
			{
				return (string)vlcKey.GetValue("");
			}
			return null;
		}

		/// <summary>
		/// The PNG bytes live in a stream that is disposed when the using block ends. OnLoad makes
		/// EndInit decode everything immediately, so the image no longer needs the stream. Freeze
		/// makes the result read-only, so other threads can use it.
		/// </summary>
		public static BitmapImage ToBitmapImage(this System.Drawing.Bitmap bitmap)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
				memoryStream.Position = 0L;
				BitmapImage bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memoryStream;
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
				bitmapImage.Freeze();
				return bitmapImage;
			}
		}

		/// <summary>
		/// Copies all of the source's pixels straight into the locked GDI+ buffer; Int32Rect.Empty
		/// means the whole source. The buffer is Height × Stride bytes of 32-bit premultiplied
		/// ARGB, so the source must have a compatible 32-bit layout and matching size.
		/// </summary>
		public static System.Drawing.Bitmap ToBitmap(BitmapSource source)
		{
			System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(source.PixelWidth, source.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
			System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
			source.CopyPixels(Int32Rect.Empty, bitmapData.Scan0, bitmapData.Height * bitmapData.Stride, bitmapData.Stride);
			bitmap.UnlockBits(bitmapData);
			return bitmap;
		}

		/// <summary>
		/// Writes a DWORD named after the running executable's file name under the current user's
		/// browser emulation key, creating the key if it is missing. Every failure, including a
		/// missing FeatureControl key, is silently swallowed.
		/// </summary>
		internal static void SetBrowserEmulationVersion()
		{
			try
			{
				string fileName = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
				RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", writable: true);
				if (registryKey == null)
				{
					registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl", writable: true).CreateSubKey("FEATURE_BROWSER_EMULATION");
				}
				registryKey.SetValue(fileName, 10000, RegistryValueKind.DWord);
				registryKey.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Days appear only when nonzero, while hours, minutes and seconds always appear. 1 day
		/// 2:03:04 gives "1d 2h 3m 4s", and 90 seconds gives "0h 1m 30s".
		/// </summary>
		internal static string FormatDuration(TimeSpan duration)
		{
			string text = ((duration.Days > 0) ? (duration.Days.ToString() + "d ") : "");
			text = text + duration.Hours.ToString() + "h " + duration.Minutes.ToString() + "m " + duration.Seconds.ToString() + "s";
			return text;
		}

		/// <summary>
		/// speed is read as KB/s. Values below 10240 stay in KB/s, and larger ones are divided by
		/// 1024. For example, 512 gives "512 KB/s" and 20480 gives "20 MB/s".
		/// </summary>
		internal static string FormatSpeed(double speed)
		{
			if (speed == 0.0)
			{
				return "0 KB/s";
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Remove(0, stringBuilder.Length);
			if (speed < 10240.0)
			{
				stringBuilder.Append(speed.ToString("#0.##"));
				stringBuilder.Append(" KB/s");
			}
			else
			{
				stringBuilder.Append((speed / 1024.0).ToString("#0.##"));
				stringBuilder.Append(" MB/s");
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// The style must be enabled before BackColor is set, because WinForms rejects a
		/// transparent back colour on a control that does not support it.
		/// </summary>
		internal static void MakeTextBoxTransparent(System.Windows.Forms.TextBox textBox)
		{
			SetControlStyle(textBox, System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, value: true);
			textBox.BackColor = System.Drawing.Color.Transparent;
		}

		/// <summary>
		/// SetStyle is protected on Control, so it is called through reflection. Returns false
		/// without doing anything when the method cannot be found or control is null.
		/// </summary>
		internal static bool SetControlStyle(System.Windows.Forms.Control control, System.Windows.Forms.ControlStyles style, bool value)
		{
			bool result = false;
			MethodInfo method = typeof(System.Windows.Forms.Control).GetMethod("SetStyle", BindingFlags.Instance | BindingFlags.NonPublic);
			if (method != null && control != null)
			{
				method.Invoke(control, new object[2] { style, value });
				result = true;
			}
			return result;
		}

		/// <summary>
		/// The bitmap's pixel size is scaled by DPI relative to 96; size 16 at 144 DPI gives 24 ×
		/// 24 pixels. The visual is painted through a VisualBrush into a DrawingVisual sized to its
		/// descendant bounds and then rendered.
		/// </summary>
		private static BitmapSource RenderVisual(Visual visual, double dpiX, double dpiY, int size = 16)
		{
			if ((object)visual == null)
			{
				return null;
			}
			Rect descendantBounds = VisualTreeHelper.GetDescendantBounds(visual);
			RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)((double)size * dpiX / 96.0), (int)((double)size * dpiY / 96.0), dpiX, dpiY, PixelFormats.Pbgra32);
			DrawingVisual drawingVisual = new DrawingVisual();
			using (DrawingContext drawingContext = drawingVisual.RenderOpen())
			{
				VisualBrush brush = new VisualBrush(visual);
				drawingContext.DrawRectangle(brush, null, new Rect(default(System.Windows.Point), descendantBounds.Size));
			}
			renderTargetBitmap.Render(drawingVisual);
			return renderTargetBitmap;
		}

		/// <summary>
		/// Each call loads the icon resource dictionary again from its pack URI. An unknown key, or
		/// a resource that is not a Viewbox, yields null.
		/// </summary>
		public static Viewbox GetViewboxIcon(string key)
		{
			ResourceDictionary obj = new ResourceDictionary
			{
				Source = new Uri("pack://application:,,,/Resources/icons.xaml", UriKind.RelativeOrAbsolute)
			};
			return obj[key] as Viewbox;
		}

		public static DrawingImage GetDrawingImageIcon(string key)
		{
			ResourceDictionary obj = new ResourceDictionary
			{
				Source = new Uri("pack://application:,,,/Resources/icons.xaml", UriKind.RelativeOrAbsolute)
			};
			return obj[key] as DrawingImage;
		}

		/// <summary>
		/// size is first scaled for the control's DPI when a control is given. The resulting pixel
		/// size is used for both the placeholder and the rendered icon.
		/// </summary>
		public static System.Drawing.Bitmap RenderIconBitmap(string key, int size, System.Windows.Forms.Control control)
		{
			if (control != null)
			{
				size = App.ImageScaling.DpiScaler.ScaleInt(size, control);
			}
			// WPF draws the vector icons; where it doesn't exist (Mono), the icon is a blank placeholder.
			return Type.GetType("System.Windows.Controls.Viewbox, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null ? new System.Drawing.Bitmap(size, size) : RenderWpfIcon(key, size);
		}

		/// <summary>
		/// The Viewbox sits in no visual tree, so no layout would run on its own. Measure, Arrange
		/// and UpdateLayout give it real bounds before rendering. key must exist, otherwise viewbox
		/// is null and Measure throws.
		/// </summary>
		private static System.Drawing.Bitmap RenderWpfIcon(string key, int size)
		{
			Viewbox viewbox = GetViewboxIcon(key);
			viewbox.Measure(new System.Windows.Size(size, size));
			viewbox.Arrange(new Rect(0.0, 0.0, size, size));
			viewbox.UpdateLayout();
			return ToBitmap(RenderVisual(viewbox, 96.0, 96.0, size));
		}

		/// <summary>
		/// name is prefixed with "Fluent.Ribbon.Colors." and looked up in the current application's
		/// resources. FindResource throws when the key is missing. The WPF colour is turned into a
		/// GDI+ colour with its alpha kept.
		/// </summary>
		public static System.Drawing.Color GetThemeColor(string name = "AccentBaseColor")
		{
			System.Windows.Media.Color color = (System.Windows.Media.Color)System.Windows.Application.Current.FindResource("Fluent.Ribbon.Colors." + name);
			return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
		}

		public static System.Windows.Media.Brush GetThemeBrush(string name = "AccentBaseColorBrush")
		{
			return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Fluent.Ribbon.Brushes." + name);
		}

		/// <summary>
		/// Maps a sync action to its localized label; unmapped values return the fixed text
		/// "Undetermined".
		/// </summary>
		internal static string GetLicenseText(LicenseHost.SyncAction action)
		{
			switch (action)
			{
			case LicenseHost.SyncAction.CopyRight:
				return Configuration2.Localizer.GetInstance()["COPYRIGHT"];
			case LicenseHost.SyncAction.CopyToLeft:
				return Configuration2.Localizer.GetInstance()["COPYTOLEFT"];
			case LicenseHost.SyncAction.DeleteRight:
				return Configuration2.Localizer.GetInstance()["DELETERIGHT"];
			case LicenseHost.SyncAction.DeleteLeft:
				return Configuration2.Localizer.GetInstance()["DELETELEFT"];
			case LicenseHost.SyncAction.NoAction:
				return Configuration2.Localizer.GetInstance()["NOACTION"];
			default:
				return "Undetermined";
			}
		}

		/// <summary>
		/// Reverses GetLicenseText by comparing against the current language's labels. A label
		/// saved under another language, or any other text, therefore ends as NoAction.
		/// </summary>
		internal static LicenseHost.SyncAction ParseLicenseType(string text)
		{
			if (text == Configuration2.Localizer.GetInstance()["COPYTOLEFT"])
			{
				return LicenseHost.SyncAction.CopyToLeft;
			}
			if (text == Configuration2.Localizer.GetInstance()["COPYRIGHT"])
			{
				return LicenseHost.SyncAction.CopyRight;
			}
			if (text == Configuration2.Localizer.GetInstance()["DELETELEFT"])
			{
				return LicenseHost.SyncAction.DeleteLeft;
			}
			if (text == Configuration2.Localizer.GetInstance()["DELETERIGHT"])
			{
				return LicenseHost.SyncAction.DeleteRight;
			}
			if (text == Configuration2.Localizer.GetInstance()["NOACTION"])
			{
				return LicenseHost.SyncAction.NoAction;
			}
			return LicenseHost.SyncAction.NoAction;
		}

		/// <summary>
		/// Only a leading "SkyDrive" is renamed, and only for the "OneDrive" type. For example,
		/// "SkyDrive Personal" becomes "OneDrive Personal".
		/// </summary>
		internal static string NormalizeCloudName(string cloudType, string name)
		{
			if (cloudType == "OneDrive" && name.StartsWith("SkyDrive"))
			{
				name = Regex.Replace(name, "^SkyDrive", "OneDrive");
			}
			return name;
		}

		/// <summary>
		/// Hashes the UTF-8 bytes of text and returns the digest as 32 lowercase hex characters,
		/// with the dashes from BitConverter removed.
		/// </summary>
		internal static string ComputeMd5Hash(string text)
		{
			byte[] bytes = new UTF8Encoding().GetBytes(text);
			return BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", string.Empty).ToLower();
		}

		internal static void ApplyThemeToForm(System.Windows.Forms.Form form)
		{
			// The theme's colours are WPF resources; where WPF doesn't exist (Mono), the form keeps its default colours.
			if (Type.GetType("System.Windows.Application, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null) return;
			form.BackColor = GetThemeColor("IdealForegroundColor");
			ApplyThemeToControls(form.Controls);
		}

		/// <summary>
		/// Buttons and button-style radio buttons get flat accent styling, and 3D-bordered text
		/// boxes get a single border. Any other control with children is walked recursively.
		/// Because these are else-if branches, children inside a button or text box are never
		/// visited.
		/// </summary>
		private static void ApplyThemeToControls(System.Windows.Forms.Control.ControlCollection controls)
		{
			foreach (object item in controls)
			{
				if (item is System.Windows.Forms.Button)
				{
					(item as System.Windows.Forms.Button).FlatAppearance.BorderColor = GetThemeColor("AccentColor40");
					(item as System.Windows.Forms.Button).FlatAppearance.MouseOverBackColor = GetThemeColor("AccentColor20");
					(item as System.Windows.Forms.Button).FlatAppearance.MouseDownBackColor = GetThemeColor("AccentColor40");
					(item as System.Windows.Forms.Button).BackColor = System.Drawing.Color.Transparent;
					(item as System.Windows.Forms.Button).FlatAppearance.BorderSize = 1;
					(item as System.Windows.Forms.Button).FlatStyle = System.Windows.Forms.FlatStyle.Flat;
				}
				else if (item is System.Windows.Forms.RadioButton && (item as System.Windows.Forms.RadioButton).Appearance == System.Windows.Forms.Appearance.Button)
				{
					(item as System.Windows.Forms.RadioButton).FlatStyle = System.Windows.Forms.FlatStyle.Flat;
					(item as System.Windows.Forms.RadioButton).FlatAppearance.BorderColor = GetThemeColor("AccentColor40");
					(item as System.Windows.Forms.RadioButton).FlatAppearance.MouseOverBackColor = GetThemeColor("AccentColor40");
					(item as System.Windows.Forms.RadioButton).FlatAppearance.CheckedBackColor = GetThemeColor("AccentColor20");
				}
				else if (item is System.Windows.Forms.TextBox)
				{
					// Only Fixed3D borders change; text boxes with no border or an already single
					// border keep it.
					if ((item as System.Windows.Forms.TextBox).BorderStyle == System.Windows.Forms.BorderStyle.Fixed3D)
					{
						(item as System.Windows.Forms.TextBox).BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
					}
				}
				else if (item is System.Windows.Forms.Control && (item as System.Windows.Forms.Control).Controls != null)
				{
					ApplyThemeToControls((item as System.Windows.Forms.Control).Controls);
				}
			}
		}
	}
}
