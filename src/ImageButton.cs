/*
 * Shows an image as the button's whole content: setting the Image dependency property, from code
 * or a binding, triggers a callback that builds a new Image element from the source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelrinor
{
    /// <summary>
    /// A button whose content is the image given in Image.
    /// </summary>
    public class ImageButton : Button
    {
        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register("Image", typeof(ImageSource), typeof(ImageButton),
                new FrameworkPropertyMetadata(null, OnImageChanged));

        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        /// <summary>
        /// Runs on every change and replaces Content outright; a null source still leaves an Image,
        /// one with no Source.
        /// </summary>
        private static void OnImageChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((ImageButton)o).Content = new Image { Source = (ImageSource)e.NewValue };
        }
    }
}
