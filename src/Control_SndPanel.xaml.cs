/*
 * Defines a templated panel control whose look comes entirely from the default style registered
 * for its own type. The control has no logic of its own. It only exposes four dependency
 * properties the style can bind to: a title string, two boolean alternate-styling switches and a
 * corner radius.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pelrinor
{
    /// <summary>
    /// Panel-like user control used in Voice Settigs/Pelrinor. Has
    /// 'Inverse' and 'SubGroup' alt styling options, as well as a title
    /// for the contents and a rounding option for corner rounding
    /// </summary>
    public class SndPanel : UserControl
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so anything bound to Title gets text even
        /// when it is never set.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string),
                typeof(SndPanel),
                new FrameworkPropertyMetadata(""));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly DependencyProperty InverseProperty =
            DependencyProperty.Register("Inverse", typeof(bool),
                typeof(SndPanel),
                new FrameworkPropertyMetadata(false));

        public bool Inverse
        {
            get { return (bool)GetValue(InverseProperty); }
            set { SetValue(InverseProperty, value); }
        }

        public static readonly DependencyProperty SubGroupProperty =
            DependencyProperty.Register("SubGroup", typeof(bool),
                typeof(SndPanel),
                new FrameworkPropertyMetadata(false));

        public bool SubGroup
        {
            get { return (bool)GetValue(SubGroupProperty); }
            set { SetValue(SubGroupProperty, value); }
        }

        /// <summary>
        /// Defaults to square corners; a style has to bind to this value for it to have any visible
        /// effect.
        /// </summary>
        public static readonly DependencyProperty RoundingProperty =
            DependencyProperty.Register("Rounding", typeof(CornerRadius),
                typeof(SndPanel),
                new FrameworkPropertyMetadata(new CornerRadius(0.0)));

        public CornerRadius Rounding
        {
            get { return (CornerRadius)GetValue(RoundingProperty); }
            set { SetValue(RoundingProperty, value); }
        }

        static SndPanel()
        {
            // Makes WPF look up the theme style keyed by SndPanel instead of using the UserControl
            // one, so the template and every use of these properties must live in that style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SndPanel),
                new FrameworkPropertyMetadata(typeof(SndPanel)));
        }
    }
}
