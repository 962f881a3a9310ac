/*
 * Shows a clickable text link that reports clicks in two ways. Setting Text fires a property
 * callback that copies the value into the inner text run. Each click on the inner hyperlink first
 * raises the bubbling LinkClicked routed event and then runs Command with CommandParameter, but
 * only when Command is a RelayCommand whose CanExecute accepts that parameter.
 */
using System.Windows;
using System.Windows.Input;

namespace X2View.GUI.Views.Common
{
    /// <summary>
    /// Interaction logic for LinkLabel.xaml
    /// </summary>
    public partial class LinkLabel : ICommandSource
    {
        /// <summary>
        /// Wraps the routed event so handlers attach with ordinary event syntax; because the event
        /// bubbles, ancestors of the label can handle it too.
        /// </summary>
        public event RoutedEventHandler LinkClicked
        {
            add { this.AddHandler(LinkClickedEvent, value); }
            remove { this.RemoveHandler(LinkClickedEvent, value); }
        }

        /// <summary>
        /// Identifies the LinkClicked routed event.
        /// </summary>
        public static readonly RoutedEvent LinkClickedEvent = EventManager.RegisterRoutedEvent(
            "LinkClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LinkLabel));

        /// <summary>
        /// Backed by LinkTextProperty, whose change callback keeps the displayed run in step with
        /// this value.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(LinkTextProperty); }
            set { SetValue(LinkTextProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public IInputElement CommandTarget
        {
            get { return (IInputElement)GetValue(CommandTargetProperty); }
            set { SetValue(CommandTargetProperty, value); }
        }

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command",
                typeof(ICommand),
                typeof(LinkLabel),
                new UIPropertyMetadata((ICommand)null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter",
                typeof(object),
                typeof(LinkLabel),
                new UIPropertyMetadata((object)null));

        public static readonly DependencyProperty CommandTargetProperty =
            DependencyProperty.Register("CommandTarget",
                typeof(IInputElement),
                typeof(LinkLabel),
                new UIPropertyMetadata((IInputElement)null));

        public static readonly DependencyProperty LinkTextProperty =
            DependencyProperty.Register("Text",
            typeof(string),
            typeof(LinkLabel),
            new FrameworkPropertyMetadata(LinkTextChangedCallback));

        public LinkLabel()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent, since hyperLink exists only once the markup
            // has loaded.
            hyperLink.Click += HyperLinkClick;
        }

        private static void LinkTextChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var caller = (LinkLabel)d;
            // A null Text shows as an empty run instead of being passed through.
            caller.textRun.Text = (e.NewValue as string) ?? string.Empty;
        }

        private void HyperLinkClick(object sender, RoutedEventArgs e)
        {
            // The event is raised before the command runs, so handlers see the click first, and an
            // exception from a handler stops the command from running.
            RaiseEvent(new RoutedEventArgs(LinkClickedEvent, (this)));
            ExecuteCommand();
        }

        private void ExecuteCommand()
        {
            var parameter = CommandParameter;
            var command = Command;

            // A Command of any other ICommand type gives null here and is not run; a null Command
            // is skipped the same way.
            var relayCommand = command as X2View.GUI.Utilities.RelayCommand;
            if (relayCommand != null
                && relayCommand.CanExecute(parameter))
            {
                relayCommand.Execute(parameter);
            }
        }
    }
}
