/*
 * Loads the layout, shows the executing assembly's version in the label, and lets a left-button
 * press on the window bar drag the window.
 */
namespace Pelrinor {
	using System.Reflection;
	using System.Windows;
	using System.Windows.Input;

	/// <summary>
	/// About window
	/// </summary>
	public partial class About : Window {
		public About() {
			this.InitializeComponent();
			this.versionLabel.Content = "Version: " + Assembly.GetExecutingAssembly().GetName().Version;
		}

		private void WindowBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			this.DragMove();
		}
	}
}
