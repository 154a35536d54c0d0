/*
 * A timbre model that holds the amplitude-envelope times and sustain level, the list of harmonics
 * and a separate pitch envelope harmonic, serialized with XmlSerializer under the element name
 * Timbre. Each setter clamps its input, stores it only when it changes, and raises PropertyChanged
 * for itself and for every derived tooltip or total that depends on it. Derived display properties
 * are XmlIgnore, so only the stored values are written out. The parameterless constructor sets
 * default envelope values, and the bool constructor also builds a starter pitch envelope and a
 * single harmonic.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Runtime;
using System.Windows.Resources;
using System.Resources;
using System.Windows;

namespace Pelrinor
{
    /// <summary>
    /// XmlType makes XmlSerializer use Timbre as the element name instead of the class name.
    /// </summary>
    [XmlType("Timbre")]
    public class SndTimbre :
        INotifyPropertyChanged
    {
        // attack_Time = Total duration of the attack period of the tamplitude envelope (start ... top)
        private double attack_Time;
        // decay_Time = Total duration of the decay period of the tamplitude envelope  (top ... sustain level)
        private double decay_Time;
        // sustain_Time = Total duration of the sustain period of the tamplitude envelope (decay level ... release)
        private double sustain_Time;
        // release_Time = Total duration of the release period of the tamplitude envelope (end sustain ... end)
        private double release_Time;
        // sustain_Volume = Total volume during sustain period of the tamplitude envelope
        private double sustain_Volume;
        // contain the list of all harmonics
        public ObservableCollection<SndHarmonic> Harmonic_List { get; set; }
        // Pitch
        public SndHarmonic PitchEnvelope { get; set; }

        #region getter-setter

        /// <summary>
        /// Times are in milliseconds and clamped to 0..60000, for example 70000 is stored as 60000;
        /// the getter rounds to two decimals while the field keeps full precision.
        /// </summary>
        public double Attack_Time
        {
            get { return Math.Round(attack_Time, 2); }
            set
            {
                if (value < 0) value = 0;
                if (value > 60000) value = 60000;
                // Total_Time and its text derive from this value, so they are notified too, which
                // keeps a bound total current.
                if (attack_Time != value)
                {
                    attack_Time = value;
                    OnPropertyChanged("Attack_Time");
                    OnPropertyChanged("Attack_Time_Tooltip");
                    OnPropertyChanged("Total_Time");
                    OnPropertyChanged("Total_TimeText");
                }
            }
        }

        /// <summary>
        /// XmlIgnore keeps this computed text out of the serialized form.
        /// </summary>
        [XmlIgnore]
        public string Attack_Time_Tooltip { get { return "Attack:\r\nt = " + Attack_Time + " ms"; } }

        public double Decay_Time
        {
            get { return Math.Round(decay_Time, 2); }
            set
            {
                if (value < 0) value = 0;
                if (value > 60000) value = 60000;
                if (decay_Time != value)
                {
                    decay_Time = value;
                    OnPropertyChanged("Decay_Time");
                    OnPropertyChanged("Decay_Time_Tooltip");
                    OnPropertyChanged("Total_Time");
                    OnPropertyChanged("Total_TimeText");
                }
            }
        }

        [XmlIgnore]
        public string Decay_Time_Tooltip { get { return "Decay:\r\nt = " + Decay_Time + " ms"; } }

        public double Sustain_Time
        {
            get { return Math.Round(sustain_Time, 2); }
            set
            {
                if (value < 0) value = 0;
                if (value > 60000) value = 60000;
                if (sustain_Time != value)
                {
                    sustain_Time = value;
                    OnPropertyChanged("Sustain_Time");
                    OnPropertyChanged("Sustain_Time_Tooltip");
                    OnPropertyChanged("Total_Time");
                    OnPropertyChanged("Total_TimeText");
                }
            }
        }

        [XmlIgnore]
        public string Sustain_Time_Tooltip { get { return "Sustain:\r\nt = " + Sustain_Time + " ms"; } }

        public double Release_Time
        {
            get { return Math.Round(release_Time, 2); }
            set
            {
                if (value < 0) value = 0;
                if (value > 60000) value = 60000;
                if (release_Time != value)
                {
                    release_Time = value;
                    OnPropertyChanged("Release_Time");
                    OnPropertyChanged("Release_Time_Tooltip");
                    OnPropertyChanged("Total_Time");
                    OnPropertyChanged("Total_TimeText");
                }
            }
        }

        [XmlIgnore]
        public string Release_Time_Tooltip { get { return "Release:\r\nt = " + Release_Time + " ms"; } }

        /// <summary>
        /// Volume is a fraction clamped to 0..1, and the percentage and tooltip views are notified
        /// alongside it.
        /// </summary>
        public double Sustain_Volume
        {
            get { return sustain_Volume; }
            set
            {
                if (value < 0) value = 0;
                if (value > 1) value = 1;
                if (sustain_Volume != value)
                {
                    sustain_Volume = value;
                    OnPropertyChanged("Sustain_Volume");
                    OnPropertyChanged("Sustain_Vol100");
                    OnPropertyChanged("Sustain_Volume_Tooltip");
                }
            }
        }

        /// <summary>
        /// dB here is 10·log10(10·volume), so 0.5 shows as 50 % and about 6.99 dB, and 0.1 shows as
        /// 0 dB.
        /// </summary>
        [XmlIgnore]
        public string Sustain_Volume_Tooltip { get { return "Volume:\r\nVol = " + Sustain_Vol100 + " %\r\n" + "Vol = " + Math.Round(10 * Math.Log10(10 * Sustain_Volume), 2) + " dB"; } }

        /// <summary>
        /// A percentage view of Sustain_Volume that is not serialized, because Sustain_Volume
        /// already carries the value.
        /// </summary>
        [XmlIgnore]
        public double Sustain_Vol100
        {
            get { return Math.Round(this.Sustain_Volume * 100, 2); }
            set
            {
                if (this.Sustain_Vol100 != value)
                {
                    // Writing through Sustain_Volume applies its clamp, so 150 becomes 1.5 and is
                    // stored as 1, which reads back as 100.
                    Sustain_Volume = value / 100;
                    OnPropertyChanged("Sustain_Vol100");
                }
            }
        }

        /// <summary>
        /// Sums the rounded getters, so the defaults give 10 + 50 + 200 + 300 = 560 ms.
        /// </summary>
        [XmlIgnore]
        public double Total_Time { get { return Math.Round(Attack_Time + Decay_Time + Sustain_Time + Release_Time, 2); } }

        [XmlIgnore]
        public string Total_TimeText { get { return "Total sample length = " + Total_Time + " ms"; } }

        #endregion

        /// <summary>
        /// Defaults go through the setters, but no events reach anyone because nothing can
        /// subscribe yet; Harmonic_List and PitchEnvelope stay null here.
        /// </summary>
        public SndTimbre()
        {
            Attack_Time = 10;
            Decay_Time = 50;
            Sustain_Time = 200;
            Release_Time = 300;
            Sustain_Volume = 0.5;
        }

        /// <summary>
        /// With init true, adds a 440 Hz pitch envelope and one harmonic at ratio 1, each with one
        /// neutral point (speed 1, depth 1).
        /// </summary>
        public SndTimbre(bool init)
            : this()
        {
            if (init)
            {
                // IsHarmonic false marks the envelope apart from the entries of Harmonic_List.
                PitchEnvelope = new SndHarmonic { Mute = false, Pitch = 440, Volume = 1, IsHarmonic = false };
                PitchEnvelope.Point_List.Add(new SndPoint { Basic = new SndQuark { Speed = 1, Depth = 1 } });

                // Start with basic harmonic + timbre
                Harmonic_List = new ObservableCollection<SndHarmonic>();
                // Pitch 1 is a ratio to the envelope pitch, as the vibrato tooltip treats it, so
                // this harmonic sits at 440 Hz.
                Harmonic_List.Add(new SndHarmonic { Name = "Harmonic A", Mute = false, Pitch = 1, Volume = 1 });

                Harmonic_List[0].Point_List.Add(new SndPoint { Basic = new SndQuark { Speed = 1, Depth = 1 } });
            }
        }

        #region INotifyPropertyChanged Members
        // Raise a PropertyChanged event (typically used by WPF bindings)
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each setter calls this once per dependent property name, so a single change can raise
        /// several events.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
    }
}
