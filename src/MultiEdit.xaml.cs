using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace Pelrinor
{
    /// <summary>
    /// Sets or shifts one stored quark property over a range of the harmonic's keypoints. The
    /// number is typed in the property's Value scale (Depth 0.5 is typed as 50).
    /// </summary>
    public partial class MultiEdit : Window
    {
        public SndTimbre Timbre { get; set; }
        public SndHarmonic Harmonic { get; set; }

        public MultiEdit()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            QuarkCombo.ItemsSource = Enum.GetValues(typeof(EffectType));
            QuarkCombo.SelectedIndex = 0;

            foreach (PropertyInfo p in typeof(SndQuark).GetProperties())
            {
                // The pitch envelope draws no wave shape, so its harmonic-specific properties are
                // left out.
                HarmonicSpecific specific = p.GetCustomAttribute<HarmonicSpecific>();
                if (p.IsDefined(typeof(XmlIgnoreAttribute)) || (Harmonic == Timbre.PitchEnvelope && specific != null && specific.IsHarmonicSpecific))
                {
                    continue;
                }
                NameUni name = p.GetCustomAttribute<NameUni>();
                PropertyCombo.Items.Add(new ComboBoxItem { Content = name != null ? name.name : p.Name, Tag = p });
            }
            PropertyCombo.SelectedIndex = 0;

            for (int i = 1; i <= Harmonic.Point_List.Count; i++)
            {
                FirstCombo.Items.Add(i);
                LastCombo.Items.Add(i);
            }
            FirstCombo.SelectedIndex = 0;
            LastCombo.SelectedIndex = Harmonic.Point_List.Count - 1;
        }

        /// <summary>
        /// Writes through the property setters, so the model's clamping holds. An empty or
        /// unreadable number changes nothing.
        /// </summary>
        private void Apply(bool shift)
        {
            double number;
            if (!double.TryParse(ValueBox.Text, out number))
            {
                return;
            }
            PropertyInfo p = (PropertyInfo)((ComboBoxItem)PropertyCombo.SelectedItem).Tag;
            Value value = p.GetCustomAttribute<Value>();
            number /= (value != null ? value.Scale : 1);

            EffectType type = (EffectType)QuarkCombo.SelectedItem;
            for (int i = FirstCombo.SelectedIndex; i <= LastCombo.SelectedIndex; i++)
            {
                SndPoint point = Harmonic.Point_List[i];
                SndQuark quark = type == EffectType.Vibrato ? point.Vibrato : type == EffectType.Tremolo ? point.Tremolo : point.Basic;
                p.SetValue(quark, shift ? (double)p.GetValue(quark) + number : number);
            }
        }

        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            Apply(false);
        }

        private void ShiftButton_Click(object sender, RoutedEventArgs e)
        {
            Apply(true);
        }
    }
}
