using System;
using System.Windows;
using System.Windows.Input;
using X2View.GUI.ViewModels;
using X2View.GUI.Views.Chart;

namespace X2View.GUI.Dialogs
{
    /// <summary>
    /// Interaction logic for Annotation.xaml
    /// </summary>
    public partial class Annotation
    {
        /// <summary>
        /// Chart the annotation belongs to; keyboard input is forwarded to it, and its reset and
        /// resize events close this window.
        /// </summary>
        private readonly ChartControl owner;

        public Annotation(ChartControl owner, Window window)
        {
            InitializeComponent();
            Owner = window;
            this.owner = owner;
            // The annotation is tied to the current chart layout, so any reset or resize of the
            // chart closes it instead of leaving it misplaced.
            owner.ResetOccurred += OwnerOnResetOccurred;
            owner.ResizeOccurred += OwnerOnResizeOccurred;

            // Opens at the mouse position in screen coordinates; a result of exactly (0,0) is
            // taken to mean no hover happened.
            var point = owner.PointToScreen(Mouse.GetPosition(owner));
            if (point.X.Equals(0) && point.Y.Equals(0)) // No hover has occurred...
            {
                // .. this function was possibly called by the Menu
                point = new Point(window.Left + window.Width / 2, window.Top + window.Height / 2);
            }
            Left = point.X;
            Top = point.Y;
        }

        private void OwnerOnResizeOccurred(SizeChangedInfo sizeChangedInfo)
        {
            Close();
        }

        private void OwnerOnResetOccurred()
        {
            Close();
        }

        /// <summary>
        /// A closed window no longer hears the chart, which would otherwise keep it alive and close
        /// it again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            owner.ResetOccurred -= OwnerOnResetOccurred;
            owner.ResizeOccurred -= OwnerOnResizeOccurred;
            base.OnClosed(e);
        }

        /// <summary>
        /// Runs on every activation, so a window dragged past the edge is pulled back the next time
        /// it gains focus.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // Check if the window is outside the lower end of the screen
            if (SystemParameters.FullPrimaryScreenHeight < Top + Height)
                Top = SystemParameters.FullPrimaryScreenHeight - Height - 10;

            // Check if the window is outside of the screens
            var totalWidth = 0;
            // Adds the working-area widths of all screens, which assumes the monitors sit side by
            // side in a row starting at x = 0.
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                totalWidth += screen.WorkingArea.Width;
            if (totalWidth < Left + Width)
                Left = totalWidth - Width - 20;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Forwards key presses so chart shortcuts keep working while this window has focus.
            owner.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            owner.OnKeyUp(e);
        }
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
            base.OnMouseDown(e);
        }
    }
}
