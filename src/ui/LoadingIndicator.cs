/*
 * Wraps one progress bar: Start makes it visible and running, and Stop hides it again. Hidden
 * rather than Collapsed keeps the bar's space, so the layout does not shift.
 */
using System.Windows;
using System.Windows.Controls;

namespace com.gallavik.csbox.ui
{
    /// <summary>
    /// Shows a running bar from Start until Stop.
    /// </summary>
    class LoadingIndicator : UserControl
    {
        private ProgressBar bar = new ProgressBar() { Visibility = Visibility.Hidden };

        public LoadingIndicator()
        {
            Content = bar;
        }

        public void Start()
        {
            bar.IsIndeterminate = true;
            bar.Visibility = Visibility.Visible;
        }

        public void Stop()
        {
            bar.IsIndeterminate = false;
            bar.Visibility = Visibility.Hidden;
        }
    }
}
