/*
 * Implements a knob-like Slider changed by dragging, the wheel, clicks on two template areas and
 * right-button rounding or reset, with its default style taken from a theme entry for its own
 * type. OnApplyTemplate clones the fills of the Etch and Highlight ellipses so their
 * RelativeTransform can be changed per instance. Highlight's offset follows the value as a
 * fraction of ValueMax, while Etch's offset records motion. The modifier field accumulates offsets
 * from the step overrides and is added to drag distances. Drags are measured from the point and
 * value stored on press.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace Pelrinor
{
    public class SpinnerCovered : Slider
    {
        #region Constructors / Custom Dependency Properties
        /// <summary>
        /// The neutral value: the target of a right double-click reset and the reference SndTextBox
        /// compares against.
        /// </summary>
        public static readonly DependencyProperty ValueDefaultProperty =
            DependencyProperty.Register("ValueDefault", typeof(double),
                typeof(SpinnerCovered), new FrameworkPropertyMetadata(0.0));

        public static readonly DependencyProperty ShowHighlightProperty =
        DependencyProperty.Register("ShowHighlight", typeof(Visibility),
            typeof(SpinnerCovered), new FrameworkPropertyMetadata(Visibility.Visible));

        public Visibility ShowHighlight
        {
            get
            {
                return (Visibility)GetValue(ShowHighlightProperty);
            }
            set
            {
                SetValue(ShowHighlightProperty, value);
            }
        }

        public double ValueDefault
        {
            get
            {
                return (double)GetValue(ValueDefaultProperty);
            }
            set
            {
                SetValue(ValueDefaultProperty, value);
            }
        }

        public double ValueMax
        {
            get
            {
                // Reads the path of the Value binding, so this getter expects Value to be
                // data-bound.
                var target = GetBindingExpression(ValueProperty).ParentBinding.Path;

                // Checks run in order: a ValueDefault of 1 gives 2 before any path is looked at;
                // otherwise the bound property's name picks 10, 1 or the fallback 100.
                if (ValueDefault == 1)
                {
                    return 2.0;
                }
                else if (target.Path.EndsWith("Weaken_Variance"))
                {
                    return 10.0;
                }
                else if (target.Path.EndsWith("Center_Line"))
                {
                    return 1.0;
                }
                else
                {
                    return 100.0;
                }
            }
        }

        static SpinnerCovered()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SpinnerCovered),
                new FrameworkPropertyMetadata(typeof(SpinnerCovered)));
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // Scales drag and wheel steps with the step sizes; with SmallChange 0.1 and
            // LargeChange 1, it is 0.009 × √0.1 ≈ 0.00285, so one 120-unit wheel notch adds about
            // 0.34. Before this runs, the initializer's 1.0 applies.
            scrollChange = 0.009 * Math.Sqrt(SmallChange * LargeChange);
        }

        public double scrollChange = 1.0;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            etch = (Ellipse)Template.FindName("Etch", this);
            // Cloning gives this instance its own brushes, so the transforms set later move only
            // this control's fill and not a shared resource.
            etch.Fill = ((Brush)FindResource("EtchedBrush")).Clone();

            highlight = (Ellipse)Template.FindName("Highlight", this);
            highlight.Fill = highlight.Fill.Clone();

            // Positions the highlight for the value present when the template arrives, since
            // OnValueChanged skips it while highlight is null.
            OnValueChanged(0, Value);
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);

            if (highlight != null)
            {
                // Offset as a fraction of the range: ValueMax 100 with value 50 gives 0.5; for
                // ValueMax 2 the distance from 1 is used, so 1.5 and 0.5 both give 0.5; for
                // ValueMax 1 the absolute value is used.
                switch ((int)ValueMax)
                {
                    case 1:
                        highlight.Fill.RelativeTransform = new TranslateTransform(Math.Abs(newValue) / ValueMax, 0.0);
                        break;
                    case 2:
                        highlight.Fill.RelativeTransform = new TranslateTransform(Math.Abs(newValue - 1), 0.0);
                        break;
                    default:
                        highlight.Fill.RelativeTransform = new TranslateTransform(newValue / ValueMax, 0.0);
                        break;
                }
            }
        }
        #endregion

        protected Point scrollStartPoint;
        protected double scrollStartValue;

        protected Ellipse etch;
        protected Ellipse highlight;
        private double modifier = 0;

        #region Mouse Events
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            scrollStartPoint = e.GetPosition(this);
            scrollStartValue = Value;

            // Capturing keeps move events coming after the pointer leaves the control and tells
            // OnPreviewMouseMove a drag is in progress.
            CaptureMouse();

            base.OnPreviewMouseDown(e);
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // A right double-click resets to ValueDefault unless it lands on either step area,
            // where right clicks round instead.
            if (e.ChangedButton == MouseButton.Right
                && !((Rectangle)Template.FindName("DecreaseArea", this)).IsMouseOver
                && !((Rectangle)Template.FindName("IncreaseArea", this)).IsMouseOver)
            {
                Value = ValueDefault;
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }

            // Only a release at the exact press position counts as a click. Left click steps by
            // LargeChange; right click rounds in the area's direction, so 2.37 becomes 2 on
            // DecreaseArea and 3 on IncreaseArea.
            if (e.GetPosition(this).Equals(scrollStartPoint))
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    if (((Rectangle)Template.FindName("DecreaseArea", this)).IsMouseOver)
                    {
                        OnDecreaseLarge();
                    }
                    else if (((Rectangle)Template.FindName("IncreaseArea", this)).IsMouseOver)
                    {
                        OnIncreaseLarge();
                    }
                }

                if (e.ChangedButton == MouseButton.Right)
                {
                    if (((Rectangle)Template.FindName("DecreaseArea", this)).IsMouseOver)
                    {
                        Value = Math.Floor(Value);
                    }
                    else if (((Rectangle)Template.FindName("IncreaseArea", this)).IsMouseOver)
                    {
                        Value = Math.Ceiling(Value);
                    }
                }
            }

            base.OnPreviewMouseUp(e);
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            if (IsMouseCaptured)
            {
                var pos = e.GetPosition(this);
                // Upward and rightward movement both increase the value: 60 px up and 30 px right
                // gives 90, which with scrollChange 0.01 adds 0.9 to the start value.
                var distance = ((scrollStartPoint.Y - pos.Y) + (pos.X - scrollStartPoint.X));

                if (e.RightButton == MouseButtonState.Pressed && e.LeftButton != MouseButtonState.Pressed)
                {
                    // Right button alone drags thirty times finer, so the same 90 px adds 0.03.
                    distance /= 30;
                }

                var oldValue = Value;
                Value = scrollStartValue + (distance * scrollChange);

                // The etch moves only when the value really changed, so dragging past Minimum or
                // Maximum leaves it still.
                if (oldValue != Value)
                {
                    etch.Fill.RelativeTransform = new TranslateTransform(distance + modifier, 0.0);
                }
            }

            base.OnPreviewMouseMove(e);
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            var oldValue = Value;
            Value += e.Delta * scrollChange;

            if (oldValue != Value)
            {
                // Adds to the current offset instead of replacing it, so each 120-unit notch
                // shifts the etch another 1.08.
                etch.Fill.RelativeTransform = new TranslateTransform(etch.Fill.RelativeTransform.Value.OffsetX + (0.009 * e.Delta), 0);
            }

            base.OnPreviewMouseWheel(e);
        }
        #endregion

        #region LargeIncrement Handling
        protected override void OnIncreaseLarge()
        {
            var oldValue = Value;
            base.OnIncreaseLarge();

            // Modifier changes only when the base step actually moved the value; each large step
            // shifts the etch by 0.05, and later drags start from that offset.
            if (oldValue != Value)
            {
                modifier += 0.05;
                etch.Fill.RelativeTransform = new TranslateTransform(modifier, 0.0);
            }
        }

        protected override void OnDecreaseLarge()
        {
            var oldValue = Value;
            base.OnDecreaseLarge();

            if (oldValue != Value)
            {
                modifier -= 0.05;
                etch.Fill.RelativeTransform = new TranslateTransform(modifier, 0.0);
            }
        }
        #endregion

        #region SmallIncrement Handling
        protected override void OnIncreaseSmall()
        {
            var oldValue = Value;
            base.OnIncreaseSmall();

            // Small steps shift the etch five times less, 0.01 each.
            if (oldValue != Value)
            {
                modifier += 0.01;
                etch.Fill.RelativeTransform = new TranslateTransform(modifier, 0.0);
            }
        }

        protected override void OnDecreaseSmall()
        {
            var oldValue = Value;
            base.OnDecreaseSmall();

            if (oldValue != Value)
            {
                modifier -= 0.01;
                etch.Fill.RelativeTransform = new TranslateTransform(modifier, 0.0);
            }
        }
        #endregion
    }
}
