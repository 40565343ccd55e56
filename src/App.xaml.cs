/*
 * Keeps a single running copy of the app. The first instance builds the main window, reads its
 * command-line files, shows either a splash or the window, and starts an update check. Later
 * instances forward their arguments, or a "NoBook" marker, to the first instance and shut down.
 * Forwarded arguments go through the same parsing under a lock, then fulfillment and book opening
 * are run on the window's dispatcher.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using DE.Model.Utils;
using DE.View;

namespace DE
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Library size above which the splash window is shown instead of showing the main window
		/// directly.
		/// </summary>
		private const int BOOK_COUNT_TO_SPLASH = 100;
		private static readonly SingleInstance singleInstance;

		public static MainWindow window;

		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);

		static App()
		{
			singleInstance = new SingleInstance();
			// The UI culture and the default Language of every FrameworkElement follow the user's
			// current culture, so WPF formats text with that locale.
			System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(
				System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			if (singleInstance.IsFirstInstance)
			{
				//listen for arguments from successive instances
				singleInstance.ArgumentsReceived +=
					new SingleInstance.ArgEvent(OnArgsRecieved);
				singleInstance.ListenForArgumentsFromSuccessiveInstances();

				window = new MainWindow();
				if (e.Args != null)
				{
					// Must run after the window exists, because it writes into the window's fnames
					// and BookToOpenPath.
					HandleStartUpArgs(e.Args);
				}
				window.fulfillmentCount = window.fnames.Count;

				// Show app view
				if (ModelUtils.GetBookCount() > BOOK_COUNT_TO_SPLASH) {
					Splasher.Splash = new SplashWindow();
					Splasher.ShowSplash();
				} else {
					window.Show();
				}

				// Start check for update
				int UpdateStatus = window.CheckForUpdate();
				window.perform(UpdateStatus);
			}
			else
			{
				if (e.Args != null && e.Args.Length > 0)
				{
					//Pass command line arguments to the main instance...
					singleInstance.PassArgumentsToFirstInstance(e.Args);
				}
				else
				{
					// Tells the first instance to bring its window to the front without opening
					// anything.
					singleInstance.PassArgumentsToFirstInstance(new string[]{"NoBook"});
				}

				this.Shutdown();
			}
			base.OnStartup(e);
		}

		private void OnArgsRecieved(object sender, ArgumentsReceivedEventArgs e)
		{
			// Serializes forwarded argument batches so fnames and BookToOpenPath are not updated
			// by two batches at once.
			lock (this)
			{
				int windowCnt;

				if (window != null && e.Args != null)
				{

					if (e.Args.Length > 0 && e.Args[0] == "NoBook")
					{
						window.BringtoFront();
						return;
					}

					windowCnt = window.fnames.Count;
					HandleStartUpArgs(e.Args);
					window.fulfillmentCount = window.fnames.Count;
					// Fulfill is started only when the queue was empty before this batch;
					// otherwise the new entries join the existing queue.
					if (windowCnt == 0 && window.fnames.Count > 0)
					{
						window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
							 new Action(
								delegate()
								{
									window.Fulfill();
								}
							));
					}

					// Open book with specified book path
					if (window.BookToOpenPath != "")
					{
						window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
							new Action(
								delegate()
								{
									if (window.BookToOpenPath != "") window.OpenBookWithoutLibrary(window.BookToOpenPath);
								}
							));
					}
				}
			}
		}

		/// <summary>
		/// Closes the reading overlay whenever the application loses activation.
		/// </summary>
		private void ApplicationDeactivated(object sender, System.EventArgs e) {
			if (window != null && window.ReadingView != null)
				window.ReadingView.CloseOverlay();
		}

		private void HandleStartUpArgs(string[] Args)
		{
			string StartupBook = "";
			string BookToOpen = "";

			for (int i = 0; i < Args.Length; i++)
			{
				StartupBook = Args[i];

				// acsm file
				if (ModelUtils.GetFileType(StartupBook) == FILE_TYPE.ACSM)
				{
					int windowCnt = 1;
					// Reads the window count on the UI thread. An acsm file is queued only if one
					// window is open or a queue already exists; with a second window open and an
					// empty queue, the file is dropped.
					window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send,
						new Action(
							delegate()
							{
							windowCnt = Application.Current.Windows.Count;
							}
						));
					if (windowCnt == 1 || window.fnames.Count > 0) window.fnames.Add(StartupBook);
				}
				
				// book file
				else if (ModelUtils.GetFileType(StartupBook) == FILE_TYPE.EPUB ||
						 ModelUtils.GetFileType(StartupBook) == FILE_TYPE.PDF)
				{
					// Only the last epub or pdf argument is kept: for a.epub then b.pdf, b.pdf is
					// opened.
					BookToOpen = StartupBook;
				}
			}

			// Always overwritten, so a batch with no book file resets the path to "".
			window.BookToOpenPath = BookToOpen;
		}
	}
}
