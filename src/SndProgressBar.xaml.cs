/*
 * Shows progress by sizing an indicator element. Progress is a dependency property with a default
 * of 0, and its change callback sets the indicator's width to the control's ActualWidth times
 * Progress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Pelrinor
{
    public partial class SndProgressBar : UserControl
    {
        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(SndProgressBar), new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnProgressChanged)));

        public SndProgressBar()
        {
            InitializeComponent();
        }

        static void OnProgressChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var pb = o as SndProgressBar;

            // Progress is a fraction of the full width. For example, an ActualWidth of 200 and a
            // Progress of 0.25 give a width of 50.
            pb.ProgressIndicator.Width = pb.ActualWidth * pb.Progress;
        }
    }
}
