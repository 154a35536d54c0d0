/*
 * Runs the main editor window for a timbre: it loads the SndTimbre held in Timbre from XML, saves
 * it back, plays it once or in a repeating loop, exports it to a WAV file, and passes menu,
 * toolbar and key shortcuts on to the spectrum and envelope tab controls. The isSaved flag and the
 * file path are shared by the file actions: New, Open, drop and Closing ask about unsaved changes
 * first, and after choosing Yes they go on only if the save left isSaved true. Win32 hooks fit a
 * maximized window to the nearest monitor's work area and let named edge rectangles start a system
 * resize.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using Microsoft.Win32;
using scriptum;


namespace Pelrinor
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{

		/// <summary>
		/// Start of the window title; windowTitleUpdate appends the file name and an asterisk while
		/// changes are unsaved.
		/// </summary>
		const string TITLE = "Pelrinor Timbre";
		const int WM_SYSCOMMAND = 0x112;

		/// <summary>
		/// The timbre being edited. InitTimbre and openFile replace the whole object and then raise
		/// PropertyChanged, so bindings switch to the new instance.
		/// </summary>
		public SndTimbre Timbre { get; set; }

		#region WindowMaximize
		/// <summary>
		/// Fills a MONITORINFO for the given monitor; WmGetMinMaxInfo uses it to read the monitor
		/// and work-area rectangles.
		/// </summary>
		[DllImport("user32")]
		internal static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);
		[DllImport("User32")]
		internal static extern IntPtr MonitorFromWindow(IntPtr handle, Int32 flags);

		/// <summary>
		/// Sequential layout so the fields line up with the native point pairs inside MINMAXINFO.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct POINT
		{
			public int x;
			public int y;

			public POINT(int x, int y)
			{
				this.x = x;
				this.y = y;
			}
		}

		/// <summary>
		/// Copied out of the lParam buffer and written back to it; the field order must stay as
		/// declared for the marshaler.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MINMAXINFO
		{
			public POINT ptReserved;
			public POINT ptMaxSize;
			public POINT ptMaxPosition;
			public POINT ptMinTrackSize;
			public POINT ptMaxTrackSize;
		}

		/// <summary>
		/// Native rectangle in pixels, where right and bottom are edge coordinates, not a width and
		/// a height.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left, top, right, bottom;

			public static readonly RECT Empty = new RECT();

			public int Width
			{
				get { return Math.Abs(right - left); }  // Abs needed for BIDI OS
			}
			public int Height { get { return bottom - top; } }

			public RECT(int left, int top, int right, int bottom)
			{
				this.left = left;
				this.top = top;
				this.right = right;
				this.bottom = bottom;
			}


			public RECT(RECT rcSrc)
			{
				this.left = rcSrc.left;
				this.top = rcSrc.top;
				this.right = rcSrc.right;
				this.bottom = rcSrc.bottom;
			}

			/// <summary>
			/// True for zero or negative extent on either axis, e.g. left 10 and right 10 is empty.
			/// This differs from Empty, which the == operator matches only when all four fields are
			/// zero.
			/// </summary>
			public bool IsEmpty { get { return left >= right || top >= bottom; } }
			public override string ToString()
			{
				if (this == Empty) { return "RECT {Empty}"; }
				return "RECT { left : " + left + " / top : " + top + " / right : " + right + " / bottom : " + bottom + " }";
			}

			public override bool Equals(object obj)
			{
				if (!(obj is RECT)) { return false; }
				return (this == (RECT)obj);
			}



			public override int GetHashCode()
			{
				// Sum of the four field hashes. Rectangles that are equal under == get equal sums,
				// while different ones such as (1,0,0,0) and (0,1,0,0) share a hash.
				return left.GetHashCode() + top.GetHashCode() + right.GetHashCode() + bottom.GetHashCode();
			}


			public static bool operator ==(RECT rect1, RECT rect2)
			{
				return (rect1.left == rect2.left && rect1.top == rect2.top && rect1.right == rect2.right && rect1.bottom == rect2.bottom);
			}

			public static bool operator !=(RECT rect1, RECT rect2)
			{
				return !(rect1 == rect2);
			}

		}

		/// <summary>
		/// A class rather than a struct, so GetMonitorInfo receives it as a pointer. cbSize is set
		/// to the marshaled size when the object is built.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public class MONITORINFO
		{
			public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
			public RECT rcMonitor = new RECT();
			public RECT rcWork = new RECT();
			public int dwFlags = 0;
		}
		#endregion

		/// <summary>
		/// Runs on SourceInitialized, once the native window exists. It stores the HwndSource whose
		/// Handle ResizeWindow sends to, and attaches WndProc.
		/// </summary>
		private void InitializeWindowSource(object sender, EventArgs e)
		{
			hwndSource = PresentationSource.FromVisual((Visual)sender) as HwndSource;
			hwndSource.AddHook(WndProc);
		}

		/// <summary>
		/// ResizeWindow adds these values to a command code, so the numbers themselves matter, not
		/// just the names.
		/// </summary>
		public enum ResizeDirection
		{
			Left = 1,
			Right = 2,
			Top = 3,
			TopLeft = 4,
			TopRight = 5,
			Bottom = 6,
			BottomLeft = 7,
			BottomRight = 8,
		}

		/// <summary>
		/// Returns zero and leaves handled false, so every message passes on to normal processing.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			return IntPtr.Zero;
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// Sends the system command 61440 plus the direction value, e.g. BottomRight (8) sends
		/// 61448. It needs hwndSource, which is null until SourceInitialized has fired.
		/// </summary>
		private void ResizeWindow(ResizeDirection direction)
		{
			SendMessage(hwndSource.Handle, WM_SYSCOMMAND, (IntPtr)(61440 + direction), IntPtr.Zero);
		}

		/// <summary>
		/// Maps the name of the pressed edge rectangle to a direction; a rectangle with any other
		/// name does nothing.
		/// </summary>
		private void Resize(object sender, MouseButtonEventArgs e)
		{
			Rectangle ele = sender as Rectangle;
			switch (ele.Name)
			{
				case "ResizeTop":
					this.ResizeWindow(ResizeDirection.Top);
					break;
				case "ResizeBottom":
					this.ResizeWindow(ResizeDirection.Bottom);
					break;
				case "ResizeLeft":
					this.ResizeWindow(ResizeDirection.Left);
					break;
				case "ResizeRight":
					this.ResizeWindow(ResizeDirection.Right);
					break;
				case "ResizeTopLeft":
					this.ResizeWindow(ResizeDirection.TopLeft);
					break;
				case "ResizeTopRight":
					this.ResizeWindow(ResizeDirection.TopRight);
					break;
				case "ResizeBottomLeft":
					this.ResizeWindow(ResizeDirection.BottomLeft);
					break;
				case "ResizeBottomRight":
					this.ResizeWindow(ResizeDirection.BottomRight);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Set by InitializeWindowSource; null before the window source is initialized.
		/// </summary>
		private HwndSource hwndSource;





		/// <summary>
		/// Attaches WindowProc to the same window. It is registered in the constructor after
		/// InitializeWindowSource, so it runs after that handler.
		/// </summary>
		private void win_SourceInitialized(object sender, EventArgs e)
		{
			IntPtr handle = new WindowInteropHelper(this).Handle;
			HwndSource.FromHwnd(handle).AddHook(new HwndSourceHook(WindowProc));
		}

		/// <summary>
		/// Only message 0x0024 is handled and marked handled. Every other message returns zero,
		/// unhandled, so WPF processes it as usual.
		/// </summary>
		private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			switch (msg)
			{
				case 0x0024:
					WmGetMinMaxInfo(hwnd, lParam);
					handled = true;
					break;
			}

			return (IntPtr)0;
		}

		/// <summary>
		/// Sets the maximized position and size so the window covers the nearest monitor's work
		/// area rather than the whole monitor. Position is the work area's offset inside the
		/// monitor and size is its extent: a monitor of 0..1920 by 0..1080 with a work area of
		/// 0..1920 by 0..1040 gives position (0,0) and size 1920 by 1040. When no monitor is
		/// returned, the struct is written back unchanged.
		/// </summary>
		private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
		{

			MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

			int MONITOR_DEFAULTTONEAREST = 0x00000002;
			IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

			if (monitor != IntPtr.Zero)
			{

				MONITORINFO monitorInfo = new MONITORINFO();
				GetMonitorInfo(monitor, monitorInfo);
				RECT rcWorkArea = monitorInfo.rcWork;
				RECT rcMonitorArea = monitorInfo.rcMonitor;
				mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
				mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
				mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
				mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
			}

			// Copies the edited local struct back into the caller's buffer; without this the
			// changes would be lost.
			Marshal.StructureToPtr(mmi, lParam, true);
		}

		/// <summary>
		/// Runs on the UI thread for each loop pass, so Play can update the progress bar. It then
		/// rereads the pause from the first space-separated token of the combo text, e.g. "500 ms"
		/// gives 500, and the worker sleeps for that value on its next pass.
		/// </summary>
		private void backgroundLoop_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			Play();
			loopWait = Int32.Parse(LoopSleepMainCombo.Text.Split(' ')[0]);
		}

		/// <summary>
		/// Extra milliseconds the loop worker sleeps on each pass, truncated to int.
		/// </summary>
		public double renderTime = 0;
		/// <summary>
		/// Written on the UI thread by the progress handler and read on the worker thread; zero
		/// until the first report.
		/// </summary>
		private int loopWait = 0;
		/// <summary>
		/// Export progress dialog; bw_RunWorkerCompleted closes it.
		/// </summary>
		private ExportProgress form;

		/// <summary>
		/// Each pass asks the UI thread to play, then sleeps for the timbre's total time, the pause
		/// and renderTime, e.g. 1000 + 500 + 0 ms. ReportProgress does not wait for Play, so these
		/// sleeps set the period, not the end of playback. Cancellation is noticed only between
		/// passes, after all three sleeps.
		/// </summary>
		private void backgroundLoop_DoWork(object sender, DoWorkEventArgs e)
		{
			while (!backgroundLoop.CancellationPending)
			{
				backgroundLoop.ReportProgress(0);
				Thread.Sleep((int)Timbre.Total_Time);
				Thread.Sleep(loopWait);
				Thread.Sleep((int)renderTime);
			}

		}

		/// <summary>
		/// Passes on to the array constructor, which reads App.args itself, so the null given here
		/// has no effect.
		/// </summary>
		public MainWindow()
			: this(null)
		{
			

		}

		/// <summary>
		/// Loads the file named by the first start argument, or makes a new timbre, before
		/// InitializeComponent runs, so the named controls are still null at that point; InitTimbre
		/// checks LoopSleepMainCombo for this reason.
		/// </summary>
		public MainWindow(string[] args)
		{
			// The parameter is replaced by App.args, so an argument passed by the caller is
			// ignored.
			args = App.args;
			if (args != null && args.Length > 0 && File.Exists(args[0]))
			{
				this.openFile(args[0]);
				// A file that could not be read leaves no timbre, so a new one is made.
				if (this.Timbre == null)
				{
					this.InitTimbre();
				}
			}
			else
			{
				this.InitTimbre();
			}
			InitializeComponent();
			// The native handle does not exist yet; the hook is attached when SourceInitialized
			// fires.
			SourceInitialized += InitializeWindowSource;

			#region SaveFileDialog
			saveTimbre.DefaultExt = "timbre";
			saveTimbre.Filter = "Timbre file|*.timbre";
			saveTimbre.RestoreDirectory = true;
			saveTimbre.Title = "Save current Timbre";
			#endregion

			#region OpenFileDialog
			openTimbre.DefaultExt = "timbre";
			openTimbre.Filter = "Timbre file|*.timbre";
			// A file opened from the start argument has already set the folder.
			if (string.IsNullOrEmpty(openTimbre.InitialDirectory))
			{
				openTimbre.InitialDirectory = Environment.CurrentDirectory;
			}
			openTimbre.RestoreDirectory = true;
			openTimbre.Title = "Open Timbre";
			#endregion

			#region ExportWaveDialog
			saveExportWave.DefaultExt = "wav";
			saveExportWave.Filter = "WAV file|*.wav";
			saveExportWave.RestoreDirectory = true;
			saveExportWave.Title = "Export to .wav file";
			#endregion

			#region BackgroundworkerLoop
			backgroundLoop.WorkerReportsProgress = true;
			backgroundLoop.WorkerSupportsCancellation = true;

			this.backgroundLoop.DoWork += this.backgroundLoop_DoWork;
			this.backgroundLoop.ProgressChanged += this.backgroundLoop_ProgressChanged;
			#endregion

			// Both the load path and the new path end here as saved, and the first title is drawn.
			isSaved = true; this.windowTitleUpdate();
			{
				this.SourceInitialized += this.win_SourceInitialized;
			}


		}

		/// <summary>
		/// Drives repeat playback and is set up in the constructor for progress and cancellation.
		/// Its IsBusy value is the loop's on or off state for LoopMainButton_Click and
		/// StopMainButton_Click.
		/// </summary>
		private BackgroundWorker backgroundLoop = new BackgroundWorker();

		/// <summary>
		/// Stops the loop, any render and the media player first, then replaces Timbre with a new
		/// one. The path is cleared, so the next save asks for a name, and the pause choice is
		/// reset once the combo exists.
		/// </summary>
		public void InitTimbre()
		{
			this.StopMainButton_Click(this, null);
			this.Timbre = new SndTimbre(true);
			OnPropertyChanged("Timbre");
			this.file = string.Empty;
			this.isSaved = true;
			if (this.LoopSleepMainCombo != null)
			{
				this.LoopSleepMainCombo.SelectedIndex = 0;
			}
			this.windowTitleUpdate();
		}

		public bool isSaved = true;
		/// <summary>
		/// Marks the content as changed. The title is redrawn only on the first change after a
		/// save, so repeated edits do not rebuild it.
		/// </summary>
		public void dataModified()
		{
			bool wasSaved = this.isSaved;
			this.isSaved = false;
			if (wasSaved)
			{
				this.windowTitleUpdate();
			}
		}

		/// <summary>
		/// Reads the file twice: once into an XPath document to look for a Basic element, then
		/// again with XmlSerializer. A file with no Basic element is read as the LegacyA type and
		/// converted with Timbre111; any other file deserializes directly. On success the open
		/// dialog's folder, Timbre, file and title are updated.
		/// </summary>
		private void openFile(string path)
		{
			FileStream fs = null;
			try
			{
				fs = new FileStream(path, FileMode.Open, FileAccess.Read);
				XmlReaderSettings settings = new XmlReaderSettings();
				// DTDs are skipped and no resolver is set, so no external entities or documents
				// are loaded while probing the format.
				settings.DtdProcessing = DtdProcessing.Ignore;
				settings.XmlResolver = null;
				settings.CloseInput = true;
				XmlReader reader = XmlReader.Create(fs, settings);
				XPathDocument doc = new XPathDocument(reader);
				reader.Close();
				XPathNavigator nav = doc.CreateNavigator();
				// Matches a Basic element at any depth of the document.
				XPathNodeIterator iterator = (XPathNodeIterator)nav.Evaluate("//Basic");
				// A second stream is opened because the reader, with CloseInput set, closed the
				// first one.
				fs = new FileStream(path, FileMode.Open, FileAccess.Read);
				if (iterator.Count == 0)
				{
					this.Timbre = ((Pelrinor.LegacyA.SndTimbre)(new XmlSerializer(typeof(Pelrinor.LegacyA.SndTimbre))).Deserialize(fs)).Timbre111();
				}
				else
				{

					this.Timbre = (SndTimbre)(new XmlSerializer(typeof(SndTimbre))).Deserialize(fs);
				}
				fs.Close();
				// Later Open dialogs start in this file's folder.
				this.openTimbre.InitialDirectory = System.IO.Path.GetDirectoryName(path);
				this.OnPropertyChanged("Timbre");
				this.file = path;
				isSaved = true;
				this.windowTitleUpdate();
			}
			catch (Exception ex) when (ex is InvalidOperationException || ex is XmlException)
			{
				// XmlSerializer reports unreadable content as InvalidOperationException, and a file
				// that is not well-formed XML gives XmlException. Timbre, file and isSaved are
				// assigned only after deserialization returns, so on this path they keep their old
				// values.
				MessageBox.Show("I cann't understand the selected file :(\r\nMake sure it contain a proper Pelrinor Timbre description.", "Error reading the file", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			finally
			{
				// Closes the stream that a failed read left open.
				if (fs != null)
				{
					fs.Close();
				}
			}
		}

		/// <summary>
		/// Path of the current file. Empty means it has never been saved, which sends
		/// ToolbarSaveFile_Click to Save As.
		/// </summary>
		public string file = string.Empty;
		private void windowTitleUpdate()
		{
			// The spaces push the bracketed file name to the right. An empty path shows [], and
			// unsaved state adds a trailing asterisk, e.g. [bell.timbre]*.
			this.Title = TITLE + "                                                      [" + System.IO.Path.GetFileName(file) + "]" + (isSaved ? string.Empty : "*");
		}

		/// <summary>
		/// Kept as fields so each dialog keeps its last file name between uses; ToolbarExport_Click
		/// depends on this to suggest a name only once.
		/// </summary>
		private SaveFileDialog saveExportWave = new SaveFileDialog();
		private SaveFileDialog saveTimbre = new SaveFileDialog();
		private OpenFileDialog openTimbre = new OpenFileDialog();


		/// <summary>
		/// Builds a function for the current timbre over its total time and plays it, with progress
		/// shown on ProgressBarMain. The Play button calls it, and so does the loop worker's
		/// progress handler on the UI thread.
		/// </summary>
		public void Play()
		{
			FunParm parm = new FunParm(Timbre.Total_Time);
			Function master = FunMaster.Timbre(parm, Timbre);


			master.Play(ProgressBarMain);

		}

		private void About_Click(object sender, RoutedEventArgs e)
		{
			About about = new About();
			about.Owner = Window.GetWindow(this);
			about.ShowDialog();
		}

		private void MultiEdit_Click(object sender, RoutedEventArgs e)
		{
			MultiEdit meditor = new MultiEdit();
			meditor.Owner = Window.GetWindow(this);
			meditor.Timbre = Timbre;
			meditor.Harmonic = Timbre.PitchEnvelope;
			// Spectrum redraws stay off while the modal editor changes the timbre; the envelope
			// graph is then redrawn in one pass to show the edits.
			SndSpectrumGraphCtrl.suspendRedraw = true;
			meditor.ShowDialog();
			SndSpectrumGraphCtrl.suspendRedraw = false;
			EnvelopeTabContent.GraphEnvelope.DrawAllHarmonics(true);
			EnvelopeTabContent.GraphEnvelope.DrawKeypoints();
		}

		private void PlayMainButton_Click(object sender, RoutedEventArgs e)
		{
			Play();
		}

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Copies the handler to a local first, so an unsubscribe between the check and the call
		/// cannot leave a null delegate.
		/// </summary>
		private void OnPropertyChanged(string propName)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propName));
			}
		}

		#endregion
		private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged bubbles up from nested selectors, so the spectrum graph is resized
			// only when this tab control itself selected a TabItem. The envelope shape is
			// refreshed on any selection change while that tab is selected.
			if (SpectrumTab.IsSelected && e.AddedItems.Count > 0 && e.AddedItems[0].GetType() == typeof(TabItem) && e.OriginalSource.GetType() == typeof(TabControl) && ((TabControl)e.OriginalSource).Name == tabControl.Name)
			{
				SpectrumTabContent.Graph.Canvas_SizeChanged(this, null);
			}
			if (EnvelopeTab.IsSelected)
			{
				EnvelopeTabContent.KeyPoint.UpdateEnvelopeWaveShape(this, null);
			}
		}


		/// <summary>
		/// Serializes Timbre with a serializer made for its runtime type and overwrites any
		/// existing file. Only I/O and access errors are caught, and isSaved becomes true only
		/// after the stream is written and closed.
		/// </summary>
		private void saveToFile(string filename)
		{
			XmlSerializer writer =
				new XmlSerializer(this.Timbre.GetType());

			try
			{
				using (FileStream file =
					new FileStream(filename, FileMode.Create))
				{
					writer.Serialize(file, this.Timbre);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// isSaved keeps its value, so unsaved changes are still asked about on close.
				MessageBox.Show(ex.Message, "Error saving the file", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			this.isSaved = true;
			windowTitleUpdate();
		}

		private void menu_FileSaveAs_Click(object sender, RoutedEventArgs e)
		{
			// Cancelling the dialog changes nothing. The path is stored before saving, so a failed
			// save still leaves the new name as the current file.
			if (saveTimbre.ShowDialog() == true)
			{
				this.file = saveTimbre.FileName;
				saveToFile(file);
				this.windowTitleUpdate();
			}
		}

		private void LoopMainButton_Click(object sender, RoutedEventArgs e)
		{
			// IsBusy decides the toggle: while a cancel is still finishing, IsBusy stays true, so
			// another press cancels again instead of starting a second run.
			if (!backgroundLoop.IsBusy)
			{
				LoopBackgroundPath.Fill = (Brush)this.FindResource("ScarBrush");
				backgroundLoop.RunWorkerAsync();
			}
			else
			{
				LoopBackgroundPath.Fill = (Brush)this.FindResource("ButtonPearlBrush");
				backgroundLoop.CancelAsync();
			}
		}

		/// <summary>
		/// Stops all three sound sources: the loop, through its toggle so the button brush resets
		/// as well, any running export render, and the media player.
		/// </summary>
		private void StopMainButton_Click(object sender, RoutedEventArgs e)
		{
			if (backgroundLoop.IsBusy)
			{
				this.LoopMainButton_Click(null, null);
			}
			if (Function.backgroundRenderer.IsBusy == true)
			{
				Function.backgroundRenderer.CancelAsync();
			}
			Function.mediaPlayer.Stop();

		}

		/// <summary>
		/// Returns Yes, No or Cancel. Callers treat Yes as save first and go on only if isSaved is
		/// then true.
		/// </summary>
		private System.Windows.MessageBoxResult UnsavedChangesWarning()
		{
			return SndMessageBox.Show("There are some unsaved changes.\r\nDo you want to save them first?", "Unsaved changes", this);
		}

		private void ToolbarNewFile_Click(object sender, RoutedEventArgs e)
		{
			if (isSaved)
			{
				this.InitTimbre();
			}
			else
			{
				// Yes saves, possibly through Save As, and makes a new timbre only if the save
				// succeeded, so dismissing the Save As dialog keeps the current timbre.
				switch (UnsavedChangesWarning())
				{
					case MessageBoxResult.Yes:
						this.ToolbarSaveFile_Click(this, null);
						if (this.isSaved) { this.InitTimbre(); }
						break;
					case MessageBoxResult.No:
						this.InitTimbre();
						break;
					case MessageBoxResult.Cancel:
						break;
				}
			}
		}
		private void ToolbarOpenFile_Click(object sender, RoutedEventArgs e)
		{
			// Follows the same save-first rule as New; the open dialog appears only after the save
			// question is settled.
			if (isSaved)
			{
				if (openTimbre.ShowDialog() == true)
				{
					this.openFile(openTimbre.FileName);
				}
			}
			else
			{
				switch (UnsavedChangesWarning())
				{
					case MessageBoxResult.Yes:
						this.ToolbarSaveFile_Click(this, null);
						if (this.isSaved && openTimbre.ShowDialog() == true)
						{
							this.openFile(openTimbre.FileName);
						}
						break;
					case MessageBoxResult.No:
						if (openTimbre.ShowDialog() == true)
						{
							this.openFile(openTimbre.FileName);
						}
						break;
					case MessageBoxResult.Cancel:
						break;
				}
			}
		}

		private void ToolbarSaveFile_Click(object sender, RoutedEventArgs e)
		{
			// Saves in place when a path is known; otherwise Save As asks for one.
			if (this.file != string.Empty)
			{
				this.saveToFile(this.file);
			}
			else
			{
				this.menu_FileSaveAs_Click(this, null);
			}
		}

		/// <summary>
		/// Stops playback, then on confirmation sets up a new render worker whose DoWork is the
		/// timbre function's GetStream. The editing controls are disabled and a modal progress
		/// dialog is shown; bw_RunWorkerCompleted enables the controls again and closes the dialog.
		/// </summary>
		private void ToolbarExport_Click(object sender, RoutedEventArgs e)
		{
			StopMainButton_Click(this, null);
			// A name is suggested only while the dialog has none, so a name picked for an earlier
			// export is kept.
			if (String.IsNullOrEmpty(saveExportWave.FileName) && !String.IsNullOrEmpty(file))
			{
				saveExportWave.FileName = System.IO.Path.GetFileNameWithoutExtension(file);
			}
			if (saveExportWave.ShowDialog() == true)
			{
				StopMainButton_Click(this, null);
				// A new worker for each export, so handlers from an earlier export stay off it.
				Function.backgroundRenderer = new BackgroundWorker();
				Function.backgroundRenderer.WorkerSupportsCancellation = true;
				Function.backgroundRenderer.DoWork += FunMaster.Timbre(new FunParm(Timbre.Total_Time), Timbre).GetStream;
				Function.backgroundRenderer.RunWorkerCompleted += bw_RunWorkerCompleted;
				SpectrumTab.IsEnabled = false;
				EnvelopeTab.IsEnabled = false;
				EnvelopeTabContent.IsEnabled = false;
				SpectrumTabContent.IsEnabled = false;
				ToolBox.IsEnabled = false;
				MainMenu.IsEnabled = false;
				form = new ExportProgress();
				form.Owner = this;
				form.Path.Content = saveExportWave.SafeFileName;
				form.ShowDialog();
			}
		}

		/// <summary>
		/// Writes the rendered MemoryStream to the chosen path. Any render error is shown after the
		/// write, and then the progress dialog closes and the controls disabled by the export are
		/// enabled again.
		/// </summary>
		private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			FileStream outStream = null;
			try
			{
				outStream = new FileStream(saveExportWave.FileName, FileMode.Create);
				// With no result, from a cancelled or failed render, an empty file is still
				// created at the chosen path, since FileMode.Create truncates.
				if (e.Error == null && e.Result != null)
				{
					((MemoryStream)e.Result).WriteTo(outStream);
				}
				outStream.Close();

			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				MessageBox.Show(ex.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			finally
			{
				if (outStream != null)
				{
					outStream.Close();
				}
			}
			if (e.Error != null)
			{
				MessageBox.Show(e.Error.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			form.Close();


			SpectrumTab.IsEnabled = true;
			EnvelopeTab.IsEnabled = true;
			EnvelopeTabContent.IsEnabled = true;
			SpectrumTabContent.IsEnabled = true;
			ToolBox.IsEnabled = true;
			MainMenu.IsEnabled = true;
		}

		private void Main_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Yes cancels closing if the save did not succeed, e.g. when the Save As dialog was
			// dismissed; No closes without saving.
			if (!isSaved)
			{
				switch (UnsavedChangesWarning())
				{
					case MessageBoxResult.Yes:
						this.ToolbarSaveFile_Click(this, null);
						if (!this.isSaved)
						{
							e.Cancel = true;
						}
						break;
					case MessageBoxResult.Cancel:
						e.Cancel = true;
						break;
					default:
						break;
				}
			}
		}

		private void Main_DragEnter(object sender, DragEventArgs e)
		{
			// Accepts only file drops; any other data gets no drop effect.
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effects = DragDropEffects.All;
			else
				e.Effects = DragDropEffects.None;
		}

		/// <summary>
		/// Only the first dropped file is opened. With unsaved changes, the same save-first rule as
		/// Open applies.
		/// </summary>
		private void Main_Drop(object sender, DragEventArgs e)
		{
			string[] list = (string[])e.Data.GetData(DataFormats.FileDrop, false);

			if (isSaved)
			{
				this.openFile(list[0]);
				return;
			}

			switch (UnsavedChangesWarning())
			{
				case MessageBoxResult.Yes:
					this.ToolbarSaveFile_Click(null, null);
					if (!this.isSaved)
					{
						break;
					}
					this.openFile(list[0]);
					break;
				case MessageBoxResult.No:
					this.openFile(list[0]);
					break;
				case MessageBoxResult.Cancel:
					break;
				default:
					break;
			}

		}

		#region Menu
		private void menu_FileExit_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void menu_ViewEnvelope_Click(object sender, RoutedEventArgs e)
		{
			EnvelopeTab.IsSelected = true;
		}

		private void menu_ViewSpectrum_Click(object sender, RoutedEventArgs e)
		{
			SpectrumTab.IsSelected = true;
		}

		private void menu_HarmonicPrevious_Click(object sender, RoutedEventArgs e)
		{
			// Does nothing unless the spectrum tab is selected. The focused control is remembered
			// and focused again after the step so keyboard focus stays in place; a data grid cell
			// is left alone.
			if (SpectrumTab.IsSelected)
			{
				Control ele = (Control)FocusManager.GetFocusedElement(this);
				SpectrumTabContent.Harmonic_Previous_Click(sender, e);
				if (ele is Control && ele.GetType() != typeof(DataGridCell))
				{
					ele.Focus();
				}
			}
		}

		private void menu_HarmonicNext_Click(object sender, RoutedEventArgs e)
		{
			if (SpectrumTab.IsSelected)
			{
				Control ele = (Control)FocusManager.GetFocusedElement(this);
				SpectrumTabContent.Harmonic_Next_Click(sender, e);
				if (ele is Control && ele.GetType() != typeof(DataGridCell))
				{
					ele.Focus();
				}
			}
		}

		private void menu_HarmonicAdd_Click(object sender, RoutedEventArgs e)
		{
			SpectrumTabContent.HarmonicAdd_Click(sender, e);
		}

		private void menu_HarmonicClone_Click(object sender, RoutedEventArgs e)
		{
			SpectrumTabContent.HarmonicClone_Click(sender, e);
		}

		private void menu_HarmonicDelete_Click(object sender, RoutedEventArgs e)
		{
			SpectrumTabContent.HarmonicDelete_Click(sender, e);
		}

		private void menu_HarmonicMute_Click(object sender, RoutedEventArgs e)
		{
			// Toggles mute on the current item of Harmonic_List's default collection view, which
			// is the view that list controls bound to that collection move through.
			SndHarmonic harmonic = (SndHarmonic)CollectionViewSource.GetDefaultView(Timbre.Harmonic_List).CurrentItem;
			harmonic.Mute = !harmonic.Mute;
		}

		private void menu_HarmonicPlay_Click(object sender, RoutedEventArgs e)
		{
			SpectrumTabContent.HarmonicPlay_Click(sender, e);
		}

		public KeyPoint GetSelectedKeypointControl()
		{
			// Any tab other than spectrum falls through to the envelope tab's control, so keypoint
			// commands always have a target.
			if (SpectrumTab.IsSelected)
			{
				return SpectrumTabContent.keypointControl;
			}
			else
			{
				return EnvelopeTabContent.keypointControl;
			}
		}

		private void menu_KeypointPrevious_Click(object sender, RoutedEventArgs e)
		{
			this.GetSelectedKeypointControl().KeyPointPrevious_Click(sender, e);
		}

		private void menu_KeypointNext_Click(object sender, RoutedEventArgs e)
		{
			this.GetSelectedKeypointControl().KeyPointNext_Click(sender, e);
		}

		private void menu_KeypointAdd_Click(object sender, RoutedEventArgs e)
		{
			this.GetSelectedKeypointControl().KeyPointCreate_Click(sender, e);
		}

		private void menu_KeypointDelete_Click(object sender, RoutedEventArgs e)
		{
			this.GetSelectedKeypointControl().KeyPointDelete_Click(sender, e);
		}

		private void menu_KeypointAddMulti_Click(object sender, RoutedEventArgs e)
		{
			// Adding and deleting several points always goes to the spectrum tab, whichever tab is
			// selected.
			SpectrumTabContent.HarmonicAddPoints_Click(sender, e);
		}

		private void menu_KeypointDeleteMulti_Click(object sender, RoutedEventArgs e)
		{
			SpectrumTabContent.HarmonicDelPoints_Click(sender, e);
		}

		private void menu_KeypointPlay_Click(object sender, RoutedEventArgs e)
		{
			this.GetSelectedKeypointControl().KeyPointPlay_Click(sender, e);
		}

		private void menu_HelpWebsite_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("http://www.pelrinor.example");
		}

		private void menu_HelpHelp_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.Help.ShowHelp(null, "Pelrinor.chm");
		}
		#endregion
		#region Shortcuts
		private void Main_KeyDown(object sender, KeyEventArgs e)
		{
			//Ctrl+
			if (Keyboard.Modifiers == ModifierKeys.Control)
			{
				switch (e.Key)
				{
					// File
					case Key.N:
						this.ToolbarNewFile_Click(this, null);
						break;
					case Key.O:
						this.ToolbarOpenFile_Click(this, null);
						break;
					case Key.S:
						this.ToolbarSaveFile_Click(this, null);
						break;
					case Key.E:
						this.ToolbarExport_Click(this, null);
						break;
					default:
						break;
				}
			}
			// No modifier keys
			if (Keyboard.Modifiers == ModifierKeys.None)
			{
				switch (e.Key)
				{
					// File
					case Key.F5:
						this.PlayMainButton_Click(this, null);
						break;
					case Key.F6:
						this.LoopMainButton_Click(this, null);
						break;
					case Key.Escape:
						this.StopMainButton_Click(this, null);
						break;
					//Help
					case Key.F1:
						this.menu_HelpHelp_Click(this, null);
						break;

					//Keypoint
					case Key.F11:
						this.menu_KeypointPrevious_Click(this, null);
						break;
					case Key.F12:
						this.menu_KeypointNext_Click(this, null);
						break;

					//Harmonics
					case Key.F9:
						this.menu_HarmonicPrevious_Click(this, null);
						break;
					default:
						break;
				}
				//Special syskey
				if (e.SystemKey == Key.F10)
				{
					this.menu_HarmonicNext_Click(this, null);
					e.Handled = true;
				}
			}
		}
		#endregion

		#region WindowBar
		private void WindowBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A double click toggles maximize instead of starting a drag; DragMove is called only
			// for a single click, while the button is down.
			if (e.ClickCount == 2)
			{
				this.MainMenu_MouseDoubleClick(sender, e);
				return;
			}
			this.DragMove();
		}


		private void MainMenu_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (this.WindowState == WindowState.Normal)
			{
				this.WindowState = WindowState.Maximized;
			}
			else
			{
				this.WindowState = WindowState.Normal;
			}
		}


		private void WindowCloseButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void WindowMaxButton_Click(object sender, RoutedEventArgs e)
		{
			// Maximizes from any other state, including minimized, and restores to normal from
			// maximized.
			if (Main.WindowState != WindowState.Maximized)
			{
				Main.WindowState = WindowState.Maximized;
			}
			else
			{
				Main.WindowState = WindowState.Normal;
			}
		}

		private void WindowMinButton_Click(object sender, RoutedEventArgs e)
		{
			Main.WindowState = WindowState.Minimized;
		}
		private void Main_StateChanged(object sender, EventArgs e)
		{
			// Swaps the maximize button's image to match the new state, showing the Normal icon
			// while maximized.
			if (Main.WindowState == WindowState.Maximized)
			{
				this.WindowMaxButton.Image = new BitmapImage(new Uri("/Pelrinor;Component\\Icons\\Normal.png", UriKind.Relative));
			}
			else
			{
				this.WindowMaxButton.Image = new BitmapImage(new Uri("/Pelrinor;Component\\Icons\\Maximize.png", UriKind.Relative));
			}
		}

		#endregion
	}
}
