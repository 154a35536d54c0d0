/*
 * A WPF user control that exposes a SndTimbre as a dependency property, so bindings can set or
 * read it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pelrinor
{
    public partial class SndADSRCtrl : UserControl {
        /// <summary>
        /// Registered without metadata, so the default is null and changes run no callback.
        /// </summary>
        public static readonly DependencyProperty TimbreProperty =
            DependencyProperty.Register("Timbre", typeof(SndTimbre), typeof(SndADSRCtrl));
        public SndTimbre Timbre {
            get { return (SndTimbre)GetValue(TimbreProperty); }
            set { SetValue(TimbreProperty, value); }
        }

        public SndADSRCtrl() {
            InitializeComponent();
        }
	}
}
