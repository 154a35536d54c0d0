/*
 * Draws two waveform previews for the bound timbre. One preview is built from the point at the
 * current position of the selected harmonic's point list, and the other from every point of every
 * active harmonic. When a timbre is set, the control subscribes to the timbre, its harmonic list
 * view, each harmonic's point list view, and each point's Basic, so that edits and selection moves
 * call DrawWave. DrawWave reads the current positions from the default collection views and builds
 * two throwaway SndTimbre objects. It samples them through FunMaster.Spectrum and writes the
 * results as StreamGeometry into WaveCurrent and WaveTotal. The two zoom sliders feed those
 * temporary timbres and redraw whenever they change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Collections.Specialized;
using System.Windows.Data;

namespace Pelrinor
{
  public partial class SndWaveformCtrl : UserControl
  {
    /// <summary>
    /// Setting a timbre runs OnTimbreChanged, which attaches all event handlers; the default is
    /// null.
    /// </summary>
    public static readonly DependencyProperty TimbreProperty = DependencyProperty.Register("Timbre", typeof(SndTimbre), typeof(SndWaveformCtrl), new FrameworkPropertyMetadata(null, OnTimbreChanged));
    public SndTimbre Timbre
    {
      get { return (SndTimbre)GetValue(TimbreProperty); }
      set { SetValue(TimbreProperty, value); }
    }

    /// <summary>
    /// Cached by CurrentPointChanged from the default collection views and read by CurrentMs.
    /// </summary>
    SndHarmonic currentHarmonic;
    SndPoint currentPoint;

    public SndWaveformCtrl()
    {
      InitializeComponent();
      // Both sliders share one handler, because their values become the pitch of the temporary
      // timbres in DrawWave.
      ZoomCurrent.ValueChanged += this.Zoom_ValueChanged;
      ZoomWhole.ValueChanged += this.Zoom_ValueChanged;
    }

    void Zoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      DrawWave();
    }

    public string CurrentMs
    {
      get 
      {
        // Returns a fixed text when nothing is selected or there is only one point, which also
        // avoids dividing by zero below.
        if (currentPoint == null || currentHarmonic == null || currentHarmonic.Point_List.Count <= 1)
          return "[0 % = 0 ms]";
        
        // The fraction is the current position over the last index; with 5 points at position 2
        // this gives 0.5, so with a Total_Time of 1000 the text is "[50 % = 500 ms]".
        double percentage = (double)System.Windows.Data.CollectionViewSource.GetDefaultView(currentHarmonic.Point_List).CurrentPosition / (currentHarmonic.Point_List.Count-1);
        return "[" + Math.Round(100*percentage, 1) + " % = " + Math.Round(Timbre.Total_Time * percentage, 1) + " ms]"; 
      }
    }

    static void OnTimbreChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
      var sndWaveformCtrl = o as SndWaveformCtrl;
      // Handlers are attached only when the new value is non-null.
      if (sndWaveformCtrl.Timbre == null) return;
      // Existing harmonics are replayed as Add events, so they get the same subscriptions as
      // harmonics added later.
      foreach (SndHarmonic sndHarmonic in sndWaveformCtrl.Timbre.Harmonic_List)
        sndWaveformCtrl.Harmonic_List_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, sndHarmonic));
      
      (System.Windows.Data.CollectionViewSource.GetDefaultView(sndWaveformCtrl.Timbre.Harmonic_List)).CurrentChanged += sndWaveformCtrl.CurrentPointChanged;
      sndWaveformCtrl.Timbre.Harmonic_List.CollectionChanged += sndWaveformCtrl.Harmonic_List_CollectionChanged;
      
      sndWaveformCtrl.Timbre.PropertyChanged += sndWaveformCtrl.Timbre_PropertyChanged;
      
      // Initializes the cached harmonic and point, refreshes the label and draws once.
      sndWaveformCtrl.CurrentPointChanged(o, null);
    }

    void Timbre_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Any change to a timbre property, such as Total_Time, refreshes the label's content
      // binding.
      CurrentPosLabel.GetBindingExpression(ContentControl.ContentProperty).UpdateTarget();
    }

    /// <summary>
    /// Handles CurrentChanged from both the harmonic list view and every point list view, so
    /// picking a harmonic or moving along its points both redraw.
    /// </summary>
    void CurrentPointChanged(object sender, EventArgs e)
    {
      currentHarmonic = (SndHarmonic)(System.Windows.Data.CollectionViewSource.GetDefaultView(Timbre.Harmonic_List)).CurrentItem;
      // when a harmonic is removed, the first is set as current, resulting in null
      if (currentHarmonic != null) { 
        // Only reached when a harmonic is current, so currentPoint can still hold the point of a
        // previous harmonic otherwise.
        currentPoint = (SndPoint)(System.Windows.Data.CollectionViewSource.GetDefaultView(currentHarmonic.Point_List)).CurrentItem;
        CurrentPosLabel.GetBindingExpression(ContentControl.ContentProperty).UpdateTarget();
        DrawWave();
      }
    }

    /// <summary>
    /// Only NewItems is processed. Each new harmonic gets a point-view selection handler, a redraw
    /// on its own property changes, and the same treatment for its existing and future points.
    /// </summary>
    public void Harmonic_List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // as the current point in the collection may change, update the selected point
      if (e.NewItems != null)
      {
        foreach (SndHarmonic sndHarmonic in e.NewItems)
        {
          (System.Windows.Data.CollectionViewSource.GetDefaultView(sndHarmonic.Point_List)).CurrentChanged += this.CurrentPointChanged;
          sndHarmonic.PropertyChanged += this.PropertyChanged;

          foreach (SndPoint sndPoint in sndHarmonic.Point_List)
            Point_List_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, sndPoint));
          sndHarmonic.Point_List.CollectionChanged += this.Point_List_CollectionChanged;
        }
      }
    }
    /// <summary>
    /// Each added point's Basic redraws the wave when its properties change.
    /// </summary>
    void Point_List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // as the current point in the collection may change, update the selected point
      if (e.NewItems != null)
        foreach (SndPoint sndPoint in e.NewItems)
          sndPoint.Basic.PropertyChanged += this.PropertyChanged;
    }

    /// <summary>
    /// Property names ending in "100" are ignored; every other property change redraws.
    /// </summary>
    void PropertyChanged(object sender, PropertyChangedEventArgs e)
    { if (!e.PropertyName.EndsWith("100")) DrawWave(); }

    /// <summary>
    /// Draw Wave
    /// </summary>
    public void DrawWave()
    {
      // ActualWidth and ActualHeight are 0 before layout, so both fall back to 100 pixels.
      int width = (int)WaveCurrent.WavePath.ActualWidth;
      int height = (int)WaveCurrent.WavePath.ActualHeight;
      {
        if (width <= 0) width = 100;
        if (height <= 0) height = 100;

        if (Timbre == null) return;

        // Calculate weighted sum for the single point
        SndHarmonic sndHarmonic = (SndHarmonic)(System.Windows.Data.CollectionViewSource.GetDefaultView(Timbre.Harmonic_List)).CurrentItem;
        if (sndHarmonic == null) return;
        double weight;
        // The weight is the current position as a fraction of the list; for example, 3 points at
        // position 1 give 0.5, and a single point gives 0.
        if (sndHarmonic.Point_List.Count == 1)
          weight = 0;
        else { 
          weight = System.Windows.Data.CollectionViewSource.GetDefaultView(sndHarmonic.Point_List).CurrentPosition;
          weight /= sndHarmonic.Point_List.Count-1;
        }
        
        // st holds one blended point per active harmonic, and stA holds every point of each active
        // harmonic; inactive harmonics go into neither.
        SndTimbre st = new SndTimbre(true);
        SndTimbre stA = new SndTimbre(true);
        st.Harmonic_List.Clear(); stA.Harmonic_List.Clear();  // other harmonics are not there yet
        for (int h = 0; h < Timbre.Harmonic_List.Count; h++)
        {
          if (Timbre.Harmonic_List[h].Active) 
          {
            SndPoint n, n1;
            // Returns the two points n and n1 and the relative factor that WeightAvg then uses to
            // blend each Basic field below.
            double relative = Timbre.Harmonic_List[h].GetPointsWeighted(weight, out n, out n1);
            SndHarmonic clone = new SndHarmonic();
            SndPoint newPoint = new SndPoint();

            clone.Pitch = Timbre.Harmonic_List[h].Pitch;
            clone.Volume = Timbre.Harmonic_List[h].Volume;
            
            newPoint.Basic.Speed = Function.WeightAvg(n.Basic.Speed, n1.Basic.Speed, relative);
            newPoint.Basic.Depth = Function.WeightAvg(n.Basic.Depth, n1.Basic.Depth, relative);
            newPoint.Basic.Shape_Center_Line = Function.WeightAvg(n.Basic.Shape_Center_Line, n1.Basic.Shape_Center_Line, relative);
            newPoint.Basic.Shape_Phase = Function.WeightAvg(n.Basic.Shape_Phase, n1.Basic.Shape_Phase, relative);
            newPoint.Basic.Shape_Skew = Function.WeightAvg(n.Basic.Shape_Skew, n1.Basic.Shape_Skew, relative);
            newPoint.Basic.Shape_Squareness = Function.WeightAvg(n.Basic.Shape_Squareness, n1.Basic.Shape_Squareness, relative);
            newPoint.Basic.Shape_Triangularity = Function.WeightAvg(n.Basic.Shape_Triangularity, n1.Basic.Shape_Triangularity, relative);
            newPoint.Basic.Shape_Weaken_Variance = Function.WeightAvg(n.Basic.Shape_Weaken_Variance, n1.Basic.Shape_Weaken_Variance, relative);

            clone.Point_List.Add(newPoint);

            st.Harmonic_List.Add(clone);

            clone = new SndHarmonic();
            clone.Pitch = Timbre.Harmonic_List[h].Pitch;
            clone.Volume = Timbre.Harmonic_List[h].Volume;
            // The whole-wave clone keeps all points of the harmonic, so the second preview covers
            // the full point list.
            foreach (SndPoint p in Timbre.Harmonic_List[h].Point_List)
            { 
              newPoint = new SndPoint();
              newPoint.Basic = p.Basic; 
              clone.Point_List.Add(newPoint);
            }
            stA.Harmonic_List.Add(clone);
          }
        }
        // Draw the next 
        FunParm funParm = new FunParm();
        // One sample per pixel column across the width.
        funParm.SampleCount = width;
        funParm.SamplesPerSecond = width+1;  
        
        // The slider values set the pitch of the temporary timbres, which is how zooming changes
        // what is drawn.
        st.PitchEnvelope.Pitch = ZoomCurrent.Value ;
        stA.PitchEnvelope.Pitch = ZoomWhole.Value ;
        
        var function = FunMaster.Spectrum(funParm, st);
        var functionA = FunMaster.Spectrum(funParm, stA);
        
        StreamGeometry geometry = new StreamGeometry();
        StreamGeometry geometryA = new StreamGeometry();
        geometry.FillRule = geometryA.FillRule = FillRule.EvenOdd;

        // Open a StreamGeometry context so we can append geometry.
        using (StreamGeometryContext ctx = geometry.Open())
        using (StreamGeometryContext ctxA = geometryA.Open())
        {
          // Draw a line to the next specified point.
          funParm.Counter = 0;
          // Maps a sample to y = h/2 - h/2.3·value; with height 230, value 1 gives y = 15 and
          // value -1 gives y = 215, leaving a margin inside the control.
          ctx.BeginFigure(new Point(0, height / 2 - height / 2.3 * function.Get()), false, false);
          ctxA.BeginFigure(new Point(0, height / 2 - height / 2.3 * functionA.Get()), false, false);
          // Counter is reset after the start point, so the loop draws x from 0 to width-1.
          funParm.Counter = 0;
          while (funParm.Counter < width)
          { 
            ctx.LineTo(new Point(funParm.Counter, height / 2 - height / 2.3 * function.Get()), true, true);
            ctxA.LineTo(new Point(funParm.Counter, height / 2 - height / 2.3 * functionA.Get()), true, true);
            funParm.Counter++;
          }
          ctx.Close(); // Close the StreamGeometryContext.
          ctxA.Close();

          // Assigning Data replaces the previously drawn geometry.
          WaveCurrent.WavePath.Data = geometry;
          WaveTotal.WavePath.Data = geometryA;
        }
      }
    }

    /// <summary>
    /// Plus lowers the slider value by LargeChange, and the slider's ValueChanged handler then
    /// redraws.
    /// </summary>
    private void CurrentZoomPlus_MouseDown(object sender, MouseButtonEventArgs e)
    {
      ZoomCurrent.Value -= ZoomCurrent.LargeChange;
    }

    private void CurrentZoomMinus_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Minus raises the value by LargeChange, the reverse of CurrentZoomPlus.
      ZoomCurrent.Value += ZoomCurrent.LargeChange;
    }

    private void WholeZoomPlus_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Same as the current-wave buttons, but for the whole-wave slider.
      ZoomWhole.Value -= ZoomWhole.LargeChange;
    }

    private void WholeZoomMinus_MouseDown(object sender, MouseButtonEventArgs e)
    {
      ZoomWhole.Value += ZoomWhole.LargeChange;
    }
  }
}
