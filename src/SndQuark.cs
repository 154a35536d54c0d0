/*
 * A set of clamped double parameters that report each change through INotifyPropertyChanged. Each
 * setter clamps its value into a fixed range, stores it only when it differs from the field, and
 * raises PropertyChanged for itself and any "100" companion. Each companion is the value scaled by
 * 100 and writes back through the clamped setter, and several getters round what they return.
 * Clone copies the private double fields by reflection.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Reflection;

using Value = Pelrinor.Value;
using HarmonicSpecific = Pelrinor.HarmonicSpecific;
using NameUni = Pelrinor.NameUni;



namespace Pelrinor
{
    public class SndQuark : ICloneable, INotifyPropertyChanged
    {
        #region Swapping

        private double speed;
        [NameUni("Speed / Pitch x")]
        [Value(44100, 1)]
        public double Speed
        {
            // The getter rounds to 3 decimals while the field keeps full precision, and the setter
            // compares against the field. The range is 0 to 44100.
            get { return (Math.Round(speed, 3)); }
            set { if (value < 0)        { value = 0; } 
                  if (value > 44100)  { value = 44100; } 
                  // Storing only on a real change stops a bound control that writes back the same
                  // value from raising another notification.
                  if (speed != value) { speed = value; 
                                        OnPropertyChanged("Speed");  } }
        }
        #region Noise

        private double noise_Depth;
        [Value(100, 100)]
        public double Noise_Depth
        {
            get { return (Math.Round(noise_Depth, 3)); }
            set { if (value < 0)   { value = 0; } 
                  if (value > 100) { value = 100; } 
                  if (noise_Depth != value) { noise_Depth = value; 
                                              OnPropertyChanged("Noise_Depth"); 
                                              // Noise_Depth100 is derived from this field, so it
                                              // is notified as well.
                                              OnPropertyChanged("Noise_Depth100"); } }
        }


        [XmlIgnore]
        public double Noise_Depth100
        {
            // Percent view of Noise_Depth, ranging 0 to 10000. Setting 250 stores 2.5; setting
            // 20000 clamps to 100 and reads back 10000.
            get { return (Math.Round(Noise_Depth * 100,2)); }
            set { if (Noise_Depth100 != value) { Noise_Depth = value / 100; OnPropertyChanged("Noise_Depth100"); } }
        }

        private double noise_Speed;
        public double Noise_Speed
        {
            // Rounds to 2 decimals rather than Speed's 3.
            get { return (Math.Round(noise_Speed, 2)); }
            set { if (value < 0)     { value = 0; } 
                  if (value > 44100) { value = 44100; }
                  if (noise_Speed != value) { noise_Speed = value; OnPropertyChanged("Noise_Speed"); } }
        }

        #endregion

        #endregion
        #region Harmonic Shape


        private double shape_Triangularity;
        /// <summary>
        /// Triangularity of the Harmonic Trig Func
        /// </summary>
        [Value(1, 100)]
        [HarmonicSpecific(true)]
        public double Shape_Triangularity
        {
            // Not rounded on read; the range is 0 to 1, so the companion reads 0 to 100 (0.375
            // reads as 37.5).
            get { return shape_Triangularity; }
            set { if (value < 0) { value = 0; }
                  if (value > 1) { value = 1; }
                  if (shape_Triangularity != value) { shape_Triangularity = value; 
                                                      OnPropertyChanged("Shape_Triangularity");
                                                      OnPropertyChanged("Shape_Triangularity100"); } }
        }

        [XmlIgnore]
        public double Shape_Triangularity100
        {
            get { return (Math.Round(Shape_Triangularity * 100, 2)); }
            // The guard compares against the rounded percent, so rewriting the displayed value
            // does nothing. A real change raises Shape_Triangularity100 twice, once through the
            // base setter and once here.
            set { if (Shape_Triangularity100 != value) { Shape_Triangularity = value / 100; OnPropertyChanged("Shape_Triangularity100"); } }
        }

        private double shape_Squareness;
        /// <summary>
        /// Squareness of the Harmonic Trig Func
        /// </summary>
        [Value(1, 100)]
        [HarmonicSpecific(true)]
        public double Shape_Squareness
        {
            // Same 0 to 1 range and unrounded read as triangularity.
            get { return shape_Squareness; }
            set { if (value < 0) { value = 0; }
                  if (value > 1) { value = 1; } 
                  if (shape_Squareness != value) { shape_Squareness = value; 
                                                              OnPropertyChanged("Shape_Squareness");
                                                              OnPropertyChanged("Shape_Squareness100"); } }
        }

        [XmlIgnore]
        public double Shape_Squareness100
        {
            get { return (Math.Round(Shape_Squareness * 100, 2)); }
            set { if (Shape_Squareness100 != value) { Shape_Squareness = value / 100; OnPropertyChanged("Shape_Squareness100"); } }
        }


        private double shape_Phase;
        /// <summary>
        /// Phase Shift of the Harmonic Trig Func
        /// </summary>
        [Value(1, 100)]
        [HarmonicSpecific(true)]
        public double Shape_Phase
        {
            // Phase allows -1 to 1, so its percent view spans -100 to 100; -0.25 reads as -25.
            get { return shape_Phase; }
            set { if (value < -1) { value = -1; }
                  if (value > 1)  { value = 1; } 
                  if (shape_Phase != value) { shape_Phase = value; 
                                              OnPropertyChanged("Shape_Phase");
                                              OnPropertyChanged("Shape_Phase100"); } }
        }

        [XmlIgnore]
        public double Shape_Phase100
        {
            get { return (Math.Round(Shape_Phase * 100, 2)); }
            set { if (Shape_Phase100 != value) { Shape_Phase = value / 100; OnPropertyChanged("Shape_Phase100"); } }
        }


        private double shape_Skew;
        /// <summary>
        /// Skew of the Harmonic Trig Func
        /// </summary>
        [Value(1, 100)]
        [HarmonicSpecific(true)]
        public double Shape_Skew
        {
            // Same -1 to 1 range as phase.
            get { return shape_Skew; }
            set { if (value < -1) { value = -1; }
                  if (value > 1) { value = 1; } 
                  if (shape_Skew != value) { shape_Skew = value; 
                                             OnPropertyChanged("Shape_Skew");                                             
                                             OnPropertyChanged("Shape_Skew100"); } }
        }


        [XmlIgnore]
        public double Shape_Skew100
        {
            get { return (Math.Round(Shape_Skew * 100, 2)); }
            set { if (Shape_Skew100 != value) { Shape_Skew = value / 100; OnPropertyChanged("Shape_Skew100"); } }
        }



        private double shape_Weaken_Variance;
        /// <summary>
        /// Weaken Variance of the Harmonic Trig Func
        /// </summary>
        [HarmonicSpecific(true)]
        [NameUni("Shape Variance")]
        public double Shape_Weaken_Variance
        {
            // Range 0 to 1000, rounded to 2 decimals on read; it has no percent companion.
            get { return (Math.Round(shape_Weaken_Variance, 2)); }
            set { {
                    if (value < 0) { value = 0; }
                    if (value > 1000) { value = 1000; }
                    if (shape_Weaken_Variance != value) { shape_Weaken_Variance = value; OnPropertyChanged("Shape_Weaken_Variance"); } } }
        }


        private double shape_Center_Line;
        /// <summary>
        /// Center Line of the Harmonic Trig Func
        /// </summary>
        [Value(1000)]
        [HarmonicSpecific(true)]
        public double Shape_Center_Line
        {
            // Range -1000 to 1000, rounded to 2 decimals on read.
            get { return (Math.Round(shape_Center_Line, 2)); }
            set { {
                    if (value < -1000) { value = -1000; }
                    if (value > 1000) { value = 1000; }
                    if (shape_Center_Line != value) { shape_Center_Line = value; OnPropertyChanged("Shape_Center_Line"); } } }
        }

        #endregion

        private double volume;
        [Value(100, 100)]
        [NameUni("Depth / Vol")]
        public double Depth
        {
            // Stored in the field named volume; range 0 to 100, read rounded to 3 decimals, so
            // Depth100 spans 0 to 10000.
            get { return (Math.Round(volume, 3)); }
            set { if (value < 0)   { value = 0; } 
                  if (value > 100) { value = 100; } 
                  if (volume != value) { volume = value; 
                                         OnPropertyChanged("Depth"); 
                                         OnPropertyChanged("Depth100");   } }
        }

        [XmlIgnore]
        public double Depth100
        {
            get { return (Math.Round(Depth * 100,2)); }
            set { if (Depth100 != value) { Depth = value / 100; OnPropertyChanged("Depth100"); } }
        }





        // This is for when a SndPoint is cloned
        public object Clone()
        {
            // Fields are written directly, so the clone raises no PropertyChanged and no clamping
            // runs again.
            SndQuark clone = new SndQuark();

            // Every stored value is copied from its field, so the copy is exact and the getters'
            // rounding does not reach it.
            FieldInfo[] fields = typeof(SndQuark).GetFields(BindingFlags.Instance | BindingFlags.NonPublic);

            // Only the double fields are copied, not the PropertyChanged event's field, so the
            // clone starts with no subscribers.
            foreach (FieldInfo p in fields)
            {
                if (p.FieldType == typeof(double))
                    p.SetValue(clone, p.GetValue(this));
            }

            return clone;
        }



        #region Change Tracking

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propName)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot make the call fail.
            PropertyChangedEventHandler ev = PropertyChanged;
            if (ev != null)
            {
                ev(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion
    }
}
