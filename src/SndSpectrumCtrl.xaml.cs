/*
 * Edits a timbre's harmonics in a DataGrid and keeps a companion keypoint control and graph in
 * step with them. Setting Timbre sorts the harmonic view by pitch, makes the grid follow the
 * view's current item, and subscribes to the list. As a result, every harmonic, existing or added
 * later, has its property changes routed here and its point events routed to keypointControl.
 * Button handlers add, clone, delete and step through harmonics, add or drop a trailing point on
 * each harmonic, and play the current one.
 */
namespace Pelrinor {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Input;
	using System.Linq;

	/// <summary>
	/// Timbre from Spectrum and Envelope
	/// </summary>
	public partial class SndSpectrumCtrl : UserControl {
		/// <summary>
		/// Receives each harmonic's point-list and current-point events; it must be assigned before
		/// Timbre, because harmonics present when Timbre is set are wired only while this is
		/// non-null.
		/// </summary>
		public KeyPoint keypointControl;

		public SndSpectrumCtrl() {
			this.InitializeComponent();
			// Starting in descending order makes the first OnTimbreChanged add a Pitch sort to the
			// view.
			this.HarmonicGridColumnPitch.SortDirection = System.ComponentModel.ListSortDirection.Descending;
		}

		public static readonly DependencyProperty TimbreProperty =
			DependencyProperty.Register("Timbre", typeof(SndTimbre), typeof(SndSpectrumCtrl),
			new FrameworkPropertyMetadata(null, OnTimbreChanged));

		public SndTimbre Timbre { get { return (SndTimbre) this.GetValue(TimbreProperty); } set { this.SetValue(TimbreProperty, value); } }

		private static void OnTimbreChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
			SndSpectrumCtrl obj = (SndSpectrumCtrl) o;
			if (obj.Timbre == null) {
				return;
			}

			System.ComponentModel.ListSortDirection? dir = obj.HarmonicGridColumnPitch.SortDirection;

			// Sorts by pitch only while the column still shows descending; once an edit clears the
			// glyph in harmonic_PropertyChanged, a newly set Timbre keeps list order.
			if (dir == System.ComponentModel.ListSortDirection.Descending && dir.HasValue) {
				CollectionViewSource.GetDefaultView(obj.Timbre.Harmonic_List).SortDescriptions.Add(
					new System.ComponentModel.SortDescription("Pitch", System.ComponentModel.ListSortDirection.Descending));
			}

			CollectionViewSource.GetDefaultView(obj.Timbre.Harmonic_List).CurrentChanged +=
				new EventHandler(obj.Harmonic_CurrentChanged);

			obj.Timbre.Harmonic_List.CollectionChanged +=
				new NotifyCollectionChangedEventHandler(obj.Harmonic_List_CollectionChanged);
			// Replays the whole existing list as an Add, so these harmonics get the same wiring as
			// harmonics added later.
			obj.Harmonic_List_CollectionChanged(obj, new NotifyCollectionChangedEventArgs(
				NotifyCollectionChangedAction.Add, obj.Timbre.Harmonic_List));
		}

		/// <summary>
		/// Moves the grid's current cell to the view's current item, keeping the user's column or
		/// falling back to the first column when none is current.
		/// </summary>
		void Harmonic_CurrentChanged(object sender, EventArgs e) {
			DataGridColumn col = this.HarmonicGrid.CurrentColumn;

			if (col == null) {
				col = this.HarmonicGrid.Columns[0];
			}

			this.HarmonicGrid.CurrentCell = new DataGridCellInfo(
				CollectionViewSource.GetDefaultView(this.Timbre.Harmonic_List).CurrentItem, col);
		}

		/// <summary>
		/// For each added harmonic, hooks its property changes here and its points to
		/// keypointControl, then replays its existing points to that control as an Add; removed
		/// items are not handled.
		/// </summary>
		public void Harmonic_List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			if ((e.NewItems != null) && (this.keypointControl != null)) {
				foreach (SndHarmonic Har in e.NewItems) {
					Har.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.harmonic_PropertyChanged);
					Har.Point_List.CollectionChanged +=
						new NotifyCollectionChangedEventHandler(this.keypointControl.Point_List_CollectionChanged);
					CollectionViewSource.GetDefaultView(Har.Point_List).CurrentChanged +=
						new EventHandler(this.keypointControl.KeyPoint_CurrentChanged);
					this.keypointControl.Point_List_CollectionChanged(
						this.keypointControl, new NotifyCollectionChangedEventArgs(
						NotifyCollectionChangedAction.Add, Har.Point_List));
				}
			}
		}

		private void harmonic_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
			// Clears a column's sort glyph once an edit could break that order; matching is a
			// case-insensitive substring, so a property named Volume clears the Vol column.
			if (e.PropertyName.ToLower().Contains("pitch")) {
				this.HarmonicGridColumnPitch.SortDirection = null;
			}
			if (e.PropertyName.ToLower().Contains("vol")) {
				this.HarmonicGridColumnVol.SortDirection = null;
			}
			if (e.PropertyName.ToLower().Contains("name")) {
				this.HarmonicGridColumnName.SortDirection = null;
			}
		}

		public void HarmonicAdd_Click(object sender, RoutedEventArgs e) {
			// Takes the first character left after uppercasing each name and stripping HARMONIC,
			// so Harmonic B yields B, and a name that is empty after stripping yields the null
			// char.
			IEnumerable<char> HarNames = from h in Timbre.Harmonic_List.Cast<SndHarmonic>()
				select h.Name.ToUpper().Replace("HARMONIC", string.Empty).Trim().FirstOrDefault();

			string s = "Harmonic";
			char c = 'A';
			// Picks the first unused letter: with A and C taken, c stops at B and the name becomes
			// Harmonic B; if A to Z are all taken, c passes Z and the name stays plain Harmonic.
			while (HarNames.Contains(c) && c <= 'Z')
				++c;
			if (c <= 'Z')
				s = s + " " + c;

			// Sets the new pitch one above the highest, truncated: a highest pitch of 3.5 gives 4.
			int newPitch = (int) Timbre.Harmonic_List.Select(h => h.Pitch).Max() + 1;

			SndHarmonic harmonic = new SndHarmonic {
				Pitch = newPitch,
				Name = s,
				Mute = false,
				Volume = 1
			};
			harmonic.Point_List.Add(new SndPoint {
				Basic = new SndQuark {
					Speed = 1,
					Depth = 1
				}
			});
			Timbre.Harmonic_List.Add(harmonic);

			// Selects the new harmonic, scrolls it into view and puts keyboard focus in its row.
			this.HarmonicGrid.SelectedValue = harmonic;

			this.HarmonicGrid.ScrollIntoView(this.HarmonicGrid.SelectedValue);
			((DataGridRow) this.HarmonicGrid.ItemContainerGenerator.ContainerFromIndex(this.HarmonicGrid.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		}

		public void HarmonicDelete_Click(object sender, RoutedEventArgs e) {
			// Refuses to delete the last harmonic, so this button never empties the list.
			if (Timbre.Harmonic_List.Count > 1) {
				Timbre.Harmonic_List.Remove((SndHarmonic) this.HarmonicGrid.SelectedValue);
			}

			this.HarmonicGrid.ScrollIntoView(this.HarmonicGrid.SelectedValue);
			((DataGridRow) this.HarmonicGrid.ItemContainerGenerator.ContainerFromIndex(this.HarmonicGrid.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		}

		public void HarmonicClone_Click(object sender, RoutedEventArgs e) {
			// The clone is appended, but the selection stays on its source row, which is what gets
			// scrolled to and focused.
			SndHarmonic harmonic = ((SndHarmonic) this.HarmonicGrid.SelectedValue).Clone() as SndHarmonic;

			Timbre.Harmonic_List.Add(harmonic);

			this.HarmonicGrid.ScrollIntoView(this.HarmonicGrid.SelectedValue);
			((DataGridRow) this.HarmonicGrid.ItemContainerGenerator.ContainerFromIndex(this.HarmonicGrid.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		}

		/// <summary>
		/// Toggles Mute on the current row only when the current column is the checkbox column and
		/// the mouse is over the grid; the mouse, focus, stylus and Space handlers all funnel here.
		/// </summary>
		private void HarmonicGrid_HitTestMute() {
			if ((this.HarmonicGrid.CurrentColumn != null) && (this.HarmonicGrid.CurrentColumn.GetType() == typeof(DataGridCheckBoxColumn)) &&
				this.HarmonicGrid.IsMouseOver) {
				SndHarmonic h = (SndHarmonic) this.HarmonicGrid.CurrentItem;
				h.Mute = !h.Mute;
			}
		}

		private void HarmonicGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// Presses whose original source is the grid's ScrollViewer itself are ignored.
			if (e.OriginalSource.GetType() != typeof(ScrollViewer)) {
				this.HarmonicGrid_HitTestMute();
			}
		}

		private void HarmonicGrid_GotFocus(object sender, RoutedEventArgs e) {
			// Focus arriving while a mouse button is held is treated like a click on the cell.
			if (Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed) {
				this.HarmonicGrid_HitTestMute();
			}
		}

		private void HarmonicGrid_StylusDown(object sender, StylusDownEventArgs e) {
			if (e.OriginalSource.GetType() != typeof(ScrollViewer)) {
				this.HarmonicGrid_HitTestMute();
			}
		}

		private void HarmonicGrid_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Space) {
				this.HarmonicGrid_HitTestMute();
			}
		}

		public void Harmonic_Previous_Click(object sender, RoutedEventArgs e) {
			// Wraps around: from the first row, the selection moves to the last.
			if (this.HarmonicGrid.SelectedIndex > 0) {
				--this.HarmonicGrid.SelectedIndex;
			} else {
				this.HarmonicGrid.SelectedIndex = this.HarmonicGrid.Items.Count - 1;
			}

			this.HarmonicGrid.ScrollIntoView(this.HarmonicGrid.SelectedValue);
			((DataGridRow) this.HarmonicGrid.ItemContainerGenerator.ContainerFromIndex(this.HarmonicGrid.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		}

		public void Harmonic_Next_Click(object sender, RoutedEventArgs e) {
			// Wraps around: from the last row, the selection moves to the first.
			if (this.HarmonicGrid.SelectedIndex < this.HarmonicGrid.Items.Count - 1) {
				++this.HarmonicGrid.SelectedIndex;
			} else {
				this.HarmonicGrid.SelectedIndex = 0;
			}

			this.HarmonicGrid.ScrollIntoView(this.HarmonicGrid.SelectedValue);
			((DataGridRow) this.HarmonicGrid.ItemContainerGenerator.ContainerFromIndex(this.HarmonicGrid.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		}

		public void HarmonicAddPoints_Click(object sender, RoutedEventArgs e) {
			// The static flag holds back redraws while each harmonic gains a copy of its last
			// point, and it is cleared before one full redraw of harmonics and keypoints.
			SndSpectrumGraphCtrl.suspendRedraw = true;
			foreach (SndHarmonic h in this.Timbre.Harmonic_List) {
				h.Point_List.Add((SndPoint) h.Point_List.Last().Clone());
			}
			SndSpectrumGraphCtrl.suspendRedraw = false;
			this.Graph.DrawAllHarmonics(true);
			this.Graph.DrawKeypoints();
			((DataGridRow) this.HarmonicGrid.ItemContainerGenerator.ContainerFromIndex(this.HarmonicGrid.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		}

		public void HarmonicDelPoints_Click(object sender, RoutedEventArgs e) {
			SndSpectrumGraphCtrl.suspendRedraw = true;
			foreach (SndHarmonic h in this.Timbre.Harmonic_List) {
				// Leaves a harmonic's single remaining point in place.
				if (h.Point_List.Count > 1) {
					h.Point_List.Remove(h.Point_List.Last());
				}
			}
			SndSpectrumGraphCtrl.suspendRedraw = false;
			this.Graph.DrawAllHarmonics(true);
			this.Graph.DrawKeypoints();
			((DataGridRow) this.HarmonicGrid.ItemContainerGenerator.ContainerFromIndex(this.HarmonicGrid.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		}

		private void HarmonicAdd_KeyDown(object sender, KeyEventArgs e) {
			// Up and Down reuse the wrapping step handlers, and Left and Right pull focus back
			// into the selected row; marking them handled stops the default arrow behaviour.
			switch (e.Key) {
				case Key.Up:
					this.Harmonic_Previous_Click(sender, null);
					e.Handled = true;
					break;
				case Key.Down:
					this.Harmonic_Next_Click(sender, null);
					e.Handled = true;
					break;
				case Key.Left:
				case Key.Right:
					((DataGridRow) this.HarmonicGrid.ItemContainerGenerator.ContainerFromIndex(this.HarmonicGrid.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
					e.Handled = true;
					break;
			}
		}

		private void HarmonicGridPlay_Click(object sender, RoutedEventArgs e) {
			// The row's harmonic becomes current first, since HarmonicPlay_Click plays the current one.
			CollectionViewSource.GetDefaultView(this.Timbre.Harmonic_List).MoveCurrentTo(((Button) sender).DataContext);
			this.HarmonicPlay_Click(sender, e);
		}

		public void HarmonicPlay_Click(object sender, RoutedEventArgs e) {
			// The control must sit in a MainWindow, whose progress bar is passed to Play.
			MainWindow mw = (MainWindow) Window.GetWindow(this);

			SndHarmonic h = (SndHarmonic) CollectionViewSource.GetDefaultView(this.Timbre.Harmonic_List).CurrentItem;
			// The whole timbre's Total_Time sets the duration, which FunParm converts to samples.
			FunParm parms = new FunParm(this.Timbre.Total_Time);
			FunMaster.HarmonicTimbral(parms, this.Timbre, h).Play(mw.ProgressBarMain);
		}
	}
}
