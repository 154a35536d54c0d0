/*
 * A user control that builds the vibrato and tremolo tooltip strings and the border brushes of its
 * panels from the main window's selected harmonic and that harmonic's current point. Each
 * MouseEnter handler raises PropertyChanged for one tooltip property, so a binding re-reads a text
 * that reflects the point's latest values. The current point is the current item of the harmonic's
 * point-list default collection view, so selection elsewhere in the UI decides which point is
 * described. The border properties scan every point of the harmonic and pick a plain or highlight
 * brush from the control's resources.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;
using static System.Math;
using System.ComponentModel;
using System.Windows.Resources;

namespace Pelrinor
{
    public partial class KeyPointContent : UserControl, INotifyPropertyChanged
    {
        public KeyPointContent()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        public void OnPropertyChanged(string propName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propName));
        }

        
        #region tooltips

        /// <summary>
        /// Window.GetWindow gives null while the control is not attached to a window, so callers
        /// get null instead of a harmonic in that state.
        /// </summary>
        private SndHarmonic CurrentHarmonic()
        {
            MainWindow mw = (MainWindow)Window.GetWindow(this);
            if (mw != null) return mw.GetSelectedKeypointControl().Harmonic;
            else return null;
        }
        /// <summary>
        /// GetDefaultView returns the same view for the same collection, so CurrentItem here is the
        /// point made current by any control bound to that view.
        /// </summary>
        private SndPoint CurrentPoint()
        {
            SndHarmonic sh = CurrentHarmonic();
            if (sh != null) return (SndPoint)CollectionViewSource.GetDefaultView(sh.Point_List).CurrentItem;
            else return null;
        }
        
        /// <summary>
        /// Raising the change on hover makes the binding re-evaluate the tooltip text just before
        /// it is shown.
        /// </summary>
        private void Vibrato_Depth_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OnPropertyChanged("Vibrato_DepthTooltip");
        }

        private void Vibrato_Speed_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OnPropertyChanged("Vibrato_SpeedTooltip");
        }
        private void Tremolo_Depth_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OnPropertyChanged("Tremolo_DepthTooltip");
        }

        private void Tremolo_Speed_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OnPropertyChanged("Tremolo_SpeedTooltip");
        }

        /// <summary>
        /// Describes the vibrato swing as octaves, whole octaves plus cents, and absolute frequency
        /// bounds and offsets in Hz.
        /// </summary>
        public string Vibrato_DepthTooltip
        {
            get
            {
                MainWindow mw = (MainWindow)Window.GetWindow(this);
                if (mw != null)
                {
                    SndTimbre ts = mw.Timbre;
                    SndHarmonic sh = mw.GetSelectedKeypointControl().Harmonic;
                    SndPoint sp = (SndPoint)CollectionViewSource.GetDefaultView(sh.Point_List).CurrentItem;
                    // Depth is in octaves and is split later, for example 1.25 gives 1 octave +
                    // 300 cent; Truncate goes toward zero, so -0.5 gives 0 octave + -600 cent.
                    double d = sp.Vibrato.Depth;
                    // Upper and lower bounds are the base frequency scaled up and down by 2^depth,
                    // for example pitch 440, speed 1, depth 1 gives a = 880 and c = 220.
                    double a = Pow(2, d) * sp.Basic.Speed * sh.Pitch;
                    double c = Pow(2, -d) * sp.Basic.Speed * sh.Pitch;
                    double x_hi, x_lo;

                    // For the pitch envelope itself, Pitch is already in Hz, so the offsets are
                    // taken directly from its pitch: 880 - 440 = +440 and 220 - 440 = -220.
                    if (sh == ts.PitchEnvelope)
                    {
                        x_hi = a - ts.PitchEnvelope.Pitch;
                        x_lo = c - ts.PitchEnvelope.Pitch;
                    }
                    else
                    {
                        // For an ordinary harmonic, Pitch acts as a ratio to the envelope pitch,
                        // for example ratio 1 and depth 1 with envelope 440 give a = 880, c = 220
                        // and offsets +440 and -220.
                        a = a * ts.PitchEnvelope.Pitch;
                        c = c * ts.PitchEnvelope.Pitch;
                        x_hi = a - ts.PitchEnvelope.Pitch * sh.Pitch;
                        x_lo = c - ts.PitchEnvelope.Pitch * sh.Pitch;
                    }                    
                    
                    // The lower offset is negative for a positive depth, so only the upper value
                    // gets an explicit plus sign.
                    return "Vibrato Depth:"
                        + "\r\n = " + d + " octave"
                        + "\r\n = " + Truncate(d) + " octave + " + Round(1200 * (d - Truncate(d))) + " cent"
                        + "\r\nAbsolute values:"
                        + "\r\nf(-/+vib) = " + Round(x_lo, 2) + " ; +" + Round(x_hi, 2) + " Hz"
                        + "\r\n[ f- ; f+ ] = [ " + Round(c, 2) + " ; " + Round(a, 2) + " ] Hz";
                }
                else return "";
            }
        }

        /// <summary>
        /// The period in milliseconds is 1000 divided by the rate, for example 5 Hz gives T = 200
        /// ms.
        /// </summary>
        public string Vibrato_SpeedTooltip
        {
            get
            {
                SndPoint sp = CurrentPoint();
                if (sp != null)
                    return "Vibrato speed:"
                        + "\r\nf = " + sp.Vibrato.Speed + " Hz"
                        + "\r\nT = " + Round(1000 / (sp.Vibrato.Speed), 2) + " ms";
                else return "";
            }
        }
        /// <summary>
        /// Describes the tremolo swing as a percentage and in dB, and as absolute volume bounds
        /// scaled by the point, harmonic and envelope volumes.
        /// </summary>
        public string Tremolo_DepthTooltip
        {
            get
            {
                MainWindow mw = (MainWindow)Window.GetWindow(this);
                if (mw != null)
                {
                    SndTimbre ts = mw.Timbre;
                    SndHarmonic sh = mw.GetSelectedKeypointControl().Harmonic;
                    SndPoint sp = (SndPoint)CollectionViewSource.GetDefaultView(sh.Point_List).CurrentItem;
                    // The effective volume d is the point's basic depth times the harmonic volume,
                    // for example 1 × 0.5 = 0.5.
                    double d = sp.Basic.Depth * sh.Volume;

                    // Ordinary harmonics are also scaled by the envelope volume, while the
                    // envelope is not scaled by itself.
                    if (sh != ts.PitchEnvelope)
                    {
                        d = d * ts.PitchEnvelope.Volume;
                    }

                    // Bounds in percent run from (100 - Depth100) × d up to 100 × d, for example
                    // Depth100 25 and d 1 give [ 75 ; 100 ] %; the dB form uses 10·log10(10·x), so
                    // a volume of 1 reads 10 dB.
                    return "Tremolo depth:"
                        + "\r\n = " + sp.Tremolo.Depth100 + " %"
                        + "\r\n = " + Round(10 * Log10(10 * sp.Tremolo.Depth), 2) + " dB"
                        + "\r\nAbsolute values:"
                        + "\r\n[vol- ; vol+] = [ " + Round((100 - sp.Tremolo.Depth100) * d, 2) + " ; " + Round(100 * d, 2) + " ] %"
                        + "\r\n[vol- ; vol+] = [ " + Round(10 * Log10(10 * (1 - sp.Tremolo.Depth) * d), 2) + " ; " + Round(10 * Log10(10 * d), 2) + " ] dB";
                }
                else return "";
            }
        }
        
        public string Tremolo_SpeedTooltip
        {
            get
            {
                SndPoint sp = CurrentPoint();
                if (sp != null)
                    return "Tremolo speed:"
                        + "\r\nf = " + sp.Tremolo.Speed + " Hz"
                        + "\r\nT = " + Round(1000 / (sp.Tremolo.Speed), 2) + " ms";
                else return "";
            }
        }       

        #endregion

        #region border highlight

        /// <summary>
        /// Gives the highlight brush when any point departs from the neutral basic settings (depth
        /// 1, speed 1, every other value 0), and the plain brush when all points match or the list
        /// is empty.
        /// </summary>
        public Brush BasicBorder
        {
            get
            {
                SndHarmonic sh = CurrentHarmonic();
                bool flag = true;
                try
                {
                    if (sh != null)
                    {
                        // The loop does not stop at the first mismatch; any single mismatching
                        // point is enough to clear the flag.
                        foreach (SndPoint sp in sh.Point_List)
                            if (sp.Basic.Depth != 1 || sp.Basic.Noise_Depth != 0
                            || sp.Basic.Shape_Center_Line != 0 || sp.Basic.Shape_Phase != 0
                            || sp.Basic.Shape_Skew != 0 || sp.Basic.Shape_Squareness != 0
                            || sp.Basic.Shape_Triangularity != 0 || sp.Basic.Shape_Weaken_Variance != 0
                            || sp.Basic.Speed != 1)
                                flag = false;
                        // FindResource throws ResourceReferenceKeyNotFoundException when a key is
                        // missing, which the catch below turns into a transparent border.
                        if (flag) return (Brush)this.FindResource("SolidBorderBrush");
                        else return (Brush)this.FindResource("SolidBorderHighlightBrush");
                    }
                    else return TabQuarks.BorderBrush;
                }
                catch (System.Windows.ResourceReferenceKeyNotFoundException) { return Brushes.Transparent; }
            }
        }
        /// <summary>
        /// Highlights the border when any point has a nonzero vibrato depth; with no harmonic
        /// selected it falls back to TabQuarks's own BorderBrush.
        /// </summary>
        public Brush VibratoBorder
        {
            get
            {
                SndHarmonic sh = CurrentHarmonic();
                bool flag = true;
                try
                {
                    if (sh != null)
                    {
                        foreach (SndPoint sp in sh.Point_List)
                            if (sp.Vibrato.Depth != 0) flag = false;
                        if (flag) return (Brush)this.FindResource("SolidBorderBrush");
                        else return (Brush)this.FindResource("SolidBorderHighlightBrush");
                    }
                    else return TabQuarks.BorderBrush;
                }
                catch (System.Windows.ResourceReferenceKeyNotFoundException) { return Brushes.Transparent; }
            }
        }
        /// <summary>
        /// Highlights the border when any point has a nonzero tremolo depth, using the same
        /// fallbacks as the vibrato border.
        /// </summary>
        public Brush TremoloBorder
        {
            get
            {
                SndHarmonic sh = CurrentHarmonic();
                bool flag = true;
                try
                {
                    if (sh != null)
                    {
                        foreach (SndPoint sp in sh.Point_List)
                            if (sp.Tremolo.Depth != 0) flag = false;
                        if (flag) return (Brush)this.FindResource("SolidBorderBrush");
                        else return (Brush)this.FindResource("SolidBorderHighlightBrush");
                    }
                    else return TabQuarks.BorderBrush;
                }
                catch (System.Windows.ResourceReferenceKeyNotFoundException) { return Brushes.Transparent; }
            }
        }

        #endregion
    }
}
