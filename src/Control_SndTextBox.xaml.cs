/*
 * Extends a TextBox, whose XAML part is built by InitializeComponent, so it can drive and reflect
 * a linked Slider. Setting LinkedSlider subscribes to the slider's ValueChanged, and both that
 * event and template application run UpdateBorder, which swaps the border to a highlight brush
 * while the slider is away from its neutral value. Key and wheel handlers move the slider
 * directly. Enter and losing focus push the typed text through the Text binding and read it back.
 * UpdateBorder does nothing until OnApplyTemplate has found the border and a slider is linked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Pelrinor
{
    /// <summary>
    /// A TextBox linked to a Slider via dependency property.
    /// Enables the TextBox and the Slider to "listen" to each other
    /// through event handlers. Does not have a style, since values
    /// are expected to be visible.
    /// </summary>
    public partial class SndTextBox : TextBox
    {
        public static readonly DependencyProperty LinkedSliderProperty =
            DependencyProperty.Register("LinkedSlider", typeof(Slider),
                typeof(SndTextBox), new FrameworkPropertyMetadata(null, 
                    OnLinkedSliderChanged));

        public Slider LinkedSlider
        {
            get 
            { 
                return (Slider)GetValue(LinkedSliderProperty); 
            }
            set 
            { 
                SetValue(LinkedSliderProperty, value); 
            }
        }

        public SndTextBox()
        {
            InitializeComponent();
        }

        private void LinkedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateBorder();
        }

        private static void OnLinkedSliderChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var sndTextBox = o as SndTextBox;
            // Subscribes to the new slider so later value changes recolour the border; the
            // immediate UpdateBorder call covers the slider's current value.
            sndTextBox.LinkedSlider.ValueChanged += sndTextBox.LinkedSlider_ValueChanged;
            sndTextBox.UpdateBorder();
        }

        private Border border;
        private Brush borderDefault;
        private Brush borderActive;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the template has no element named Border, border stays null and UpdateBorder
            // never changes anything.
            border = (Border)Template.FindName("Border", this);

            if (border != null)
            {
                // Keeps the template's own brush so it can be restored when the value returns to
                // neutral.
                borderDefault = border.BorderBrush;
                borderActive = (Brush)TryFindResource("SolidBorderHighlightBrush");
                UpdateBorder();
            }
        }

        protected void TextBox_RefreshValue(object sender)
        {
            var box = sender as TextBox;

            // Pushing to the source and then pulling back makes the box show the value as the
            // source holds it after conversion, not the raw typed text; the caret is then moved to
            // the end.
            box.GetBindingExpression(TextProperty).UpdateSource();
            box.GetBindingExpression(TextProperty).UpdateTarget();
            try { box.SelectionStart = box.Text.Length; } catch (NullReferenceException) { }
        }

        private void UpdateBorder()
        {
            if (border != null && LinkedSlider != null)
            {
                // The binding path of the slider's Value is read so Timbre bindings can be skipped
                // below, while Pitch boxes are skipped by this control's own Name.
                var target = LinkedSlider.GetBindingExpression(RangeBase.ValueProperty).ParentBinding.Path;

                if (!Name.StartsWith("Pitch") && !target.Path.StartsWith("Timbre."))
                {
                    // Neutral is 0 for a plain Slider but ValueDefault for a SpinnerCovered; for
                    // example, a spinner with ValueDefault 1 gets the active brush at 1.2 and the
                    // default brush at 1.
                    if (LinkedSlider.GetType() != typeof(SpinnerCovered))
                    {
                        if (LinkedSlider.Value != 0)
                        {
                            border.BorderBrush = borderActive;
                        }
                        else
                        {
                            border.BorderBrush = borderDefault;
                        }
                    }
                    else
                    {
                        var spinner = LinkedSlider as SpinnerCovered;
                        if (spinner.Value != spinner.ValueDefault)
                        {
                            border.BorderBrush = borderActive;
                        }
                        else
                        {
                            border.BorderBrush = borderDefault;
                        }
                    }
                }
            }
        }

        protected void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox_RefreshValue(sender);
        }

        protected void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (LinkedSlider != null)
            {
                switch (e.Key)
                {
                    // Enter commits the text but is not marked handled, so the TextBox still sees
                    // it; the arrow and page keys are marked handled so they move the slider
                    // instead of the caret.
                    case Key.Enter:
                        TextBox_RefreshValue(sender);
                        break;
                    case Key.Up:
                        LinkedSlider.Value += LinkedSlider.SmallChange;
                        e.Handled = true;
                        break;
                    case Key.Down:
                        LinkedSlider.Value -= LinkedSlider.SmallChange;
                        e.Handled = true;
                        break;
                    case Key.PageUp:
                        LinkedSlider.Value += LinkedSlider.LargeChange;
                        e.Handled = true;
                        break;
                    case Key.PageDown:
                        LinkedSlider.Value -= LinkedSlider.LargeChange;
                        e.Handled = true;
                        break;
                }

                // Re-reads any ToolTip binding after every key so a tooltip that shows the value
                // stays current.
                var expr = GetBindingExpression(ToolTipProperty);
                if (expr != null)
                {
                    expr.UpdateTarget();
                }
            }
        }

        private void TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel Delta is usually 120 per notch, so a plain slider moves by 12 per notch while
            // a spinner uses its own scrollChange factor.
            if (LinkedSlider.GetType() != typeof(SpinnerCovered))
                LinkedSlider.Value += e.Delta * 0.1;
            else
                LinkedSlider.Value += e.Delta * (LinkedSlider as SpinnerCovered).scrollChange;
        }
    }
}
