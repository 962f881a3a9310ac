using System.Windows;
using System.Windows.Controls;

namespace X2View.GUI.Utilities
{
    /// <summary>
    /// One progress window at a time, showing a message and, when asked for, the percentage done.
    /// A modal one disables its owner until Close, which the task's completion or error handler
    /// calls; Show itself returns at once, so the handler can run.
    /// </summary>
    public static class ProgressManager
    {
        private static Window window;
        private static ProgressBar progressBar;

        public static void Show(Window owner, string message, bool showPercentage, bool modal)
        {
            Close();
            progressBar = new ProgressBar { Height = 16, Maximum = 100, IsIndeterminate = !showPercentage };
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(progressBar);
            window = new Window
            {
                Owner = owner,
                Content = panel,
                Width = 360,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            if (modal && owner != null)
            {
                owner.IsEnabled = false;
                window.Closed += (sender, e) => owner.IsEnabled = true;
            }
            window.Show();
        }

        public static void SetProgress(int percent)
        {
            if (progressBar != null)
                progressBar.Value = percent;
        }

        public static void Close()
        {
            if (window != null)
                window.Close();
            window = null;
            progressBar = null;
        }
    }
}
