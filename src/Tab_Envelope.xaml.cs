using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.Specialized;

namespace Pelrinor
{
	/// <summary>
	/// Interaction logic for Tab Envelope.xaml
	/// </summary>
	public partial class SndEnvelopeCtrl : UserControl
	{
		#region LocalDP

		// Using a DependencyProperty as the backing store for Timbre.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty TimbreProperty =
			DependencyProperty.Register("Timbre", typeof(SndTimbre), 
				typeof(SndEnvelopeCtrl), new FrameworkPropertyMetadata(null, OnTimbreChanged));

		public SndTimbre Timbre
		{
			get { return (SndTimbre)GetValue(TimbreProperty); }
			set { SetValue(TimbreProperty, value); }
		}

		#endregion

		public KeyPoint keypointControl;

		public SndEnvelopeCtrl()
		{
			this.InitializeComponent();
		}

		public static void OnTimbreChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
            SndEnvelopeCtrl ctrl = o as SndEnvelopeCtrl;
            // Nothing is hooked while there is no timbre, or unless keypointControl was assigned
            // before Timbre changes.
            if (ctrl.keypointControl != null && ctrl.Timbre != null)
            {
                ctrl.Timbre.PitchEnvelope.Point_List.CollectionChanged += ctrl.keypointControl.Point_List_CollectionChanged;
                // The default view is shared by every binding to this list, so moving the current
                // point anywhere reaches the key-point editor.
                CollectionViewSource.GetDefaultView(ctrl.Timbre.PitchEnvelope.Point_List).CurrentChanged += ctrl.keypointControl.KeyPoint_CurrentChanged;
                // Replays the whole list as one Add so the editor shows points that existed before
                // the handlers were attached.
                ctrl.keypointControl.Point_List_CollectionChanged(ctrl, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, ctrl.Timbre.PitchEnvelope.Point_List));
            }
		}

	}
}
