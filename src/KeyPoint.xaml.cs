/*
 * User control that steps through one harmonic's Point_List with a slider. It keeps the slider and
 * the list's default collection view's current item in step, and refreshes a templated
 * KeyPointContent child whenever a point's Basic, Vibrato or Tremolo quark raises a change.
 * Setting Harmonic replays a Reset through the collection handler, which rescales the slider for
 * the new list. Buttons clone the current point after itself, delete it, step, play it alone or
 * open MultiEdit. On load the control registers with the spectrum tab or the envelope tab, chosen
 * by IsHarmonic.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Pelrinor
{
    public partial class KeyPoint : UserControl
    {
        // ─ VARIABLES ─────────────────────────────────────────

        // This variable allows for you to have both envelope keypoints or harmonic keypoints visible, it determines if any part of this
        // control is showing it's a harmonic keypoint and not an envelope keypoint
        private static readonly DependencyProperty IsHarmonicProperty =
           DependencyProperty.Register("IsHarmonic", typeof(bool), typeof(KeyPoint),
               new FrameworkPropertyMetadata(true));

        // Required to know if should Copy to Harmonic Quark
        public static readonly DependencyProperty HarmonicProperty =
            DependencyProperty.Register("Harmonic", typeof(SndHarmonic), typeof(KeyPoint),
                new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnHarmonicChanged)));

        // Public Variables
        public SndHarmonic Harmonic
        {
            get { return ((SndHarmonic)GetValue(HarmonicProperty)); }
            set { SetValue(HarmonicProperty, value); }
        }
        /// <summary>
        /// Defaults to true through its metadata. It picks spectrum or envelope registration on
        /// load, whether Play multiplies in the harmonic's pitch, and whether new points also get
        /// the wave-shape redraw hook.
        /// </summary>
        public bool IsHarmonic
        {
            get { return (bool)GetValue(IsHarmonicProperty); }
            set { SetValue(IsHarmonicProperty, value); }
        }
        /// <summary>
        /// Computed on each read and raises no change notification of its own.
        /// </summary>
        public bool IsNotHarmonic { get { return !(IsHarmonic); } }


        // ─ CONSTRUCTOR ────────────────────────────────────────────
        public KeyPoint() { InitializeComponent(); }



        // ─ EVENTS ────────────────────────────────────────────
        private bool isLoaded;

        #region DepProps
        /// <summary>
        /// Runs whenever Harmonic changes, including to null, where the handlers' null checks stop
        /// at the slider. A Reset carries no NewItems, so this pass hooks no point handlers; it
        /// only recomputes the slider range and position, then raises all three border refreshes.
        /// </summary>
        private static void OnHarmonicChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            KeyPoint kp = o as KeyPoint;
            kp.Point_List_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)); //Hook new collection changed
            kp.Basic_PropertyChanged(null, null); // Update Pitch in case this is a harmonic
            kp.Vibrato_PropertyChanged(null, null);
            kp.Tremolo_PropertyChanged(null, null);
        }
        #endregion

        /// <summary>
        /// The slider is written only when it differs from the view, so slider → ValueChanged →
        /// MoveCurrentToPosition → CurrentChanged ends here instead of looping. In envelope mode,
        /// raising "position" on the current point's Basic quark makes that quark's listeners react
        /// to the selection.
        /// </summary>
        public void KeyPoint_CurrentChanged(object sender, EventArgs e) // Update, C
        {
            
            int cPos = CollectionViewSource.GetDefaultView(Harmonic.Point_List).CurrentPosition;
            
            // Seperated so this can be called by HarmonicFlag slider change when unpacked from envelope list
            if (KeyPointSlider.Value != cPos) { KeyPointSlider.Value = cPos; }
            if (IsNotHarmonic) {  Harmonic.Point_List[cPos].Basic.OnPropertyChanged("position"); }
            
        }

        #region Point_Collection_Changed_Event
        public void Point_List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only an Add hooks handlers, once per new point on each of its three quarks; envelope
            // mode also hooks Basic to the wave-shape redraw. Other actions hook nothing.
            if (e != null && e.Action == NotifyCollectionChangedAction.Add)  // If Adding or using constructor
            {
                // On Copy
                if (IsNotHarmonic)
                { foreach (SndPoint p in e.NewItems)
                    {
                        //Hook new Pitch Updated

                        p.Basic.PropertyChanged += new PropertyChangedEventHandler(UpdateEnvelopeWaveShape);
                    }
                }

                foreach (SndPoint p in e.NewItems)
                { // Hook new point list item
                  p.Basic.PropertyChanged += new PropertyChangedEventHandler(Basic_PropertyChanged);
                  p.Vibrato.PropertyChanged += new PropertyChangedEventHandler(Vibrato_PropertyChanged);
                  p.Tremolo.PropertyChanged += new PropertyChangedEventHandler(Tremolo_PropertyChanged);
                }

            }



            //Reset Slider Max (multiedit)
            KeyPointSlider.GetBindingExpression(UIElement.IsEnabledProperty).UpdateTarget();

            
            {
                // The ratio is taken before Maximum changes, so the position stays proportional.
                // Example: value 2 of max 4 gives 0.5; a shrink to 3 points makes max 2 and the
                // value round(0.5 × 2) = 1. With value and max both 0 the ratio is NaN and no
                // rescale happens. On Add the value is left alone, so the index is kept.
                double per = KeyPointSlider.Value / KeyPointSlider.Maximum;

                if (Harmonic != null) { KeyPointSlider.Maximum = Harmonic.Point_List.Count - 1;}

                if (!double.IsNaN(per) && e.Action !=  NotifyCollectionChangedAction.Add)
                    {KeyPointSlider.Value = Math.Round(per * KeyPointSlider.Maximum);}

                // Setting Value to its current number raises no ValueChanged, so this call pushes
                // the slider position into the view directly.
                KeyPointSlider_ValueChanged(null, null);
            }
        }
        #endregion

        // These 3 Update ContentControls bindings
        private void Basic_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
            // Each of these three handlers runs only after FocusFirst's template has produced a
            // child. It looks up KeyPointContentCtrl in that template through the first visual
            // child and raises one border property, so bindings to that border re-read it.
            if (VisualTreeHelper.GetChildrenCount(FocusFirst) > 0)
            {((KeyPointContent)FocusFirst.ContentTemplate.FindName("KeyPointContentCtrl",
                    (ContentPresenter)VisualTreeHelper.GetChild(FocusFirst, 0))).OnPropertyChanged("BasicBorder");}
        }
        private void Vibrato_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
            // Same lookup as above, for the vibrato border.
            if (VisualTreeHelper.GetChildrenCount(FocusFirst) > 0)
            {((KeyPointContent)FocusFirst.ContentTemplate.FindName("KeyPointContentCtrl",
                    (ContentPresenter)VisualTreeHelper.GetChild(FocusFirst, 0))).OnPropertyChanged("VibratoBorder");}
        }
        private void Tremolo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
            // Same lookup, for the tremolo border.
            if (VisualTreeHelper.GetChildrenCount(FocusFirst) > 0)
            {((KeyPointContent)FocusFirst.ContentTemplate.FindName("KeyPointContentCtrl",
                    (ContentPresenter)VisualTreeHelper.GetChild(FocusFirst, 0))).OnPropertyChanged("TremoloBorder"); }
        }


        public void UpdateEnvelopeWaveShape(object sender, PropertyChangedEventArgs e)
        {
            
            // Hooked only in envelope mode, on each point's Basic quark; it redraws the content's
            // QBasic spectrum wave through the same template lookup.
            if (VisualTreeHelper.GetChildrenCount(FocusFirst) > 0)
            {((KeyPointContent)FocusFirst.ContentTemplate.FindName("KeyPointContentCtrl",
                        (ContentPresenter)VisualTreeHelper.GetChild(FocusFirst, 0))).QBasic.DrawSpecWave(); 
            }
        }

        


        

        // Button Handling ─────────────────────────
        #region Key Point Operations

     
        private void MultiEditButton_Click(object sender, RoutedEventArgs e)
        {
            // MultiEdit runs as a modal dialog owned by the main window and gets that window's
            // timbre and this control's harmonic.
            MainWindow window = (MainWindow)Window.GetWindow(this);

            // This is whats passed to the Point Below for Copying / Shifting
            
            MultiEdit multiEdit          = new MultiEdit();
            multiEdit.Owner              = window;
            multiEdit.Timbre             = window.Timbre;
            multiEdit.Harmonic           = Harmonic;


            // The static suspendRedraw flag stays set only while ShowDialog blocks. After that the
            // graph redraws all harmonics and key points once.
            SndSpectrumGraphCtrl.suspendRedraw = true;  
            multiEdit.ShowDialog();
            SndSpectrumGraphCtrl.suspendRedraw = false;

            window.SpectrumTabContent.Graph.DrawAllHarmonics(true);
            window.SpectrumTabContent.Graph.DrawKeypoints();

        }

        // These will refresh slider if original value is less than
        public void KeyPointCreate_Click(object sender, RoutedEventArgs e)
        {
            // Inserts a deep copy of the current point directly after it, then moves the slider
            // onto the copy. Example: at index 2 the copy goes to index 3 and the slider moves to
            // 3. Edits to the copy do not reach the original's quarks.
            Harmonic.Point_List.Insert(((int)(KeyPointSlider.Value + 1)), (SndPoint)Harmonic.Point_List[(int)(KeyPointSlider.Value)].Clone());
            KeyPointSlider.Value += 1;
            
        }
        public void KeyPointDelete_Click(object sender, RoutedEventArgs e)
        {
            // The list always keeps at least one point.
            if (Harmonic.Point_List.Count > 1)
            {
                // The slider value is saved before removal and written back afterward, in case
                // handling of the list change moved it. The same index then shows the point that
                // followed; when the last point is removed, the slider's range clamps the value.
                double sValue = KeyPointSlider.Value;
                

                Harmonic.Point_List.RemoveAt(((int)KeyPointSlider.Value));
                KeyPointSlider.Value = sValue;
            }
        }
                        
        /// <summary>
        /// The slider value is truncated to an index. Values past the list's end are ignored, which
        /// happens while Maximum still reflects an older count. The view moves only when its
        /// position differs, which avoids a redundant CurrentChanged.
        /// </summary>
        private void KeyPointSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {            
            if (Harmonic != null)
            {
                // potential Point_List errors were it trys to add before init is called
                int i = (int)KeyPointSlider.Value;

                if (i < Harmonic.Point_List.Count)
                // This should be before current changed to update box
                // Move current here
                {
                    ICollectionView view = CollectionViewSource.GetDefaultView(Harmonic.Point_List);
                    if (view.CurrentPosition != i) { view.MoveCurrentToPosition(i); }                
                }
            }
        }
        /// <summary>
        /// Stepping relies on the slider clamping Value to its Minimum..Maximum range, so it cannot
        /// go past either end.
        /// </summary>
        public void KeyPointPrevious_Click(object sender, RoutedEventArgs e) { KeyPointSlider.Value -= 1; }
        public void KeyPointNext_Click(object sender, RoutedEventArgs e) { KeyPointSlider.Value += 1; }

        // Play SndPoint with other data
        public void KeyPointPlay_Click(object sender, RoutedEventArgs e)
        {
            // The pitch is the timbre's PitchEnvelope.Pitch, multiplied by the harmonic's Pitch in
            // harmonic mode; for example 220 × 3 = 660.
            MainWindow window = (MainWindow)Window.GetWindow(this);
            double pitch = window.Timbre.PitchEnvelope.Pitch;

            if (IsHarmonic) { pitch *= Harmonic.Pitch; }


            // Create timbre with only this key point, run it then its done
            SndTimbre tmpTimbre             = new SndTimbre(true);

            tmpTimbre.PitchEnvelope.Pitch   = pitch;

            // The current point object itself is put into slot 0 of the throwaway timbre's first
            // harmonic, not a copy.
            tmpTimbre.Harmonic_List[0].Point_List[0] = (SndPoint)CollectionViewSource.GetDefaultView(Harmonic.Point_List).CurrentItem;

            FunParm parm = new FunParm(tmpTimbre.Total_Time);
            Function w = FunMaster.HarmonicTimbral(parm, tmpTimbre, tmpTimbre.Harmonic_List[0]);  w.Play(window.ProgressBarMain);
        }
        #endregion


        /// <summary>
        /// Loaded can fire each time the control re-enters the visual tree; isLoaded limits the
        /// spectrum tab's replay of the whole Harmonic_List as an Add to the first load. An
        /// InvalidCastException, such as a host window that is not a MainWindow, ends the handler
        /// without registering.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {try {   
            MainWindow window = (MainWindow)Window.GetWindow(this); // Because the the keypoint doesn't knwo what window it has.
                                                                            // Am I loading the Harmonic (discrete), or the EnvelopeChannel (ergodic)
            if (window != null)
            {
                if (this.IsHarmonic) 
                { window.SpectrumTabContent.keypointControl = this;                                     
                    if (!isLoaded) { window.SpectrumTabContent.Harmonic_List_CollectionChanged(window.SpectrumTabContent, 
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, window.SpectrumTabContent.Timbre.Harmonic_List)); }
                    isLoaded = true;
                }
                else 
                { window.EnvelopeTabContent.keypointControl = this; 
                  // The envelope tab's timbre-change handler is invoked by hand with empty event
                  // args.
                  SndEnvelopeCtrl.OnTimbreChanged(window.EnvelopeTabContent, default(DependencyPropertyChangedEventArgs)); }
             }
        }
        catch (InvalidCastException) {  } // does this when opening xml
        }

    }
}
