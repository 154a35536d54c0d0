/*
 * A WPF user control lets the user edit one SndQuark of the selected keypoint and shows a preview
 * of it. It finds the current SndPoint through MainWindow's selected keypoint and the default
 * collection view of that harmonic's point list, then picks the Basic, Vibrato or Tremolo quark
 * according to QuarkColour. DrawWave plots a copy of that point carrying this control's Quark,
 * while DrawSpecWave plots a temporary timbre built from all active harmonics, interpolated at the
 * pitch envelope's current position. Tooltip texts are computed CLR properties: each MouseEnter
 * handler raises PropertyChanged for its tooltip name, so a binding re-reads the getter against
 * current data.
 */
namespace Pelrinor
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Input;
    using System.Windows.Resources;
    using System.Windows.Data;
    using System.Windows.Markup;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Control for the panel for adjusting a single wave quark. Appears multible times with different enclosing functionality
    /// </summary>
    public partial class QuarkCtrl : UserControl , INotifyPropertyChanged
    {
        // Dependency properties for increasing customization
        public static readonly DependencyProperty QuarkProperty = DependencyProperty.Register("Quark", typeof(SndQuark), typeof(QuarkCtrl), null);
        /// <summary>
        /// IsHarmonic and IsNotHarmonic are independent flags that both default to true, and
        /// nothing in this class keeps them opposite. Of the two, only IsHarmonic is read here, to
        /// decide whether the load handler draws the single-quark wave.
        /// </summary>
        private static readonly DependencyProperty IsHarmonicProperty = DependencyProperty.Register("IsHarmonic", typeof(bool), typeof(QuarkCtrl), new FrameworkPropertyMetadata(true));
        private static readonly DependencyProperty IsNotHarmonicProperty = DependencyProperty.Register("IsNotHarmonic", typeof(bool), typeof(QuarkCtrl), new FrameworkPropertyMetadata(true));
        /// <summary>
        /// The title and label strings default to a fixed bracketed placeholder, so a text that is
        /// never set still shows up instead of staying blank.
        /// </summary>
        private static readonly DependencyProperty TitleMainProperty = DependencyProperty.Register("TitleMain", typeof(string), typeof(QuarkCtrl), new FrameworkPropertyMetadata("[*****]"));
        private static readonly DependencyProperty TitleWaveProperty = DependencyProperty.Register("TitleWave", typeof(string), typeof(QuarkCtrl), new FrameworkPropertyMetadata("[*****]"));
        private static readonly DependencyProperty LabelMainDepthProperty = DependencyProperty.Register("LabelMainDepth", typeof(string), typeof(QuarkCtrl), new FrameworkPropertyMetadata("[*****]"));
        private static readonly DependencyProperty LabelMainSpeedProperty = DependencyProperty.Register("LabelMainSpeed", typeof(string), typeof(QuarkCtrl), new FrameworkPropertyMetadata("[*****]"));
        /// <summary>
        /// Each default must be a double literal (0.0d) to match the registered typeof(double); WPF
        /// rejects registration metadata whose default has a different type.
        /// </summary>
        private static readonly DependencyProperty DefaultValueMainDepthProperty = DependencyProperty.Register("DefaultValueMainDepth", typeof(double), typeof(QuarkCtrl), new FrameworkPropertyMetadata(0.0d));
        private static readonly DependencyProperty DefaultValueMainSpeedProperty = DependencyProperty.Register("DefaultValueMainSpeed", typeof(double), typeof(QuarkCtrl), new FrameworkPropertyMetadata(0.0d));
        /// <summary>
        /// QuarkColour decides which quark of a point the control works on and which tooltip texts
        /// apply: Vibrato, Tremolo, or Base, which is also the fallback for any other value.
        /// </summary>
        private static readonly DependencyProperty QuarkColourProperty = DependencyProperty.Register("QuarkColour", typeof(EffectType), typeof(QuarkCtrl), new FrameworkPropertyMetadata(EffectType.Base));

        public EffectType QuarkColour {
            get { return (EffectType)GetValue(QuarkColourProperty); }
            set { SetValue(QuarkColourProperty, value); }
        }
        public double DefaultValueMainDepth {
            get { return (double)GetValue(DefaultValueMainDepthProperty); }
            set { SetValue(DefaultValueMainDepthProperty, value); }
        }
        public double DefaultValueMainSpeed {
            get { return (double)GetValue(DefaultValueMainSpeedProperty); }
            set { SetValue(DefaultValueMainSpeedProperty, value); }
        }
        public string LabelMainSpeed {
            get { return (string)GetValue(LabelMainSpeedProperty); }
            set { SetValue(LabelMainSpeedProperty, value); }
        }
        public string LabelMainDepth {
            get { return (string)GetValue(LabelMainDepthProperty); }
            set { SetValue(LabelMainDepthProperty, value); }
        }
        public string TitleWave {
            get { return (string)GetValue(TitleWaveProperty); }
            set { SetValue(TitleWaveProperty, value); }
        }
        public string TitleMain {
            get { return (string)GetValue(TitleMainProperty); }
            set { SetValue(TitleMainProperty, value); }
        }
        /// <summary>
        /// Quark is registered without metadata, so its default is null until it is set or bound;
        /// DrawWave clones it and therefore needs it set before a redraw.
        /// </summary>
        public SndQuark Quark {
            get { return (SndQuark)GetValue(QuarkProperty); }
            set { SetValue(QuarkProperty, value); }
        }
        public bool IsHarmonic {
            get { return (bool)GetValue(IsHarmonicProperty); }
            set { SetValue(IsHarmonicProperty, value); }
        }
        public bool IsNotHarmonic {
            get { return (bool)GetValue(IsNotHarmonicProperty); }
            set { SetValue(IsNotHarmonicProperty, value); }
        }

        public QuarkCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the point from CurrentPoint and returns its Vibrato or Tremolo quark for those
        /// colours, or Basic for anything else. It returns null whenever no point is available, and
        /// the tooltip getters that use it then return an empty string.
        /// </summary>
        private SndQuark CurrentQuark()
        {	
            SndPoint p = CurrentPoint();
            if (p != null)
            {
                switch (QuarkColour)
                {
                    case EffectType.Vibrato:
                    return p.Vibrato;
                    case EffectType.Tremolo:
                    return p.Tremolo;
                    default:
                    return p.Basic;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the current item of the default collection view over the selected keypoint's
        /// harmonic point list, which is the point the user has selected there. It returns null
        /// when the control is not hosted in a window whose exact type is MainWindow (a subclass
        /// fails the GetType comparison), when no keypoint control is selected, or when that
        /// keypoint has no harmonic.
        /// </summary>
        private SndPoint CurrentPoint()
        {
            Window window = Window.GetWindow(this);
            if ((window != null) && (window.GetType() == typeof(MainWindow)))
            {
                KeyPoint m = ((MainWindow)window).GetSelectedKeypointControl();
                if (m != null)
                {
                    if (m.Harmonic != null)
                    {
                        return ((SndPoint)CollectionViewSource.GetDefaultView(m.Harmonic.Point_List).CurrentItem);
                    }
                }
            }
            return null;
        }

        private void DrawWave()
        {
            SndPoint p = CurrentPoint();
            if (p != null)  // Keep this check to avoid null-reference when type is base and harmonic load is broken
            {
                // The edits below go to this clone and to a clone of Quark, so drawing the preview
                // leaves the stored point and the bound quark unchanged.
                p = p.Clone() as SndPoint; // Create copy.
                p.Basic = this.Quark.Clone() as SndQuark;   // Overwrites first quark with copy. 
                p.Basic.Shape_Weaken_Variance = 0.0;             // Makes variance look constant 

                // ActualWidth and ActualHeight are 0 before layout has run, so 100 is used as a
                // fallback size in that case.
                int width = (int)WaveCurrent.WavePath.ActualWidth;
                int height = (int)WaveCurrent.WavePath.ActualHeight;
                if (width <= 0) width = 100;
                if (height <= 0) height = 100;

                // Sets temporary param
                FunParm fp = new FunParm();
                fp.SampleCount = width;
                // The last argument grows with SamplesPerSecond and shrinks as the path widens.
                // For example, doubling the width halves it.
                Function drawWave = FunMaster.KeypointWave(fp, p, 2 * fp.SamplesPerSecond / width);

                // Draw using wave curve and set as path visual for geometry
                StreamGeometry geometry = new StreamGeometry();
                geometry.FillRule = FillRule.EvenOdd;
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    // Set curve start
                    fp.Counter = 0;
                    // The vertical mapping puts a sample value of 0 on the middle line and scales
                    // it by height/2.3. With a height of 100, a value of 1 lands at y ≈ 6.5 and -1
                    // at y ≈ 93.5, so full-scale samples stay inside the path.
                    ctx.BeginFigure(new Point(0, height / 2 - (height / 2.3 * drawWave.Get())), false, false);

                    // Add intermediate points
                    fp.Counter = 0;
                    // After the starting point, the loop adds one line segment per counter step,
                    // width segments in total, with the counter running from 0 to width − 1.
                    while (fp.Counter < width)
                    {
                        ctx.LineTo(new Point(0.1 * fp.Counter, height / 2 - (height / 2.3 * drawWave.Get())), true, true);
                        fp.Counter++;
                    }
                }
                // Assigning a new geometry replaces the previously drawn curve.
                WaveCurrent.WavePath.Data = geometry;
            }
        }

        /// <summary>
        /// Vertical center line redraws as wave shape corresponding parameter changes
        /// </summary>
        private void WaveShape_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Every change to a wave-shape slider redraws the preview first and then moves the
            // center-line element to match the point's Basic center-line value.
            DrawWave();
            SndPoint p = CurrentPoint();

            // Must wait until wave canvis has recieved proper relative dimension (> 0) to rearrange center line
            if (WaveCurrent.WaveCanvas.ActualHeight > 0 && p != null)
            {
                double centerLineMargin = (WaveCurrent.WaveCanvas.ActualHeight - WaveCurrent.WaveCenterLine.ActualHeight) / 2.0d - p.Basic.Shape_Center_Line * (WaveCurrent.WavePath.ActualHeight - WaveCurrent.WaveCenterLine.ActualHeight) / 2.0d;
                WaveCurrent.WaveCenterLine.Margin = new Thickness(0, centerLineMargin, 0, 0);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The tooltip properties are plain getters that WPF cannot observe, so each MouseEnter
        /// handler calls this with the tooltip's name to make bound tooltips re-read the current
        /// values.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            // Prompts binding to update property, based on the property name.
            // Call OnPropertyChange after an event.
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        private void Basic_Volume_MouseEnter(object sender, MouseEventArgs e)
        {
            OnPropertyChanged("Basic_VolumeTooltip");
        }
        /// <summary>
        /// Reads the current point of the selected keypoint's harmonic. Vibrato and Tremolo show
        /// their depth as a percentage; Base shows the percentage plus 10·log10(10·Depth) dB, so
        /// Depth 0.1 gives 0 dB, 1.0 gives 10 dB and 0.05 gives −3.01 dB. Without a window it
        /// returns an empty string.
        /// </summary>
        public string Basic_VolumeTooltip
        {
            get
            {
                MainWindow window = (MainWindow)Window.GetWindow(this);
                if (window != null)
                {
                    SndHarmonic h = window.GetSelectedKeypointControl().Harmonic;
                    SndPoint p = (SndPoint)CollectionViewSource.GetDefaultView(h.Point_List).CurrentItem;
                    switch (this.QuarkColour)
                    {
                        case EffectType.Vibrato:
                            return "Frequency modulation:\r\n" +
                                   "Depth = " + p.Vibrato.Depth100 + " %";
                        case EffectType.Tremolo:
                            return "Volume modulation:\r\n" +
                                   "Depth = " + p.Tremolo.Depth100 + " %";
                        default:
                            return "Local Volume adjustment:\r\n" + 
                                   "Vol = " + p.Basic.Depth100 + " %\r\n" +
                                   "Vol = " + Math.Round(10 * Math.Log10(10 * p.Basic.Depth), 2) + " dB";
                    }
                }
                return "";
            }
        }

        private void Basic_Pitch_MouseEnter(object sender, MouseEventArgs e)
        {
            OnPropertyChanged("Basic_PitchTooltip");
        }
        /// <summary>
        /// For Base, the frequency and its period T = 1000/f in ms are shown, along with Speed as a
        /// ratio in octaves and a whole-octave-plus-cents split, where cents are 1200 times the
        /// fractional octave. Vibrato and Tremolo show only their speed in Hz and its period.
        /// </summary>
        public string Basic_PitchTooltip
        {
            get
            {
                MainWindow w = (MainWindow)Window.GetWindow(this);
                if (w != null)
                {
                    SndTimbre t = w.Timbre;
                    SndHarmonic h = w.GetSelectedKeypointControl().Harmonic;
                    SndPoint p = (SndPoint)CollectionViewSource.GetDefaultView(h.Point_List).CurrentItem;
                    switch (this.QuarkColour)
                    {
                        case EffectType.Base:
                            if (t.PitchEnvelope != h) // Fundamental, Harmonic comparison is not correct for this purpose
                            {
                                // For an ordinary harmonic, the envelope pitch is multiplied in.
                                // Example: h.Pitch 2, envelope 220, Speed 1.5 gives 660 Hz, T =
                                // 1.52 ms, log2(1.5) = 0.58 octave, shown as 0 octave + 702 cent.
                                double freq = h.Pitch * t.PitchEnvelope.Pitch * p.Basic.Speed;
                                double octaves = Math.Log(p.Basic.Speed, 2);
                                return "Pitch:\r\n" +
                                   "f = " + freq + " Hz\r\n" +
                                   "T = " + Math.Round(1000 / freq, 2) + " ms\r\n" +
                                   "Relation to Harmonic:\r\n" +
                                   p.Basic.Speed + " : 1\r\n" +
                                   "= " + Math.Round(octaves, 2) + " octave\r\n" +
                                   "= " + Math.Truncate(octaves) + " octave" + " + " + Math.Round(1200 * (octaves - Math.Truncate(octaves))) + " cent";
                            }
                            else
                            {
                                // When the selected harmonic is the pitch envelope itself, its
                                // pitch is not multiplied by itself a second time. Example: Pitch
                                // 220, Speed 2 gives 440 Hz, T = 2.27 ms, 1 octave + 0 cent.
                                double freq = h.Pitch * p.Basic.Speed;
                                double octaves = Math.Log(p.Basic.Speed, 2);
                                return "Pitch:\r\n" +
                                   "f = " + freq + " Hz\r\n" +
                                   "T = " + Math.Round(1000 / freq, 2) + " ms\r\n" +
                                   "Relation to Fundamental:\r\n" +
                                   p.Basic.Speed + " : 1\r\n" +
                                   "  = " + Math.Round(octaves, 2) + " octave\r\n" +
                                   "  = " + Math.Truncate(octaves) + " octave" + " + " + Math.Round(1200 * (octaves - Math.Truncate(octaves))) + " cent";
                            }
                        case EffectType.Vibrato:
                            // The period is 1000 divided by the speed in Hz, so a 5 Hz vibrato
                            // shows T = 200 ms.
                            return "Speed:\r\n" +
                                   "f = " + p.Vibrato.Speed + " Hz\r\n" +
                                   "T = " + Math.Round(1000 / p.Vibrato.Speed, 2) + " ms";
                        default:
                            return "Speed:\r\n" +
                                   "f = " + p.Tremolo.Speed + " Hz\r\n" +
                                   "T = " + Math.Round(1000 / p.Tremolo.Speed, 2) + " ms";
                    }
                }
                return ""; 
            }
        }

        private void Noise_Depth_MouseEnter(object sender, MouseEventArgs e)
        {
            OnPropertyChanged("Noise_DepthTooltip");
        }
        public string Noise_DepthTooltip
        {
            get
            {
                SndQuark q = CurrentQuark();
                if (q != null)
                {
                    // Noise_Depth100 is shown as is, as a percentage value of the current quark.
                    return "Noise depth:\r\nMax rnd adjustment = " + q.Noise_Depth100 + " %";
                }
                return ""; 
            }
        }

        private void Noise_Speed_MouseEnter(object sender, MouseEventArgs e)
        {
            OnPropertyChanged("Noise_SpeedTooltip");
        }
        public string Noise_SpeedTooltip
        {
            get
            {
                SndQuark q = CurrentQuark();
                if (q != null)
                {
                    // Speed is in Hz, and the period in ms is 1000 divided by it, so 4 Hz shows T
                    // = 250 ms.
                    return "Noise speed:\r\n" +
                           "f = " + q.Noise_Speed + " Hz\r\n" +
                           "T = " + Math.Round(1000 / q.Noise_Speed, 2) + " ms";
                }
                return ""; 
            }
        }

        private void Shape_Squareness_MouseEnter(object sender, MouseEventArgs e)
        {
            OnPropertyChanged("Shape_SquarenessTooltip");
        }
        public string Shape_SquarenessTooltip
        {
            get
            {
                SndQuark q = CurrentQuark();
                if (q != null)
                {
                    return "Squareness: " + q.Shape_Squareness100 + " %";
                }
                return ""; 
            }
        }

        private void Shape_Triangularity_MouseEnter(object sender, MouseEventArgs e)
        {
            OnPropertyChanged("Shape_TriangularityTooltip");
        }
        public string Shape_TriangularityTooltip
        {
            get
            {
                SndQuark q = CurrentQuark();
                if (q != null)
                {
                    return "Triangularity: " + q.Shape_Triangularity100 + " %";
                }
                return ""; 
            }
        }

        private void Shape_Phase_MouseEnter(object sender, MouseEventArgs e)
        {
            OnPropertyChanged("Shape_PhaseTooltip");
        }
        public string Shape_PhaseTooltip
        {
            get
            {
                SndQuark q = CurrentQuark();
                if (q != null)
                {
                    return "Phase shift: " + q.Shape_Phase100 + " %";
                }
                return ""; 
            }
        }

        private void Shape_Skew_MouseEnter(object sender, MouseEventArgs e)
        {
            OnPropertyChanged("Shape_SkewTooltip");
        }
        public string Shape_SkewTooltip
        {
            get
            {
                SndQuark q = CurrentQuark();
                if (q != null)
                {
                    return "Skew: " + q.Shape_Skew100 + " %";
                }
                return ""; 
            }
        }

        public string Shape_CenterTooltip
        {
            get
            {
                SndQuark q = CurrentQuark();
                if (q != null)
                {    
                    // Only positive values get an explicit "+", since negatives already carry
                    // their own minus sign and zero is shown unsigned.
                    string sign = (q.Shape_Center_Line > 0) ? "+" : "";
                    return "Wave Horizontal Center: " + sign + q.Shape_Center_Line;
                }
                return ""; 
            }
        }

        public string Shape_VarianceTooltip
        {
            get
            {
                SndQuark q = CurrentQuark();
                if (q != null)
                {
                    // The variance is shown as the raw stored value, unlike the percentage-based
                    // tooltips above.
                    return "Random amplitude drop: " + q.Shape_Weaken_Variance;
                }
                return ""; 
            }
        }

        private void Basic_Center_MouseEnter(object sender, MouseEventArgs e)
        {
            // This handler's name differs from the property it refreshes, Shape_CenterTooltip,
            // which is the name the binding must use.
            OnPropertyChanged("Shape_CenterTooltip");
        }

        private void Basic_Variation_MouseEnter(object sender, MouseEventArgs e)
        {
            // Raises the change for Shape_VarianceTooltip, whose getter reads
            // Shape_Weaken_Variance of the current quark.
            OnPropertyChanged("Shape_VarianceTooltip");
        }

        private void CurrentZoomPlus_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The plus button lowers ZoomCurrent.Value by LargeChange, and the minus button raises
            // it. Because DrawSpecWave uses this value as the preview's envelope pitch, the
            // buttons change the pitch that preview is drawn at.
            ZoomCurrent.Value -= ZoomCurrent.LargeChange;
        }

        private void CurrentZoomMinus_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ZoomCurrent.Value += ZoomCurrent.LargeChange;
        }

        /// <summary>
        /// Draws the combined wave of all active harmonics at the current position of the pitch envelope.
        /// </summary>
        public void DrawSpecWave()
        {
            // The same fallback of 100 applies before the spectrum path has been laid out.
            int width = (int)WaveSpectrum.WavePath.ActualWidth;
            int height = (int)WaveSpectrum.WavePath.ActualHeight;

            if (width <= 0)
                width = 100;
            if (height <= 0)
                height = 100;

            // Get the list details
            MainWindow window = (MainWindow)Window.GetWindow(this);
            if (window != null)
            {
                SndTimbre t = window.Timbre;
                SndHarmonic h = t.PitchEnvelope;

                // Set temporary-use variables
                double fraction;
                // The fraction is the pitch envelope's current position along its point list.
                // Example: position 2 of 5 points gives 2/4 = 0.5. A single point is special-cased
                // to 0 so the division by Count − 1 never divides by zero.
                if (h.Point_List.Count == 1)
                {
                    fraction = 0.0d;
                }
                else
                {
                    fraction = (double)CollectionViewSource.GetDefaultView(h.Point_List).CurrentPosition / (h.Point_List.Count - 1);
                }
                if (fraction == 0.0d || h.Point_List.Count <= 1)
                {
                    CurrentPosLabel.Content = "[0 % = 0 ms]";
                }
                else
                {
                    // Example: fraction 0.5 with a Total_Time of 800 shows "[50 % = 400 ms]".
                    CurrentPosLabel.Content = "[" + Math.Round(100 * fraction, 1) + " % = " + Math.Round(t.Total_Time * fraction, 1) + " ms" + "]";
                }
                // The harmonic count includes inactive harmonics, because it uses the full list.
                HarmonicCountLabel.Content = t.Harmonic_List.Count;

                // Calculate total number of keypoints
                int countKeypoints = (t.PitchEnvelope.Point_List.Count);
                // The keypoint total is the envelope's points plus the points of every harmonic,
                // active or not.
                foreach (SndHarmonic h2 in t.Harmonic_List)
                {
                    countKeypoints += h2.Point_List.Count;
                }
                KeypointCountLabel.Content = countKeypoints;

                // Create copy version
                SndTimbre t2 = new SndTimbre(true);
                // The list is cleared after construction so that the temporary timbre holds only
                // the active harmonics added below, in their original order.
                t2.Harmonic_List.Clear();

                for (int i = 0; i < t.Harmonic_List.Count; i++)
                {
                    if (t.Harmonic_List[i].Active)
                    {
                        SndPoint pA = null, pB = null;
                        // GetPointsWeighted returns the two points around the fraction together
                        // with a weight, which is then used by every WeightAvg call below. Each
                        // temporary harmonic gets a single point with only these eight Basic
                        // fields interpolated, while its other quarks keep whatever a new SndPoint
                        // holds.
                        double weight = t.Harmonic_List[i].GetPointsWeighted(fraction, out pA, out pB);
                        SndHarmonic h2 = new SndHarmonic();
                        SndPoint p2 = new SndPoint();
                        // Copy harmonic values
                        h2.Pitch = t.Harmonic_List[i].Pitch;
                        h2.Volume = t.Harmonic_List[i].Volume;
                        // Copy the base quarks
                        p2.Basic.Speed = Function.WeightAvg(pA.Basic.Speed, pB.Basic.Speed, weight);
                        p2.Basic.Depth = Function.WeightAvg(pA.Basic.Depth, pB.Basic.Depth, weight);
                        p2.Basic.Shape_Center_Line = Function.WeightAvg(pA.Basic.Shape_Center_Line, pB.Basic.Shape_Center_Line, weight);
                        p2.Basic.Shape_Phase = Function.WeightAvg(pA.Basic.Shape_Phase, pB.Basic.Shape_Phase, weight);
                        p2.Basic.Shape_Skew = Function.WeightAvg(pA.Basic.Shape_Skew, pB.Basic.Shape_Skew, weight);
                        p2.Basic.Shape_Squareness = Function.WeightAvg(pA.Basic.Shape_Squareness, pB.Basic.Shape_Squareness, weight);
                        p2.Basic.Shape_Triangularity = Function.WeightAvg(pA.Basic.Shape_Triangularity, pB.Basic.Shape_Triangularity, weight);
                        p2.Basic.Shape_Weaken_Variance = Function.WeightAvg(pA.Basic.Shape_Weaken_Variance, pB.Basic.Shape_Weaken_Variance, weight);
                        // Add to list
                        h2.Point_List.Add(p2);
                        // Each temporary harmonic keeps its source harmonic's Pitch and Volume, so
                        // the spectrum mixes active harmonics at their own relative pitch and
                        // volume.
                        t2.Harmonic_List.Add(h2);
                    }
                }

                // Create wave from weighted version of overtone timbre.
                FunParm fp = new FunParm();
                fp.SampleCount = width;  // Ensures column count \/ 1 point per column
                fp.SamplesPerSecond = width + 1; // Makes stretch factor equal to 1 

                // The zoom slider's value is the pitch of the temporary timbre's envelope, so the
                // real timbre's envelope pitch is never used for this preview.
                t2.PitchEnvelope.Pitch = ZoomCurrent.Value;

                // The spectrum function is built from the temporary timbre, so the live timbre is
                // not passed in here.
                Function wave = FunMaster.Spectrum(fp, t2);
                // wave create from overtone timbre

                StreamGeometry geometry = new StreamGeometry();
                geometry.FillRule = FillRule.EvenOdd;
                // The context is opened without a using block; the ctx.Close() call below finishes
                // the geometry before it is assigned to the path.
                StreamGeometryContext ctx = geometry.Open();
                {
                    // Set curve start
                    fp.Counter = 0;
                    // This uses the same mapping as DrawWave: y = height/2 − (height/2.3)·sample,
                    // so with a height of 100 a sample of 1 lands near the top at y ≈ 6.5.
                    ctx.BeginFigure(new Point(0, height / 2 - (height / 2.3 * wave.Get())), false, false);

                    // Add intermediate points
                    fp.Counter = 0;
                    while (fp.Counter < width)
                    {
                        // Exactly width segments are drawn, matching the SampleCount set above.
                        ctx.LineTo(new Point(0.1 * fp.Counter, height / 2 - (height / 2.3 * wave.Get())), true, true);
                        fp.Counter++;
                    }
                    ctx.Close();
                    // Finally assign data to visible Path geometric object
                    WaveSpectrum.WavePath.Data = geometry;
                }
            }
        }

        private void ZoomCurrent_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changing the zoom redraws only the spectrum preview, not the single-quark wave.
            DrawSpecWave();
        }

        private void CurrentPosLabel_Loaded(object sender, RoutedEventArgs e)
        {
            // Once the position label has loaded and layout sizes exist, the single-quark wave is
            // drawn one time, but only for instances flagged IsHarmonic.
            if (this.IsHarmonic)
            {
                DrawWave();
            }
        }
    }
}
