/*
 * Drives the control's visual states from mouse events on the ellipse: entering shows MouseOver,
 * leaving returns to Default, pressing shows Pressed and releasing goes back to MouseOver, each
 * with animated transitions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Pelrinor
{
    public partial class BlackButton : UserControl
    {
        public BlackButton()
        {
            InitializeComponent();
        }

        private void PushedEllipse_MouseEnter(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "MouseOver", true);
        }

        private void PushedEllipse_MouseLeave(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "Default", true);
        }

        private void PushedEllipse_MouseDown(object sender, MouseButtonEventArgs e)
        {
            VisualStateManager.GoToState(this, "Pressed", true);
        }

        /// <summary>
        /// Release returns to MouseOver rather than Default, because the pointer that released the
        /// button is still over it.
        /// </summary>
        private void PushedEllipse_MouseUp(object sender, MouseButtonEventArgs e)
        {
            VisualStateManager.GoToState(this, "MouseOver", true);
        }
    }
}
