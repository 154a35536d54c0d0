/*
 * Draws a timbre as a spectrum graph. Depending on IsHarmonic, it shows either the pitch envelope
 * (the fundamental) or every harmonic of the timbre as a coloured curve over time, with an ADSR
 * outline, optional octave and harmonic grid lines, and clickable keypoint ellipses. Timbre
 * assignment hooks property and collection events on the model; those handlers call the Draw
 * methods directly or through the *Async wrappers. Each wrapper starts a BackgroundWorker that
 * marshals the same Draw call back onto the UI thread, and a request is dropped while the worker
 * is still busy. Sampled pitch, volume and noise curves are cached in static buffers, so every
 * instance of the control shares them. A harmonic redraw reads the fundamental buffers, so they
 * must be filled first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Pelrinor
{
	/// <summary>
	/// Interaction logic for SpectrumGraph.xaml
	/// </summary>
    public partial class SndSpectrumGraphCtrl : UserControl
    {
        /// <summary>
        /// Diameter of each keypoint ellipse in pixels. It is also halved to centre the ellipse on
        /// its snapped point.
        /// </summary>
        private const double KeypointSize = 9.0;

        #region DependencyProperties

        /// <summary>
        /// Setting a Timbre subscribes this control to that model's change events through
        /// OnTimbreChanged. A null Timbre is ignored.
        /// </summary>
        public static readonly DependencyProperty TimbreProperty =
            DependencyProperty.Register("Timbre",typeof(SndTimbre),typeof(SndSpectrumGraphCtrl),
										new FrameworkPropertyMetadata(null,
                                                                    new PropertyChangedCallback(OnTimbreChanged)));
        public SndTimbre Timbre
        {
            get { return (SndTimbre)GetValue(TimbreProperty); }
            set { SetValue(TimbreProperty, value); }
        }

        /// <summary>
        /// Chooses between harmonic mode (every entry of Timbre.Harmonic_List) and envelope mode
        /// (Timbre.PitchEnvelope alone). It has no change callback: the value is read at Timbre
        /// assignment and on every draw, so it should be set before Timbre.
        /// </summary>
        public static readonly DependencyProperty IsHarmonicProperty =
            DependencyProperty.Register("IsHarmonic", typeof(bool), typeof(SndSpectrumGraphCtrl),
                                        new FrameworkPropertyMetadata(true));
        public bool IsHarmonic
        {
            get { return (bool)GetValue(IsHarmonicProperty); }
            set { SetValue(IsHarmonicProperty, value); }
        }


        /// <summary>
        /// Switches the vertical axis between a base-2 logarithmic and a linear pitch scale. The
        /// change callback redraws every layer.
        /// </summary>
        public static readonly DependencyProperty LogScaleProperty =
            DependencyProperty.Register("LogScale", typeof(bool), typeof(SndSpectrumGraphCtrl),
                                        new FrameworkPropertyMetadata(true,
                                                                    new PropertyChangedCallback(OnLogScaleChanged)));
        public bool LogScale
        {
            get { return (bool)GetValue(LogScaleProperty); }
            set { SetValue(LogScaleProperty, value); }
        }

        /// <summary>
        /// Only gates DrawFundamental. Harmonic curves, keypoints and the grid ignore it.
        /// </summary>
        public static readonly DependencyProperty ShowEnvelopeProperty =
            DependencyProperty.Register("ShowEnvelope",typeof(bool),typeof(SndSpectrumGraphCtrl),
                                        new FrameworkPropertyMetadata(true));
        public bool ShowEnvelope
        {
            get { return (bool)GetValue(ShowEnvelopeProperty); }
            set { SetValue(ShowEnvelopeProperty, value); }
        }

        #endregion

        
        /// <summary>
        /// Static, so it silences the redraws in HarmonicPoint_PropertyChanged and
        /// HarmonicPoint_CollectionChanged for every instance at once. Data-modified notifications
        /// still go out.
        /// </summary>
        public static bool suspendRedraw = false;
		private bool showGrid = false;
		private bool showKeyPoints = true;
		private bool envImpact = false;
		private SaveFileDialog saveFileDialog = new SaveFileDialog();

		/// <summary>
		/// Turning keypoints off goes through DrawKeypoints, which hides both the keypoint canvas
		/// and the highlight canvas.
		/// </summary>
		public bool ShowKeyPoints
		{
			get { return showKeyPoints; }
			set
			{
				if (value != showKeyPoints)
				{
					showKeyPoints = value;
					this.DrawKeypoints();
				}
			}
		}

		/// <summary>
		/// DrawADSR is called too because it shows or hides the ADSR grid lines, while DrawGrid
		/// handles the octave and harmonic lines.
		/// </summary>
		public bool ShowGrid
		{
			get { return showGrid; }
			set
			{
				if (value != showGrid)
				{
					showGrid = value;
					this.DrawADSR();
					this.DrawGrid();
				}
			}
		}

		/// <summary>
		/// Envelope impact makes curve colour and harmonic pitch follow the amplitude envelope and
		/// the fundamental buffers.
		/// </summary>
		public bool EnvImpact
		{
			get { return envImpact; }
			set
			{
				if (value != envImpact)
				{
					envImpact = value;
					// In harmonic mode every harmonic is recomputed. In envelope mode the
					// fundamental volume is rebuilt and fundBufferedADSR records whether that
					// buffer now includes the envelope volume.
					if (IsHarmonic)
					{
						this.DrawAllHarmonics(true);
					}
					else
					{
						fundBufferedADSR = envImpact;
						DrawFundamental(false, true);
					}
				}
			}
		}

        /// <summary>
        /// Vertical scale bounds in Hz, filled by UpdateScale. Canvas_SizeChanged and the property
        /// handlers call UpdateScale before drawing.
        /// </summary>
        public double spectrumDrawScalePitchMax;
        public double spectrumDrawScalePitchMin;
        /// <summary>
        /// Sampled per pixel column of ADSRCanvas. Because these fields are static, the fundamental
        /// pitch and volume written by one instance (usually in envelope mode) are what
        /// harmonic-mode instances read when EnvImpact is on.
        /// </summary>
        public static double[] noiseBuffer = null;
        public static double[] fundPitchBuffer = null;
        public static double[] fundVolBuffer = null;
        /// <summary>
        /// True when fundVolBuffer already contains the ADSR envelope volume. DrawHarmonic then
        /// skips multiplying by the envelope a second time.
        /// </summary>
        public static bool fundBufferedADSR = false;
        /// <summary>
        /// Per-harmonic sample buffers. A key must exist before DrawHarmonic indexes it:
        /// DrawAllHarmonics adds new harmonics with null values, which forces regeneration, and
        /// removes harmonics no longer in the list.
        /// </summary>
        public static Dictionary<SndHarmonic,double[]> harmVolBuffer = new Dictionary<SndHarmonic, double[]>();
        public static Dictionary<SndHarmonic, double[]> harmNoiseBuffer = new Dictionary<SndHarmonic, double[]>();

        /// <summary>
        /// One worker per kind of redraw, so that different kinds can be pending at the same time
        /// while repeats of the same kind are merged.
        /// </summary>
        private System.ComponentModel.BackgroundWorker workerFundamentalLight = new System.ComponentModel.BackgroundWorker();
        private System.ComponentModel.BackgroundWorker workerFundamental = new System.ComponentModel.BackgroundWorker();
        private System.ComponentModel.BackgroundWorker workerFundamentalNoisy = new System.ComponentModel.BackgroundWorker();
        private System.ComponentModel.BackgroundWorker workerADSR = new System.ComponentModel.BackgroundWorker();
        private System.ComponentModel.BackgroundWorker workerGrid = new BackgroundWorker();
        private System.ComponentModel.BackgroundWorker workerKeypoints = new BackgroundWorker();
        private System.ComponentModel.BackgroundWorker workerHarmonicsAll = new BackgroundWorker();
        private System.ComponentModel.BackgroundWorker workerHarmonicCurrent = new BackgroundWorker();
        private System.ComponentModel.BackgroundWorker workerHarmonicCurrentNoisy = new BackgroundWorker();
        /// <summary>
        /// Each delegate captures the exact Draw call and its flags. The matching worker's DoWork
        /// hands it to the dispatcher.
        /// </summary>
        private System.Threading.ThreadStart thFundamentalLight;
        private System.Threading.ThreadStart thFundamental;
        private System.Threading.ThreadStart thFundamentalNoisy;
        private System.Threading.ThreadStart thADSR;
        private System.Threading.ThreadStart thGrid;
        private System.Threading.ThreadStart thKeypoints;
        private System.Threading.ThreadStart thHarmonicsAll;
        private System.Threading.ThreadStart thHarmonicCurrent;
        private System.Threading.ThreadStart thHarmonicCurrentNoisy;
        /// <summary>
        /// The harmonic that was current just before a selection change. It lets the old curve be
        /// recoloured without its highlight.
        /// </summary>
        private SndHarmonic selected_old = null;
        /// <summary>
        /// These three collections are kept in step with KeyPointCanvas.Children. Every ellipse
        /// maps to its point and to the harmonic that owns it, and the hash set holds the points
        /// that already have an ellipse.
        /// </summary>
        private HashSet<SndPoint> keypointHashSet = new HashSet<SndPoint>();
        Dictionary<Ellipse, SndPoint> keypointPointDictionary = new Dictionary<Ellipse, SndPoint>();
        Dictionary<Ellipse, SndHarmonic> keypointHarmonicDictionary = new Dictionary<Ellipse, SndHarmonic>();
        /// <summary>
        /// One Path per harmonic, all children of HarmonicsCanvas.
        /// </summary>
        private Dictionary<SndHarmonic, Path> harmonicDictionary = new Dictionary<SndHarmonic, Path>();
        /// <summary>
        /// Cached on first use by dataChanged, because the window is only known once the control is
        /// attached.
        /// </summary>
        private MainWindow main = null;

        public SndSpectrumGraphCtrl()
        {
            // The delegates are built before InitializeComponent so they are ready as soon as any
            // event can fire.
            thFundamentalLight = new ThreadStart(() => DrawFundamental(false, false));
            thFundamental = new ThreadStart(() => DrawFundamental(false, true));
            thFundamentalNoisy = new ThreadStart(() => DrawFundamental(true, true));
            thADSR = new ThreadStart(() => DrawADSR());
            thGrid = new ThreadStart(() => DrawGrid());
            thKeypoints = new ThreadStart(() => DrawKeypoints());
            thHarmonicsAll = new ThreadStart(() => DrawAllHarmonics(true));
            thHarmonicCurrent = new ThreadStart(() => DrawCurrentHarmonic(false, true, true));
            thHarmonicCurrentNoisy = new ThreadStart(() => DrawCurrentHarmonic(true, true, true));

            workerFundamentalLight.DoWork += new DoWorkEventHandler(workerFundamentalLight_DoWork);
			workerFundamental.DoWork += new DoWorkEventHandler(workerFundamental_DoWork);
			workerFundamentalNoisy.DoWork += new DoWorkEventHandler(workerFundamentalNoisy_DoWork);
            workerADSR.DoWork += new DoWorkEventHandler(workerADSR_DoWork);
			workerGrid.DoWork += new DoWorkEventHandler(workerGrid_DoWork);
			workerKeypoints.DoWork += new DoWorkEventHandler(workerKeypoints_DoWork);
            workerHarmonicsAll.DoWork += new DoWorkEventHandler(workerHarmonicsAll_DoWork);
            // Only the all-harmonics worker has a completion handler. Its DoWork merely sleeps,
            // and the actual redraw happens in the completion handler back on the UI thread.
            workerHarmonicsAll.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerHarmonicsAll_RunWorkerCompleted);
            workerHarmonicCurrent.DoWork += new DoWorkEventHandler(workerHarmonicCurrent_DoWork);
            workerHarmonicCurrentNoisy.DoWork += new DoWorkEventHandler(workerHarmonicCurrentNoisy_DoWork);

            InitializeComponent();

			saveFileDialog.DefaultExt = "png";
			saveFileDialog.Filter = "PNG file|*.png";
			saveFileDialog.RestoreDirectory = true;
			saveFileDialog.Title = "Export to PNG image";

            // KeyPointCanvas must hold nothing but keypoint ellipses, because DrawKeypoints casts
            // every child to Ellipse and looks each one up in the keypoint dictionaries.
            KeyPointCanvas.Children.Clear();
            // ADSRCanvas size drives all drawing: every curve, grid line and keypoint is laid out
            // against its ActualWidth and ActualHeight.
            ADSRCanvas.SizeChanged += new SizeChangedEventHandler(Canvas_SizeChanged);
        }

        /// <summary>
        /// Tells the hosting MainWindow that the model was edited. If the control is not yet inside
        /// a window, the notice is skipped and the lookup is retried on the next call.
        /// </summary>
        private void dataChanged()
        {
            if (this.main == null)
            {
                this.main = (MainWindow)Window.GetWindow(this);
            }
            if (this.main != null)
            {
                this.main.dataModified();
            }
        }


		/// <summary>
		/// Runs after the short sleep in workerHarmonicsAll_DoWork, so a burst of
		/// DrawAllHarmonicsAsync requests during that time collapses into one full redraw.
		/// </summary>
		private void workerHarmonicsAll_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			DrawAllHarmonics(true);
		}

		/// <summary>
		/// Runs on a pool thread and blocks it until the dispatcher has run the drawing on the UI
		/// thread. IsBusy therefore stays true for the whole redraw, which is what makes repeated
		/// requests drop. The other DoWork handlers follow the same pattern.
		/// </summary>
		private void workerFundamentalLight_DoWork(object sender, DoWorkEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(this.thFundamentalLight);
		}

		private void workerFundamental_DoWork(object sender, DoWorkEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(this.thFundamental);
		}

		private void workerFundamentalNoisy_DoWork(object sender, DoWorkEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(this.thFundamentalNoisy);
		}

		private void workerADSR_DoWork(object sender, DoWorkEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(this.thADSR);
		}

		private void workerGrid_DoWork(object sender, DoWorkEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(this.thGrid);
		}

		private void workerKeypoints_DoWork(object sender, DoWorkEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(this.thKeypoints);
		}

		private void workerHarmonicsAll_DoWork(object sender, DoWorkEventArgs e)
		{
			Thread.Sleep(8);
		}

		private void workerHarmonicCurrent_DoWork(object sender, DoWorkEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(this.thHarmonicCurrent);
		}

        private void workerHarmonicCurrentNoisy_DoWork(object sender, DoWorkEventArgs e)
        {
			Application.Current.Dispatcher.Invoke(this.thHarmonicCurrentNoisy);
        }

        #region DependencyPropertyChangedHandlers

        /// <summary>
        /// Wires the new timbre into the control. In harmonic mode it listens to the harmonic list
        /// and its selection; in envelope mode it listens to the timbre's ADSR fields, the pitch
        /// envelope and that envelope's points.
        /// </summary>
        private static void OnTimbreChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            SndSpectrumGraphCtrl graph = o as SndSpectrumGraphCtrl;
            if (graph.Timbre == null)
                return;
            if (graph.IsHarmonic)
            {
                graph.HighLight.Fill = (Brush)graph.FindResource("KeypointHighlightSpectrumBrush");
                CollectionViewSource.GetDefaultView(graph.Timbre.Harmonic_List).CurrentChanged += new EventHandler(graph.Harmonics_CurrentChanged);
                CollectionViewSource.GetDefaultView(graph.Timbre.Harmonic_List).CurrentChanging += new System.ComponentModel.CurrentChangingEventHandler(graph.Harmonics_CurrentChanging);
                graph.Timbre.Harmonic_List.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(graph.Harmonics_CollectionChanged);
                // Replays the whole existing list as one Add event, so each harmonic already
                // present gets its property and point handlers and its curve, exactly as if it had
                // just been added.
                graph.Harmonics_CollectionChanged(graph, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, graph.Timbre.Harmonic_List));
                graph.DrawKeypoints();
            }
            else
            {
                graph.Timbre.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(graph.ADSR_PropertyChanged);
                graph.Timbre.PitchEnvelope.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(graph.Envelope_PropertyChanged);
                CollectionViewSource.GetDefaultView(graph.Timbre.PitchEnvelope.Point_List).CurrentChanged += new EventHandler(graph.Envelope_CurrentPointChanged);
                graph.Timbre.PitchEnvelope.Point_List.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(graph.Envelope_PointCollectionChanged);
                // Same replay for the envelope's existing points, so they receive the point
                // handlers.
                graph.Envelope_PointCollectionChanged(graph, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, graph.Timbre.PitchEnvelope.Point_List));
                graph.DrawADSR();
            }
        }

        /// <summary>
        /// Fires before the selection moves, while CurrentItem still holds the old harmonic.
        /// </summary>
        private void Harmonics_CurrentChanging(object sender, System.ComponentModel.CurrentChangingEventArgs e)
        {
            selected_old = (SndHarmonic)CollectionViewSource.GetDefaultView(Timbre.Harmonic_List).CurrentItem;
        }

        /// <summary>
        /// First redraws the previously selected harmonic with every update flag false. That only
        /// recolours it from its cached buffers and does not copy it into the highlight paths,
        /// since it is no longer current. Then it raises the new selection to the top and redraws
        /// it together with the keypoints.
        /// </summary>
        private void Harmonics_CurrentChanged(object sender, EventArgs e)
        {
            if (selected_old != null && Timbre.Harmonic_List.Contains(selected_old))
            {
                this.DrawHarmonic(selected_old, false, false, false);
                selected_old = null;
            }
            if (CollectionViewSource.GetDefaultView(Timbre.Harmonic_List).CurrentItem != null)
            {
                this.DrawCurrentHarmonic(false, false, false);
                this.DrawKeypoints();
            }
        }

        /// <summary>
        /// All harmonics are drawn first, which creates the paths and buffer entries for the new
        /// items. Only after that are the handlers attached. Removed items lose their curves in
        /// DrawAllHarmonics, but no handlers are detached here.
        /// </summary>
        private void Harmonics_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.DrawAllHarmonics(false);
            PropertyChangedEventHandler harmonicChanged = new PropertyChangedEventHandler(Harmonic_PropertyChanged);
            System.Collections.Specialized.NotifyCollectionChangedEventHandler pointListChanged = new System.Collections.Specialized.NotifyCollectionChangedEventHandler(HarmonicPoint_CollectionChanged);
            EventHandler currentPointChanged = new EventHandler(HarmonicPoint_CurrentChanged);

            if (e.NewItems != null)
            {
                foreach (SndHarmonic h in e.NewItems)
                {
                    h.PropertyChanged += harmonicChanged;
                    h.Point_List.CollectionChanged += pointListChanged;
                    CollectionViewSource.GetDefaultView(h.Point_List).CurrentChanged += currentPointChanged;

                    foreach (SndPoint p in h.Point_List)
                    {
                        p.Basic.PropertyChanged += new PropertyChangedEventHandler(HarmonicPoint_PropertyChanged);
                        p.Vibrato.PropertyChanged += new PropertyChangedEventHandler(HarmonicPoint_PropertyChanged);
                        p.Tremolo.PropertyChanged += new PropertyChangedEventHandler(HarmonicPoint_PropertyChanged);
                    }
                }
            }
            dataChanged();
        }

        private void HarmonicPoint_CurrentChanged(object sender, EventArgs e)
        {
            DrawKeypoints();
        }

        /// <summary>
        /// Property names ending in "100" are ignored entirely. A name containing "noise" triggers
        /// a redraw that also regenerates the noise buffer; any other name reuses the cached noise.
        /// </summary>
        private void HarmonicPoint_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!e.PropertyName.EndsWith("100"))
            {
                if (!suspendRedraw)
                {
                    this.UpdateScale();

                    if (e.PropertyName.ToLower().Contains("noise"))
                    {
                        this.DrawCurrentHarmonicNoisyAsync();
                    }
                    else
                    {
                        this.DrawCurrentHarmonicAsync();
                    }
                    this.DrawAllKeypointsAsync();
                }
                dataChanged();
            }
        }

        /// <summary>
        /// Redraws the selected harmonic with every buffer regenerated, then subscribes the added
        /// points. Points added while suspendRedraw is set are still hooked.
        /// </summary>
        private void HarmonicPoint_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (!suspendRedraw)
            {
                this.DrawCurrentHarmonic(true, true, true);
            }
            if (e.NewItems != null)
            {
                foreach (SndPoint p in e.NewItems)
                {
                    p.Basic.PropertyChanged += new PropertyChangedEventHandler(HarmonicPoint_PropertyChanged);
                    p.Vibrato.PropertyChanged += new PropertyChangedEventHandler(HarmonicPoint_PropertyChanged);
                    p.Tremolo.PropertyChanged += new PropertyChangedEventHandler(HarmonicPoint_PropertyChanged);
                }
            } 
            dataChanged();
        }

        /// <summary>
        /// Every cached Y position depends on the scale. The fundamental is redrawn without
        /// resampling (false, false), because only the mapping to pixels changed.
        /// </summary>
        private static void OnLogScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((SndSpectrumGraphCtrl)o).DrawFundamental(false, false);
            ((SndSpectrumGraphCtrl)o).DrawKeypoints();
            ((SndSpectrumGraphCtrl)o).DrawGrid();
            ((SndSpectrumGraphCtrl)o).DrawAllHarmonics(true);
        }

        public void Envelope_CurrentPointChanged(object sender, EventArgs e)
        {
            this.DrawKeypoints();
        }

        /// <summary>
        /// A change to a harmonic's own properties re-samples its shape and volume but keeps the
        /// cached noise.
        /// </summary>
        private void Harmonic_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateScale();
            this.DrawCurrentHarmonic(false, true, true);
            this.DrawAllKeypointsAsync();
            dataChanged();
        }

        private void Envelope_PointCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Order matters here
            this.DrawKeypoints();
            this.DrawFundamental(true, true);
            PropertyChangedEventHandler pointChanged = new PropertyChangedEventHandler(EnvelopePoint_PropertyChanged);

            if (e.NewItems != null)
            {
                foreach (SndPoint p in e.NewItems)
                {
                    p.Basic.PropertyChanged += pointChanged;
                    p.Vibrato.PropertyChanged += pointChanged;
                    p.Tremolo.PropertyChanged += pointChanged;
                }
            }
            dataChanged();
        }

        /// <summary>
        /// Envelope-level changes can move every keypoint and grid line, since the grid is spaced
        /// from the envelope pitch.
        /// </summary>
        private void Envelope_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateScale();
            this.DrawFundamentalAsync();
            this.DrawAllKeypointsAsync();
            this.DrawGridAsync();
            dataChanged();
        }

        /// <summary>
        /// A "position" change only moves keypoints. It does not resample the fundamental and does
        /// not mark the data as modified.
        /// </summary>
        private void EnvelopePoint_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
			if (!e.PropertyName.EndsWith("100"))
            {
                if (e.PropertyName != "position")
                {
                    this.UpdateScale();
                    if (e.PropertyName.ToLower().Contains("noise"))
                    {
                        this.DrawFundamentalNoisyAsync();
                    }
                    else
                    {
                        this.DrawFundamentalAsync();
                    }
                    dataChanged();
                }
                this.DrawAllKeypointsAsync();
            }
        }

        /// <summary>
        /// Ignores names ending in "100", names ending in "tooltip" and names starting with
        /// "total", so derived values do not cause redraws or data-modified notices.
        /// </summary>
        private void ADSR_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
			if (!e.PropertyName.EndsWith("100") && !e.PropertyName.ToLower().EndsWith("tooltip") && !e.PropertyName.ToLower().StartsWith("total"))
            {
                this.DrawADSRAsync();
                this.DrawFundamentalAsync();
                dataChanged();
            }
        }

        #endregion

        /// <summary>
        /// The ADSR shape is drawn synchronously. The other layers are queued, and the light
        /// fundamental redraw keeps the cached buffers instead of resampling.
        /// </summary>
        public void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.UpdateScale();
            this.DrawADSR();
            this.DrawFundamentalLightAsync();
            this.DrawAllKeypointsAsync();
            this.DrawGridAsync();
            this.DrawAllHarmonicsAsync();
        }

        #region Helpers

		/// <summary>
		/// Stores the scale bounds in fields so every layer draws with the same values.
		/// </summary>
		private void UpdateScale()
		{
			spectrumDrawScalePitchMax = SpectrumDrawScalePitchMax();
			spectrumDrawScalePitchMin = SpectrumDrawScalePitchMin();
		}

		/// <summary>
		/// Fixed upper bound of 17680 Hz, whatever the timbre holds.
		/// </summary>
		public double SpectrumDrawScalePitchMax()
		{
            // Fixed display space
            return 10000 + 7680;
		}
		public double SpectrumDrawScalePitchMin()
		{
            // Fixed display space
            return 0;
		}

		/// <summary>
		/// Maps a pitch in Hz to a Y pixel, with 0 at the top. For example, with min 0, max 17680,
		/// height 200 and pitch 440: the log scale gives 200·(1 − log2 440 / log2 17680) = 200·(1 −
		/// 8.78/14.11) ≈ 75.5, and the linear scale gives 200·(1 − 440/17680) ≈ 195.0. The result
		/// is rounded through float.
		/// </summary>
		protected static double SnapY(double pitch, double max, double min, bool logScale, double height)
		{
			double snapY = logScale
                ? (float)(height * (1.0 - Math.Log(pitch - min, 2) / Math.Log(max - min, 2)))
                : (float)(height * (1.0 - (pitch - min) / (max - min)));

			// Pitches at or below min + 1 in log mode produce values past the bottom, or infinity,
			// and are clamped to height. NaN, which appears when pitch is below min, also maps to
			// the bottom.
			if (snapY > height)
				snapY = height;
			if (snapY < 0)
				snapY = 0;
			if (double.IsNaN(snapY))
				snapY = height;

			return snapY;
		}

		/// <summary>
		/// Pitch of point i is the point's speed times the harmonic pitch times the envelope pitch.
		/// </summary>
		protected double SnapY(SndHarmonic thr, int i, double max, double min, double height, bool logScale)
		{
            return SnapY(thr.Point_List[i].Basic.Speed * thr.Pitch * Timbre.PitchEnvelope.Pitch, max, min, logScale, height);
		}

		/// <summary>
		/// Spreads points evenly across the width. With width 400 and 5 points, point 2 lands at
		/// 400·2/4 = 200. A single point sits at x = 0 because the divisor becomes 1.
		/// </summary>
		protected double SnapX(SndHarmonic thr, int i, double width)
		{
			return width * i / ((thr.Point_List.Count > 1 ? thr.Point_List.Count - 1 : 1));
		}

		/// <summary>
		/// Inverse of SnapY, used for the cursor readout. It uses KeyPointCanvas height and applies
		/// no clamping, so positions outside the canvas give pitches outside the range.
		/// </summary>
		protected double SnapYInverse(double y, double max, double min)
		{
            if (LogScale)
            {
                return min + Math.Pow(2.0, (1.0 - y / KeyPointCanvas.ActualHeight) * Math.Log(max - min, 2));
            }
            else
            {
                return min + (1.0 - y / KeyPointCanvas.ActualHeight) * (max - min);
            }
		}

		#endregion 

		/// <summary>
		/// Each *Async method only starts its worker when it is idle. A request made during a
		/// redraw is dropped rather than queued. Most of them also skip starting while ADSRCanvas
		/// has no width yet.
		/// </summary>
		public void DrawADSRAsync()
		{
            if (!this.workerADSR.IsBusy)
				this.workerADSR.RunWorkerAsync();
		}

		/// <summary>
		/// Draws the ADSR outline as five points. With width 500, attack 100, decay 50, release
		/// 200, total 1000 and sustain 0.6: x1 = 50, x2 = 75, x3 = 400, and the sustain segment
		/// sits at 40% of the height from the top. Total_Time of zero gives non-finite X values.
		/// </summary>
		public void DrawADSR()
		{
			if (Timbre != null)
			{
				double amp_width = ADSRCanvas.ActualWidth, amp_height = ADSRCanvas.ActualHeight;
				double x1 = amp_width * Timbre.Attack_Time / Timbre.Total_Time;
				double x2 = amp_width * (Timbre.Attack_Time + Timbre.Decay_Time) / Timbre.Total_Time;
				double x3 = amp_width * (Timbre.Total_Time - Timbre.Release_Time) / Timbre.Total_Time;

				// Update polygon

				PointCollection pc = new PointCollection();
				pc.Add(new Point(0, amp_height));
				pc.Add(new Point(x1, 0));
				pc.Add(new Point(x2, amp_height * (1.0 - Timbre.Sustain_Volume)));
				pc.Add(new Point(x3, amp_height * (1.0 - Timbre.Sustain_Volume)));
				pc.Add(new Point(amp_width, amp_height));
				ADSRPoly.Points = pc;

				// Update Grid

				if (this.showGrid)
				{
					// The three vertical grid lines mark the end of attack, the start of sustain
					// and the end of sustain.
					GridLineAttack.Y2 = GridLineSustainStart.Y2 = GridLineSustainEnd.Y2 = amp_height;
					GridLineAttack.X1 = GridLineAttack.X2 = x1;
					GridLineSustainStart.X1 = GridLineSustainStart.X2 = x2;
					GridLineSustainEnd.X1 = GridLineSustainEnd.X2 = x3;
					GridADSRCanvas.Visibility = Visibility.Visible;
				}
				else
				{
					GridADSRCanvas.Visibility = Visibility.Hidden;
				}
			}
		}

		public void DrawAllKeypointsAsync()
		{
            if(this.ADSRCanvas.ActualWidth > 0 && !this.workerKeypoints.IsBusy)
				this.workerKeypoints.RunWorkerAsync();
		}

		public void DrawFundamentalLightAsync()
		{
            if (this.ADSRCanvas.ActualWidth > 0 && !this.workerFundamentalLight.IsBusy)
				this.workerFundamentalLight.RunWorkerAsync();
		}

		public void DrawFundamentalAsync()
		{
            if (this.ADSRCanvas.ActualWidth > 0 && !this.workerFundamental.IsBusy)
				this.workerFundamental.RunWorkerAsync();
		}

		public void DrawFundamentalNoisyAsync()
		{
            if (this.ADSRCanvas.ActualWidth > 0 && !this.workerFundamentalNoisy.IsBusy)
				this.workerFundamentalNoisy.RunWorkerAsync();
		}

		/// <summary>
		/// Shared renderer for one curve. The pitch samples become the Path geometry. The volume
		/// (and optional distortion) samples become one gradient stop per pixel column on the
		/// path's stroke, so colour varies along the time axis. A null pitch keeps the old geometry
		/// and only recolours it.
		/// </summary>
		private void DrawHarmonic(double width, double height, double pitchMax, double pitchMin, Color color1, Color color2, Path HarmonicPath, FunParm parm, Function pitch, Function vol, Function distortion)
		{
			// Update the graph

			LinearGradientBrush brush = (LinearGradientBrush)HarmonicPath.Stroke;

			// Stop count is brought to the column count. A fractional width like 400.5 ends at 401
			// stops, and surplus stops are removed from the front.
			while (brush.GradientStops.Count < width)
				brush.GradientStops.Add(new GradientStop());
			while (brush.GradientStops.Count > width)
				brush.GradientStops.RemoveAt(0);

			// The figure is built in a StreamGeometry, and the loops set parm.Counter before each
			// Get, so the Functions built on parm are sampled per pixel column.
			StreamGeometry path_geometry = new StreamGeometry();
            path_geometry.FillRule = FillRule.EvenOdd; 
			StreamGeometryContext stream_Context = path_geometry.Open();

            if(pitch!=null)
                stream_Context.BeginFigure(new Point(0.0, SnapY(pitch.Get(), pitchMax, pitchMin, LogScale, height)), false, false);
            
			// Column 0 only starts the figure, so its gradient stop is never recoloured here.
			for (parm.Counter = 1; parm.Counter < parm.SampleCount; parm.Counter++)
			{
                if (pitch != null)
                {
                    stream_Context.LineTo(new Point((float)parm.Counter, SnapY(pitch.Get(), pitchMax, pitchMin, LogScale, height)), true, true);
                }

				// The volume is split in two. Up to 1 it sets opacity, and any excess above 1,
				// capped at 2 and halved, becomes a 0..1 blend weight. For example, volume 1.8
				// gives alpha 255 and blend 0.4. With envImpact on, any positive blend is lifted
				// into 0.5..1, so 0.4 becomes 0.7.
				double envVol = vol.Get();
				double color1Ratio = envVol;
				if (color1Ratio > 1)
					color1Ratio = 1;
				envVol -= color1Ratio;
				if (envVol > 2)
					envVol = 2;
				envVol /= 2;

				if (envImpact)
				{
					if (envVol > 0)
						envVol = 0.5 + envVol / 2;
				}

				// Without distortion, the colour moves from color1 toward color2 as the excess
				// volume rises.
				if (distortion == null)
				{
					// Blend the colors together based on envelope
					Color blendedColor = color1;
					if (envVol > 0)
					{
						blendedColor.R = (byte)Function.WeightAvg(color1.R, color2.R, envVol);
						blendedColor.G = (byte)Function.WeightAvg(color1.G, color2.G, envVol);
						blendedColor.B = (byte)Function.WeightAvg(color1.B, color2.B, envVol);
					}

					brush.GradientStops[parm.Counter].Color = Color.FromArgb((byte)(255 * color1Ratio), blendedColor.R, blendedColor.G, blendedColor.B);
				}
				else
				{
					// With distortion, the base colour mixes color1 and color2 by the distortion
					// amount. The excess volume then pushes it toward pure red.
					float distortion_amount = (float)distortion.Get();
					Color blendedColor = Color.Add(Color.Multiply(color1, 1-distortion_amount), Color.Multiply(color2, distortion_amount));
					if (envVol > 0)
					{
						blendedColor.R = (byte)Function.WeightAvg(blendedColor.R, 255, envVol);
						blendedColor.G = (byte)Function.WeightAvg(blendedColor.G, 0, envVol);
						blendedColor.B = (byte)Function.WeightAvg(blendedColor.B, 0, envVol);
					}
					brush.GradientStops[parm.Counter].Color = Color.FromArgb((byte)(255 * color1Ratio), blendedColor.R, blendedColor.G, blendedColor.B);
				}

				// Offsets run 0..1 across the width, aligned with the X positions of the path
				// points.
				brush.GradientStops[parm.Counter].Offset = parm.Counter / width;
			}
			stream_Context.Close();

            // Path size is set to the canvas so the gradient spans the same box as the geometry.
            if (pitch != null)
            {
                HarmonicPath.Height = height;
                HarmonicPath.Width = width;
                HarmonicPath.Data = path_geometry;
            }
			HarmonicPath.Stroke = brush;
		}

		/// <summary>
		/// Synchronises keypoint ellipses with the model and lays them out. It creates ellipses for
		/// unseen points, removes those whose point or harmonic is gone, positions and colours the
		/// rest, orders them in depth, and moves the highlight to the current point. When keypoints
		/// are off, it only hides the canvases.
		/// </summary>
		public void DrawKeypoints()
		{
			double width = this.ADSRCanvas.ActualWidth;
			if (width > 0 && Timbre != null && showKeyPoints)
			{
				SndPoint current;
				SndHarmonic envelope;
                // The "envelope" is the curve whose points get the selected look: the pitch
                // envelope in envelope mode, or the current harmonic in harmonic mode, which may
                // be null.
                if (!IsHarmonic)
                {
                    envelope = Timbre.PitchEnvelope;
                    current = (SndPoint)CollectionViewSource.GetDefaultView(envelope.Point_List).CurrentItem;
                }
                else
                {
                    envelope = (SndHarmonic)CollectionViewSource.GetDefaultView(Timbre.Harmonic_List).CurrentItem;
                    if (envelope != null)
                        current = (SndPoint)CollectionViewSource.GetDefaultView(envelope.Point_List).CurrentItem;
                    else
                        current = null;
                }

				// Add keypoints that are new
                IEnumerable<SndHarmonic> harmonics = IsHarmonic ? Timbre.Harmonic_List : new ObservableCollection<SndHarmonic> { Timbre.PitchEnvelope };
				// In envelope mode the pitch envelope is wrapped in a one-item collection so the
				// same loop serves both modes.
				foreach (SndHarmonic thr in harmonics)
				{
					foreach (SndPoint p in thr.Point_List)
					{
						if (!keypointHashSet.Contains(p))
						{
							Ellipse keypoint = new Ellipse();
							keypoint.Height = KeypointSize;
							keypoint.Width = KeypointSize;
							keypoint.Stroke = (Brush)FindResource("GreenStarBrush");

							keypoint.MouseDown += new MouseButtonEventHandler(KeyPointEnvelope_MouseOrStylusDown);
							keypoint.StylusDown += new StylusDownEventHandler(KeyPointEnvelope_MouseOrStylusDown);

							keypoint.Cursor = Cursors.Hand;
							KeyPointCanvas.Children.Add(keypoint);
							keypointPointDictionary.Add(keypoint, p);
							keypointHashSet.Add(p);
							keypointHarmonicDictionary.Add(keypoint, thr);
						}
					}
				}

				{
					// Dump stale keypoints.
					List<Ellipse> keyPointDestruction = new List<Ellipse>();
					// Stale ellipses are collected first and removed afterwards, because Children
					// cannot change while it is being enumerated.
					foreach (Ellipse keyPoint in KeyPointCanvas.Children)
					{
                        if ((IsHarmonic && !Timbre.Harmonic_List.Contains(keypointHarmonicDictionary[keyPoint])) ||
                            (!keypointHarmonicDictionary[keyPoint].Point_List.Contains(keypointPointDictionary[keyPoint])) ||
                            (!IsHarmonic && !Timbre.PitchEnvelope.Point_List.Contains(keypointPointDictionary[keyPoint])))
                        {
                            keypointHarmonicDictionary.Remove(keyPoint);
							keypointHashSet.Remove(keypointPointDictionary[keyPoint]);
							keypointPointDictionary.Remove(keyPoint);
							keyPointDestruction.Add(keyPoint);
						}
					}
					foreach (Ellipse keyPoint in keyPointDestruction)
					{
						KeyPointCanvas.Children.Remove(keyPoint);
					}
					
					{
                        // In harmonic mode, points are positioned at absolute pitch by including
                        // the envelope pitch; in envelope mode, the multiplier stays 1.
                        double pitch = 1.0;
                        if (IsHarmonic)
                            pitch = Timbre.PitchEnvelope.Pitch;
                        foreach (Ellipse keypoint in KeyPointCanvas.Children)
						{
							double env_height = 0;

							keypoint.Fill = (Brush)FindResource("ScarBrush");

							// Points of the selected curve are nudged up by 0.01 pixel, and the
							// current point gets a distinct fill.
							if (envelope == keypointHarmonicDictionary[keypoint])
							{
								env_height = 0.01;
								if (current == keypointPointDictionary[keypoint])
								{
									keypoint.Fill = (Brush)FindResource("DarkNormalBorderBrush");
								}
							}

							double pitch_hertz = pitch * keypointPointDictionary[keypoint].Basic.Speed * keypointHarmonicDictionary[keypoint].Pitch;
							double snapX = SnapX(keypointHarmonicDictionary[keypoint], keypointHarmonicDictionary[keypoint].Point_List.IndexOf(keypointPointDictionary[keypoint]), width);
                            // Margins place the ellipse centre on the snapped point. The extra −1
                            // pixel is applied the same way to the highlight below.
                            keypoint.Margin = new Thickness(snapX - 1 - KeypointSize / 2,
                                                            SnapY(pitch_hertz, spectrumDrawScalePitchMax, spectrumDrawScalePitchMin, LogScale, ADSRCanvas.ActualHeight) - 1 - KeypointSize / 2 - env_height,
                                                            0,
                                                            0);

							string name = keypointHarmonicDictionary[keypoint].Name;
							// The tooltip shows pitch and time. With Total_Time 2000 ms, width 400
							// and snapX 100, the time reads 500 ms.
							string tip = pitch_hertz + " Hz" + "\r\n" + Math.Round(Timbre.Total_Time * snapX / width, 2) + " ms";
							if (name != null && name != String.Empty)
								keypoint.ToolTip = "[" + name + "]" + "\r\n" + tip;
							else
								keypoint.ToolTip = tip;
						}

						// Ellipses with a larger top margin, lower on screen and thus lower in
						// pitch, get lower Z indexes, so higher-pitched points draw on top where
						// they overlap.
						Ellipse[] keyPointsOrdered = KeyPointCanvas.Children.OfType<Ellipse>().OrderByDescending(a => a.Margin.Top).ToArray();
						for (int i = 0; i < keyPointsOrdered.Length; i++)
						{
							Panel.SetZIndex(keyPointsOrdered[i], i);
						}

						if (envelope != null && current != null)
							HighLight.Margin = new Thickness(SnapX(envelope, envelope.Point_List.IndexOf(current), width) - 1 - this.HighLight.Width/2, SnapY(pitch * current.Basic.Speed * envelope.Pitch, spectrumDrawScalePitchMax, spectrumDrawScalePitchMin, LogScale, ADSRCanvas.ActualHeight) - 1 - this.HighLight.Height/2, 0, 0);
						KeyPointCanvas.Visibility = Visibility.Visible;
						HighLightCanvas.Visibility = Visibility.Visible;
					}
				}
			}
			else if (width > 0 && Timbre != null)
			{
				// Reached only when keypoints are switched off. With no width or no timbre,
				// nothing changes.
				this.KeyPointCanvas.Visibility = Visibility.Hidden;
                this.HighLightCanvas.Visibility = Visibility.Hidden;
            }
		}

		/// <summary>
		/// Samples the pitch envelope into the static buffers and draws it on FundamentalPath.
		/// Noise is regenerated only when asked for or when no buffer exists yet. Pitch and volume
		/// are resampled when asked for or missing; otherwise the cached buffers are just redrawn
		/// at the current scale.
		/// </summary>
		public void DrawFundamental(bool updateNoise, bool updatePitchAndVol)
		{
			double width = ADSRCanvas.ActualWidth;
			if (width > 0 && Timbre != null && ShowEnvelope)
			{
				// Setup base
				FunParm parm = new FunParm();
				// One sample per pixel column. The sample rate is scaled so the columns span
				// Total_Time milliseconds: width 500 and 2000 ms give 250 samples per second.
				parm.SampleCount = (int)width;
                parm.SamplesPerSecond = (int)((1000.0 * width) / Timbre.Total_Time);

				// Noise Buffer
				if (updateNoise || noiseBuffer == null)
				{
					Function PNoise = FunLib.BasicNoise(parm, Timbre.PitchEnvelope, FunLib.Constant(parm, 1));
					noiseBuffer = new double[parm.SampleCount];
					parm.Counter = 0;
					while (parm.Counter < parm.SampleCount)
					{
						noiseBuffer[parm.Counter] = PNoise.Get();
						parm.Counter++;
					}
					parm.Counter = 0;
				}

				// Pitch
				Function PPitch;
				Function PLoud;
				// Pitch is the envelope pitch combined with the cached noise through
				// FunLib.Volume, and loudness is the tremolo wave. With EnvImpact on, loudness is
				// also combined with the ADSR envelope volume, which is what fundBufferedADSR
				// records.
				if (updatePitchAndVol || fundPitchBuffer == null || fundVolBuffer == null)
				{
					PPitch = FunLib.Volume(parm, new Function(parm, noiseBuffer), FunMaster.Pitch(parm, Timbre.PitchEnvelope));
					PLoud = FunLib.TremoloWave(parm, Timbre.PitchEnvelope);
					if (EnvImpact)
					{
						PLoud = FunLib.Volume(parm, PLoud, FunMaster.EnvelopeVolume(parm, Timbre));
					}
                    // Buffers are reallocated only when the column count changes, for example
                    // after a resize.
                    if (fundPitchBuffer == null || fundPitchBuffer.Length != parm.SampleCount)
					{
						fundPitchBuffer = new double[parm.SampleCount];
					}
					if (fundVolBuffer == null || fundVolBuffer.Length != parm.SampleCount)
					{
						fundVolBuffer = new double[parm.SampleCount];
					}

					parm.Counter = 0;
					while (parm.Counter < parm.SampleCount)
					{
						fundPitchBuffer[parm.Counter] = PPitch.Get();
						fundVolBuffer[parm.Counter] = PLoud.Get();
						parm.Counter++;
					}
					parm.Counter = 0;
				}

				// The fundamental is always yellow blending toward red, and never gets a
				// distortion tint.
				DrawHarmonic(width, ADSRCanvas.ActualHeight,
							spectrumDrawScalePitchMax,
							spectrumDrawScalePitchMin,
							Color.FromRgb(255, 255, 0),
							Color.FromRgb(255, 0, 0),
							this.FundamentalPath,
							parm,
							new Function(parm, fundPitchBuffer),
							new Function(parm, fundVolBuffer),
							null);
			}
		}

		/// <summary>
		/// Starts the worker whose DoWork only sleeps. The full redraw runs in its completion
		/// handler.
		/// </summary>
		public void DrawAllHarmonicsAsync()
		{
            if(this.ADSRCanvas.ActualWidth > 0 && !this.workerHarmonicsAll.IsBusy)
				this.workerHarmonicsAll.RunWorkerAsync();
		}

		/// <summary>
		/// Draws one harmonic from its per-harmonic buffers. The harmonic must already have entries
		/// in both buffer dictionaries and in harmonicDictionary, which DrawAllHarmonics creates.
		/// Each flag regenerates one part; with updateShape false, the existing geometry is kept
		/// and only the colours change.
		/// </summary>
		public void DrawHarmonic(SndHarmonic harmonic, bool updateNoise, bool updateShape, bool updateVol)
		{
            if (IsHarmonic && this.ADSRCanvas.ActualWidth > 0 && harmonic != null)
			{
				// Setup base
				FunParm parm = new FunParm();
				parm.SampleCount = (int)ADSRCanvas.ActualWidth;
                parm.SamplesPerSecond = (int)((1000.0 * ADSRCanvas.ActualWidth) / Timbre.Total_Time);

				// Noise Buffer
				if (updateNoise || harmNoiseBuffer[harmonic]==null)
				{
					// Noise is sampled from the harmonic's own settings, so each harmonic has its
					// own noise buffer.
					Function PNoise = FunLib.BasicNoise(parm, harmonic, FunLib.Constant(parm,1));
					harmNoiseBuffer[harmonic] = new double[parm.SampleCount];
					parm.Counter = 0;
					while (parm.Counter < parm.SampleCount)
					{
						harmNoiseBuffer[harmonic][parm.Counter] = PNoise.Get();
						parm.Counter++;
					}
					parm.Counter = 0;
				}

				// Advanced Harmonics
				Function Pitch = null;
				// With EnvImpact on, the harmonic pitch follows the sampled fundamental pitch
				// curve, which needs fundPitchBuffer filled at the same width. Otherwise it is
				// scaled by the constant envelope pitch.
				if (updateShape)
				{
                    if (EnvImpact)
                    {
                        Pitch = FunLib.Volume(parm, new Function(parm, harmNoiseBuffer[harmonic]),
                                              FunMaster.Pitch(parm,harmonic),
                                              new Function(parm,fundPitchBuffer));
                    }else{
                        Pitch = FunLib.Volume(parm, new Function(parm, harmNoiseBuffer[harmonic]),
                                              FunMaster.Pitch(parm,harmonic),
                                              FunLib.Constant(parm, Timbre.PitchEnvelope.Pitch));
                    }

				}

				// Update Volume
				Function PLoud;
				// Volume is the harmonic's tremolo wave. With EnvImpact on, it is also combined
				// with the fundamental volume buffer, and with the ADSR envelope volume only when
				// that buffer does not already contain it.
				if (updateVol || harmVolBuffer[harmonic]==null)
				{
                    harmVolBuffer[harmonic]  = new double[parm.SampleCount];
					
					if (EnvImpact)
					{
						if (fundBufferedADSR)
						{
							PLoud = FunLib.Volume(parm, FunLib.TremoloWave(parm, harmonic), new Function(parm, fundVolBuffer));
						}
						else
						{
							PLoud = FunLib.Volume(parm, FunLib.TremoloWave(parm, harmonic), FunMaster.EnvelopeVolume(parm,Timbre), new Function(parm, fundVolBuffer));
						}
					}
					else
					{
						PLoud = FunLib.TremoloWave(parm, harmonic);
					}
					parm.Counter = 0;
					while (parm.Counter < parm.SampleCount)
					{
						harmVolBuffer[harmonic][parm.Counter] = PLoud.Get();
						parm.Counter++;
					}
					parm.Counter = 0;
				}

				// Distortion
				Function distortion = FunMaster.Constant(parm,harmonic.Point_List.Select(
					// One quick filter:
					point => Math.Max(
								Math.Max(
									.9 * Math.Abs(point.Basic.Shape_Skew),
									.2 * Math.Min(5, Math.Abs(point.Basic.Shape_Center_Line))
								),
								Math.Max(point.Basic.Shape_Squareness, .7 * point.Basic.Shape_Triangularity)
						)
				), false);

                Color color1;
                Color color2;
                if (harmonic.Mute)
                {
                    color1 = Color.FromRgb(128, 128, 128);
                    color2 = Color.FromRgb(160, 160, 160);
                    distortion = null;
                }
                else
                {
                    color1 = Color.FromRgb(0, 255, 255);
                    color2 = Color.FromRgb(184, 255, 0);
                }

				DrawHarmonic(ADSRCanvas.ActualWidth, ADSRCanvas.ActualHeight,
									spectrumDrawScalePitchMax,
									spectrumDrawScalePitchMin,
									color1,
									color2,
									harmonicDictionary[harmonic],
									parm,
									Pitch,
                                    new Function(parm, harmVolBuffer[harmonic]),
									distortion);

				// The two highlight paths share the current harmonic's geometry, so they follow
				// its shape after every redraw.
				if (CollectionViewSource.GetDefaultView(Timbre.Harmonic_List).CurrentItem == harmonic)
				{
					this.HarmonicHighlightA.Height = this.HarmonicHighlightB.Height = ADSRCanvas.ActualHeight;
					this.HarmonicHighlightA.Width = this.HarmonicHighlightB.Width = ADSRCanvas.ActualWidth;
					this.HarmonicHighlightA.Data = this.HarmonicHighlightB.Data = harmonicDictionary[harmonic].Data;
				}
			}
		}

		public void DrawCurrentHarmonicAsync()
		{
            if (this.ADSRCanvas.ActualWidth > 0 && !this.workerHarmonicCurrent.IsBusy)
				this.workerHarmonicCurrent.RunWorkerAsync();
		}

        public void DrawCurrentHarmonicNoisyAsync()
        {
            if (this.ADSRCanvas.ActualWidth > 0 && !this.workerHarmonicCurrentNoisy.IsBusy)
                this.workerHarmonicCurrentNoisy.RunWorkerAsync();
        }

		/// <summary>
		/// Redraws the selected harmonic and lifts it, with its two highlight paths under it, to
		/// the end of HarmonicsCanvas.Children, so it is painted above the other curves. A current
		/// harmonic must exist.
		/// </summary>
		public void DrawCurrentHarmonic(bool updateNoise, bool updateShape, bool updateVol)
		{
			double width = ADSRCanvas.ActualWidth;
            if (IsHarmonic && width > 0 && Timbre != null)
            {
                SndHarmonic current = (SndHarmonic)CollectionViewSource.GetDefaultView(Timbre.Harmonic_List).CurrentItem;
                this.HarmonicsCanvas.Children.Remove(HarmonicHighlightA);
                this.HarmonicsCanvas.Children.Add(HarmonicHighlightA);
                this.HarmonicsCanvas.Children.Remove(HarmonicHighlightB);
                this.HarmonicsCanvas.Children.Add(HarmonicHighlightB);
                this.HarmonicsCanvas.Children.Remove(harmonicDictionary[current]);
                this.HarmonicsCanvas.Children.Add(harmonicDictionary[current]);
                DrawHarmonic(current, updateNoise, updateShape, updateVol);
            }
		}

		/// <summary>
		/// Brings the paths and buffers in line with Timbre.Harmonic_List. New harmonics get null
		/// buffer entries and a new path and are drawn fully. Existing ones are redrawn only when
		/// forceRedraw is set. Entries for removed harmonics are dropped from all three
		/// dictionaries.
		/// </summary>
		public void DrawAllHarmonics(bool forceRedraw)
		{
            double width = ADSRCanvas.ActualWidth;

			if (IsHarmonic && width > 0 && Timbre != null)
			{
				// Add harmonics that are new
				foreach (SndHarmonic thr in Timbre.Harmonic_List)
				{
                    // The null entries must be added before DrawHarmonic runs, because it indexes
                    // these dictionaries directly, and a null value makes it regenerate that
                    // buffer.
                    if (!harmVolBuffer.ContainsKey(thr))
                        harmVolBuffer.Add(thr, null);
                    if (!harmNoiseBuffer.ContainsKey(thr))
                        harmNoiseBuffer.Add(thr, null);
					if (!harmonicDictionary.ContainsKey(thr))
					{
						Path harmonicPath = new Path();
						harmonicPath.StrokeThickness = FundamentalPath.StrokeThickness;
						harmonicPath.StrokeStartLineCap = FundamentalPath.StrokeStartLineCap;
						harmonicPath.StrokeEndLineCap = FundamentalPath.StrokeEndLineCap;
						harmonicPath.VerticalAlignment = FundamentalPath.VerticalAlignment;
						// The stroke is cloned because DrawHarmonic rewrites the gradient stops in
						// place, and a shared brush would give every curve the same colours.
						harmonicPath.Stroke = FundamentalPath.Stroke.Clone();
						this.HarmonicsCanvas.Children.Add(harmonicPath);
						harmonicDictionary.Add(thr, harmonicPath);
                        this.DrawHarmonic(thr, true, true, true);
					}
					else if (forceRedraw)
					{
                        this.DrawHarmonic(thr, true, true, true);
					}
				}

				// Dump harmonics that are stale.
				foreach (SndHarmonic thr in harmonicDictionary.Keys.ToArray())
				{
					// The keys were copied with ToArray so entries can be removed during the loop.
					// The buffer pruning below does the same.
					if (!Timbre.Harmonic_List.Contains(thr))
					{
						HarmonicsCanvas.Children.Remove(harmonicDictionary[thr]);
						harmonicDictionary.Remove(thr);
					}
				}

                foreach (SndHarmonic thr in harmVolBuffer.Keys.ToArray())
                {
                    if (!Timbre.Harmonic_List.Contains(thr))
                    {
                        harmVolBuffer.Remove(thr);
                    }
                }

                foreach (SndHarmonic thr in harmNoiseBuffer.Keys.ToArray())
                {
                    if (!Timbre.Harmonic_List.Contains(thr))
                    {
                        harmNoiseBuffer.Remove(thr);
                    }
                }
			}
		}

		public void DrawGridAsync()
		{
            if(this.ADSRCanvas.ActualWidth>0 && !this.workerGrid.IsBusy)
				this.workerGrid.RunWorkerAsync();
		}

		/// <summary>
		/// Draws horizontal grid lines at octaves of the envelope pitch and at its integer
		/// multiples. Line objects already in the grid canvases are reused, only missing ones are
		/// created, and surplus ones are removed from the end.
		/// </summary>
		public void DrawGrid()
		{
			double width = this.ADSRCanvas.ActualWidth;
			double height = this.ADSRCanvas.ActualHeight;
			if (width > 0 && Timbre != null)
			{
				if (this.showGrid)
				{
					// These counters track how many lines exist and how many have been positioned
					// so far.
					int octaveNeedItems = GridOctaveCanvas.Children.Count;
                    int octaveShowIndex = 0;
                    double deltaPitch = Timbre.PitchEnvelope.Pitch;
                    // The floor of 0.001 keeps the doubling and stepping loops finite when the
                    // pitch is zero or negative.
                    if (deltaPitch < 0.001)
                    {
                        deltaPitch = 0.001;
                    }
					// Octaves upward by doubling while below 22050. Pitch 440 yields lines at 440,
					// 880 and so on up to 14080, six in all.
					for (; deltaPitch < 22050; deltaPitch *= 2)
					{
						if (octaveNeedItems - 1 < octaveShowIndex)
						{
                            Line line = new Line();
							line.Stroke = this.GridLineAttack.Stroke;
							line.X1 = 0;
							this.GridOctaveCanvas.Children.Add(line);
							octaveNeedItems++;
						}
						Line nline = (Line)GridOctaveCanvas.Children[octaveShowIndex];
						nline.X2 = width;
						nline.Y1 = nline.Y2 = SnapY(deltaPitch, this.spectrumDrawScalePitchMax, this.spectrumDrawScalePitchMin, this.LogScale, height);
						octaveShowIndex++;
					}

                    // Octaves downward by halving while above 1, starting again from the envelope
                    // pitch itself. Pitch 440 stops after 1.71875, giving nine lines.
                    deltaPitch = Timbre.PitchEnvelope.Pitch;
                    for (; deltaPitch > 1; deltaPitch /= 2)
                    {
                        if (octaveNeedItems - 1 < octaveShowIndex)
                        {
                            Line line = new Line();
                            line.Stroke = this.GridLineAttack.Stroke;
                            line.X1 = 0;
                            this.GridOctaveCanvas.Children.Add(line);
                            octaveNeedItems++;
                        }
                        Line nline = (Line)GridOctaveCanvas.Children[octaveShowIndex];
                        nline.X2 = width;
                        nline.Y1 = nline.Y2 = SnapY(deltaPitch, this.spectrumDrawScalePitchMax, this.spectrumDrawScalePitchMin, this.LogScale, height);
                        octaveShowIndex++;
                    }

					// Lines left over from an earlier, denser layout are removed from the end.
					if (octaveNeedItems > octaveShowIndex)
						GridOctaveCanvas.Children.RemoveRange(octaveShowIndex, octaveNeedItems - octaveShowIndex);

					int harmonicsNeedItems = this.GridHarmonicCanvas.Children.Count;
					int harmonicsShowIndex = 0;
                    deltaPitch = Timbre.PitchEnvelope.Pitch;
                    if (deltaPitch < 0.001)
                    {
                        deltaPitch = 0.001;
                    }
                    // Harmonic lines at every multiple of the pitch below 22050. Pitch 440 gives
                    // 50 lines, the last at 22000.
                    for (double count = deltaPitch; count < 22050; count += deltaPitch)
					{
						if (harmonicsNeedItems - 1 < harmonicsShowIndex)
						{
                            Line line = new Line();
							line.Stroke = (Brush)FindResource("GridMinorBrush");
							line.X1 = 0;
							this.GridHarmonicCanvas.Children.Add(line);
							harmonicsNeedItems++;
						}
						Line nline = (Line)GridHarmonicCanvas.Children[harmonicsShowIndex];
						nline.X2 = width;
						nline.Y1 = nline.Y2 = SnapY(count, this.spectrumDrawScalePitchMax, this.spectrumDrawScalePitchMin, this.LogScale, height);
						harmonicsShowIndex++;
					}

					if (harmonicsNeedItems > harmonicsShowIndex)
						GridHarmonicCanvas.Children.RemoveRange(harmonicsShowIndex, harmonicsNeedItems - harmonicsShowIndex);

					this.GridOctaveCanvas.Visibility = Visibility.Visible;
					this.GridHarmonicCanvas.Visibility = Visibility.Visible;
				}
				else
				{
					this.GridOctaveCanvas.Visibility = Visibility.Hidden;
					this.GridHarmonicCanvas.Visibility = Visibility.Hidden;
				}
			}
		}

		/// <summary>
		/// Clicking a keypoint selects its harmonic (in harmonic mode) and then its point. The
		/// selection-change handlers take care of the redraw.
		/// </summary>
		private void KeyPointEnvelope_MouseOrStylusDown(object sender, EventArgs e)
		{
            if(IsHarmonic)
                CollectionViewSource.GetDefaultView(Timbre.Harmonic_List).MoveCurrentTo(keypointHarmonicDictionary[(Ellipse)sender]);
            CollectionViewSource.GetDefaultView(keypointHarmonicDictionary[(Ellipse)sender].Point_List).MoveCurrentTo(keypointPointDictionary[(Ellipse)sender]);
		}

		/// <summary>
		/// Shows the pitch and time under the cursor. Pitch comes from the fixed scale methods, and
		/// time is the X fraction of Total_Time, clamped at 0.
		/// </summary>
		private void KeyPointCanvas_MouseMove(object sender, MouseEventArgs e)
		{
			this.CursorPitch.Content = (int)this.SnapYInverse(e.GetPosition(KeyPointCanvas).Y, SpectrumDrawScalePitchMax(), SpectrumDrawScalePitchMin()) + " Hz";
			int time = (int)(Timbre.Total_Time * e.GetPosition(KeyPointCanvas).X / KeyPointCanvas.ActualWidth);
			if (time < 0) time = 0;
			this.CursorTime.Content = time + " ms";
		}
        
		/// <summary>
		/// Exports the whole LayoutRoot as a PNG at 96 dpi. The first suggested name comes from the
		/// host window's file, without its extension, and the chosen name is kept for the next
		/// export.
		/// </summary>
		private void ExportToPNG_Click(object sender, RoutedEventArgs e)
		{
			string filename = ((MainWindow)Window.GetWindow(this)).file;
			if (String.IsNullOrEmpty(saveFileDialog.FileName) && !String.IsNullOrEmpty(filename))
			{
				saveFileDialog.FileName = System.IO.Path.GetFileNameWithoutExtension(filename);
			}
			if (saveFileDialog.ShowDialog() == true)
			{
				RenderTargetBitmap render = new RenderTargetBitmap((int)LayoutRoot.ActualWidth, (int)LayoutRoot.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Default);
				render.Render(LayoutRoot);
				PngBitmapEncoder pngImage = new PngBitmapEncoder();
				pngImage.Frames.Add(BitmapFrame.Create(render));
				// The stream is closed in finally so the file handle is released even if encoding
				// throws.
				System.IO.FileStream f = new System.IO.FileStream(saveFileDialog.FileName, System.IO.FileMode.Create);
				try
				{
					pngImage.Save(f);
				}
				finally
				{
					f.Close();
				}
			}
		}

		/// <summary>
		/// Fades the cursor readout in over 256 ms, starting from its current opacity so an
		/// interrupted fade does not jump.
		/// </summary>
		private void Canvases_MouseEnter(object sender, MouseEventArgs e)
		{
			DoubleAnimation ani = new DoubleAnimation();
			ani.From = this.CursorInfo.Opacity;
			ani.To = 1.0;
			ani.Duration = new System.Windows.Duration(TimeSpan.FromMilliseconds(256));
			ani.AccelerationRatio = 1;
			this.CursorInfo.BeginAnimation(StackPanel.OpacityProperty, ani);
		}

		/// <summary>
		/// Fades the readout out the same way when the pointer leaves.
		/// </summary>
		private void Canvases_MouseLeave(object sender, MouseEventArgs e)
		{
			DoubleAnimation ani = new DoubleAnimation();
			ani.From = this.CursorInfo.Opacity;
			ani.To = 0.0;
			ani.Duration = new System.Windows.Duration(TimeSpan.FromMilliseconds(256));
			ani.DecelerationRatio = 0;
			this.CursorInfo.BeginAnimation(StackPanel.OpacityProperty, ani);
		}
	}
}
