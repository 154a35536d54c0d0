/*
 * Holds one harmonic, made of a list of points plus a name, mute flag, pitch and volume. Its
 * setters clamp values and raise PropertyChanged so that bound views refresh. Mute and Active are
 * two views of one field, and Vol100 is a percentage view of Volume. Clone builds an independent
 * copy with each point cloned. GetPointsWeighted maps a position from 0 to 1 onto two neighbouring
 * points and a blend fraction.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Pelrinor
{
    [XmlType("Harmonic")]
    public class SndHarmonic : ICloneable, INotifyPropertyChanged
    {
        public ObservableCollection<SndPoint> Point_List { get; set; }

        string name;
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        bool mute;
        public bool Mute
        {
            get { return mute; }
            set
            {
                if (mute != value)
                {
                    mute = value;
                    OnPropertyChanged("Mute");
                    // Active reads the same field, so both names are raised whichever one is set.
                    OnPropertyChanged("Active");
                }
            }
        }


        [XmlIgnore]
        public bool Selected;

        [XmlIgnore]
        public bool Active
        {
            get { return !mute; }
            set
            {
                if (mute != !value)
                {
                    mute = !value;
                    OnPropertyChanged("Active");
                    OnPropertyChanged("Mute");
                }
            }
        }

        double pitch;
        public double Pitch
        {
            // The getter rounds to two decimals, so a stored 440.126 reads as 440.13.
            get { return Math.Round(pitch,2); }
            set
            {
                if (value < 0)
                    value = 0;
                if (value > 44100)
                    value = 44100;

                // IsHarmonic starts as true in the constructor, so pitches are stored as whole
                // numbers unless it is cleared first; for example, 440.6 is stored as 441.
                if (IsHarmonic)
                    value = Math.Round(value);

                if (pitch != value)
                {
                    pitch = value;
                    OnPropertyChanged("Pitch");
                }
            }
        }

        double volume;
        public double Volume
        {
            get { return volume; }
            set
            {
                if (value < 0)
                    value = 0;
                if (value > 10)
                    value = 10;

                if (volume != value)
                {
                    volume = value;
                    OnPropertyChanged("Volume");
                }
            }
        }

        [XmlIgnore]
        public double Vol100
        {
            get
            {
                // Scales Volume, which is clamped to 0..10, onto 0..1000. For example, Volume 1.5
                // reads as 150, and setting 2000 stores 10, which reads back as 1000.
                return Math.Round(Volume * 100,2);
            }
            set
            {
                if (Vol100 != value)
                {
                    Volume = value / 100.0;
                    OnPropertyChanged("Vol100");
                }
            }
        }

        [XmlIgnore]
        public bool IsHarmonic { get; set; }

        [XmlIgnore]
        public bool HasMoreKeyPoints
        {
            get
            {
                return Point_List.Count > 1;
            }
        }

        public SndHarmonic()
        {
            Point_List = new ObservableCollection<SndPoint>();
            IsHarmonic = true;
        }

        public object Clone()
        {
            SndHarmonic result = new SndHarmonic();
            result.Mute = Mute;
            result.Name = Name;
            result.IsHarmonic = IsHarmonic;
            // The field is copied directly after IsHarmonic is set, so the pitch is not clamped or
            // rounded again.
            result.pitch = pitch;
            result.Volume = Volume;

            foreach (SndPoint p in this.Point_List)
            {
                result.Point_List.Add((SndPoint)p.Clone());
            }

            return result;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #endregion

        /// <summary>
        /// Needs at least one point, because the first branch reads Point_List[0]. The weight is
        /// scaled over the gaps between points. For example, with 5 points a weight of 0.3 becomes
        /// 1.2, so p1 is point 1, p2 is point 2, and 0.2 is returned. A weight of 0, or a single
        /// point, returns that point twice with a fraction of 0.
        /// </summary>
        public double GetPointsWeighted(double weight, out SndPoint p1, out SndPoint p2)
        {
            if (Point_List.Count == 1 || weight == 0)
            {
                p1 = p2 = Point_List[0];
                return 0;
            }

            weight = weight * (Point_List.Count - 1);
            int w1 = (int)weight;
            weight -= w1;
            int w2 = w1 + 1;
            // A weight of 1 lands on the last index (4 of 5), which leaves no following point, so
            // the last point is returned as both p1 and p2.
            if (w2 >= Point_List.Count)
            {
                p1 = p2 = Point_List[Point_List.Count - 1];
                return 0;
            }

            p1 = Point_List[w1];
            p2 = Point_List[w2];
            return weight;
        }
    }
}
