/*
 * Toggles a button between selected and not selected through the TaggedState dependency property.
 * The property's change callback copies the value into CurrentState, sets the button background to
 * that state's brush resource, and clears the tooltip for Header. Clicks flip the state through
 * the property, so the callback and any bindings see each change, while a Header button ignores
 * clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace X2View.GUI.Views.MeasurementView
{
    public partial class TaggedButton
    {
        public enum StateEnum
        {
            NotSelected, Selected, Header
        }

        /// <summary>
        /// The callback runs only when the value changes, so a button left at the default
        /// NotSelected never gets its brush from the callback.
        /// </summary>
        public static readonly DependencyProperty TaggedStateProperty =
                DependencyProperty.Register("TaggedState",
                typeof(StateEnum), typeof(TaggedButton),
                new PropertyMetadata(StateEnum.NotSelected, TaggedStatePropertyChangedCallback));

        private static void TaggedStatePropertyChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var taggedButton = sender as TaggedButton;

            if (taggedButton == null)
                return;

            var state = (StateEnum)e.NewValue;
            taggedButton.CurrentState = state;
            taggedButton.SetBackground(taggedButton.GetBrushByState(state));
            if (state == StateEnum.Header) taggedButton.SetTooltip(null);
        }

        /// <summary>
        /// This is a plain property: writing it directly changes neither TaggedState nor the
        /// background.
        /// </summary>
        public StateEnum CurrentState { get; set; }

        public StateEnum TaggedState
        {
            get { return (StateEnum)GetValue(TaggedStateProperty); }
            set { SetValue(TaggedStateProperty, value); }
        }

        public TaggedButton()
        {
            InitializeComponent();
        }

        public void SetBackground(DrawingBrush brush)
        {
            button.Background = brush;
        }

        /// <summary>
        /// FindResource throws if a key is missing, and a value outside the three states yields
        /// null.
        /// </summary>
        public DrawingBrush GetBrushByState(StateEnum state)
        {
            switch (state)
            {
                case StateEnum.NotSelected:
                    return FindResource("starBrushNotSelected") as DrawingBrush;
                case StateEnum.Selected:
                    return FindResource("starBrushSelected") as DrawingBrush;
                case StateEnum.Header:
                    return FindResource("starBrushHeader") as DrawingBrush;
                default:
                    return null;
            }
        }

        public void SetTooltip(object tooltip)
        {
            button.ToolTip = tooltip;
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            if (CurrentState == StateEnum.Header) return;
            // Assigning TaggedState rather than CurrentState goes through the callback, which
            // updates both the brush and CurrentState.
            TaggedState = TaggedState == StateEnum.Selected ? StateEnum.NotSelected : StateEnum.Selected;
        }
    }
}
