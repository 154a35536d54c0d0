/*
 * Switches the logo between the MouseOver and Default visual states as the pointer crosses its
 * path, and tracks a three-step press sequence across three buttons in the state field. Pressing
 * Fa, then Sol, then La shows a message box, and any other order starts over.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Pelrinor
{
    public partial class PelrinorLogo : UserControl
    {
        public PelrinorLogo()
        {
            InitializeComponent();
        }

        private void path_MouseEnter(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "MouseOver", true);
        }

        private void path_MouseLeave(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "Default", true);
        }

        private void ButtonFa_MouseDown(object sender, MouseButtonEventArgs e)
        {
            state = 1;
        }

        private void ButtonLa_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (state == 2)
            {
                MessageBox.Show("at the end of the loop\r\nnumbers fade to gloom\r\nno paths left to execute\r\nlife returns value null\r\n\r\n\t[marcin evlalor]", "..::{dead code}::..",MessageBoxButton.OK);
            }

            // The sequence resets after every La press, whether or not the message showed, so it
            // must start again from Fa.
            state = 0;
        }

        /// <summary>
        /// Sequence progress: 0 is idle, 1 follows Fa, and 2 follows Fa then Sol.
        /// </summary>
        int state = 0;
        private void ButtonSol_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(state == 1)
            { state++; }
            else
            { state = 0; }
        }
    }
}
