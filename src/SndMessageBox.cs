using System.Windows;

namespace scriptum
{
	/// <summary>
	/// Asks a question with Yes, No and Cancel over the owner window.
	/// </summary>
	public static class SndMessageBox
	{
		public static MessageBoxResult Show(string text, string caption, Window owner)
		{
			return MessageBox.Show(owner, text, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
		}
	}
}
