/*
 * Runs the WPF application so that only the first launch does real work. The static constructor
 * sets process-wide UI and networking defaults before any instance exists. In the first instance,
 * OnStartup listens for messages from later launches, applies DPI awareness and the theme, and
 * starts the TransferManager singleton; a later launch forwards its first argument and exits.
 * Unhandled exceptions go to one modal error window at a time, and OnExit disposes the guard and
 * stops the transfer manager.
 */
namespace CydeTro {
	using System;
	using System.Net;
	using System.Runtime.InteropServices;
	using System.Windows;
	using System.Windows.Forms;
	using System.Windows.Threading;

	using ErrorReporting;

	using GalaSoft.MvvmLight.Messaging;
	using GalaSoft.MvvmLight.Threading;

	using Shared.Helpers;

	using SingleInstance;
	using ColorRendering;
	using EventData;
	using CloudTransfer2;
	using Fluent;

	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class ClusterApp : System.Windows.Application {
		private SingleInstanceGuard singleInstanceGuard;
		/// <summary>
		/// Static and shared by both exception handlers; true only while an error window is being
		/// shown.
		/// </summary>
		private static bool isShowingError = false;
		
		[DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
		private static extern bool SetProcessDPIAware();

		static ClusterApp(){
			// Initializing here lets ShowErrorReport later marshal onto the UIDispatcher.
			DispatcherHelper.Initialize();
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

			CommonHelpers.SetBrowserEmulationVersion();
			// The |= adds TLS 1.1 and 1.2 and keeps any protocols already enabled.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			// Any exception from setting the limit is swallowed, so startup continues.
			try {
				ServicePointManager.DefaultConnectionLimit = 300;
			} catch {}
		}

		protected override void OnStartup(StartupEventArgs a) {
			base.OnStartup(a);

			singleInstanceGuard = new SingleInstanceGuard(new Guid("C427A463-8AA4-4E29-8CB5-A9D6AA37131C"));

			if(singleInstanceGuard.IsFirstInstance()) {
				singleInstanceGuard.MessageReceived += OnInstanceMessageReceived;
				singleInstanceGuard.StartListening();

				// Major version 6 or above means Vista or later, where SetProcessDPIAware is
				// available.
				if(Environment.OSVersion.Version.Major >= 6) {
					SetProcessDPIAware();
				}

				System.Windows.Forms.Application.EnableVisualStyles();
				System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
				// Add in the theme
				ThemeManager.AddTheme(new Uri("pack://application:,,,/Resources/Colorful.Red.xaml"));
				ThemeManager.ChangeTheme(
					Current,
					AppSettings.SettingsStore.GetInstance().settingsFile.GetString("Theme")
				);
				
				Messenger.Default.Register<NotificationMessage<string>>(
					this,
					(message) => {
						if(message.Notification == "themeChanged") {
							ToolStripManager.Renderer = new AccentMenuRenderer();
						}
					}
				);

				TransferManager.GetInstance().Start();
			} else {
				// With no arguments, an empty string is still sent so the first instance is
				// notified.
				String arg = "";

				if(a.Args.Length != 0) {
					arg = a.Args[0];
				}

				singleInstanceGuard.SendMessage(arg);

				Environment.Exit(0);
			}

			// Only the first instance gets here, because the other branch exits the process.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
		}
		
		protected override void OnExit(ExitEventArgs a){
			singleInstanceGuard.Dispose();

			TransferManager.GetInstance().Stop();

			base.OnExit(a);
		}

		/// <summary>
		/// The payload is ignored, so every forwarded launch just brings up the main window.
		/// </summary>
		private void OnInstanceMessageReceived(Object a, DataEventArgs<string> e) {
			UserInterface.Dialogs2.ShowMainWindow();
		}

		private static void OnUnhandledException(Object a, UnhandledExceptionEventArgs b) {
			ShowErrorReport((Exception) b.ExceptionObject);
		}
		private static void OnDispatcherUnhandledException(Object a, DispatcherUnhandledExceptionEventArgs b) {
			ShowErrorReport(b.Exception);
			// Marking it handled keeps the application running after a UI-thread exception.
			b.Handled = true;
		}

		private static void ShowErrorReport(Exception a) {
			// While a report is open, later exceptions are dropped rather than opening more
			// windows.
			if(isShowingError)return;
			isShowingError = true;

			ErrorReportViewModel vm = new ErrorReportViewModel();
			vm.Ex = a;
			
			// Invoke blocks until ShowDialog returns, so the flag is cleared only after the window
			// closes.
			DispatcherHelper.UIDispatcher.Invoke(() => {
				ErrorReport.SendErrorWindow sendErrorWindow =
					new ErrorReport.SendErrorWindow();

				sendErrorWindow.DataContext = vm;

				vm.Completed += (s,e) => {
					sendErrorWindow.Close();
				};
				
				sendErrorWindow.ShowDialog();
			});

			isShowingError = false;
		}
	}
}
