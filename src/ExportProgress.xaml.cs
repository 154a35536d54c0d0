/*
 * Window that runs the shared background renderer while it is on screen. Becoming visible starts
 * Function.backgroundRenderer with Prog as its argument, closing the window asks the renderer to
 * cancel, and dragging the window bar moves the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Pelrinor
{
    public partial class ExportProgress : Window
    {
        public ExportProgress()
        {
            InitializeComponent();

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ExportProgress_IsVisibleChanged);
        }

        // ─ EVENTS ────────────────────────────────────────────
        void ExportProgress_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged fires on both show and hide, so only the change to visible starts a
            // run.
            if ((bool)e.NewValue)
            { Function.backgroundRenderer.RunWorkerAsync(Prog); }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Function.backgroundRenderer.CancelAsync();
        }


        #region Window Commands
        private void WindowBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { this.DragMove(); }
        #endregion

    }
}
