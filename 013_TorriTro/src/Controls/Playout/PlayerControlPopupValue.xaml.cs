/*
 * Shows a small popup with a slider that picks an integer within a given range, and reports the
 * result through a callback. The caller constructs it with the range, the starting value and the
 * callback, then calls ShowRelativeTo to place it just below a target element. Apply passes the
 * truncated slider value with restore false, and Restore passes -1 with restore true. Both buttons
 * close the popup, and losing activation closes it too. The closed flag is shared between the
 * closing handler and the deactivation handler so that a popup that is already closing does not
 * schedule a second close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static BraraRia.CThemes;

namespace TorriTro
{

    /// <summary>
    /// Interaction logic for PlayerControlPopup_Value.xaml
    /// </summary>
    public partial class PlayerControlPopupValue : Window
    {
        /// <summary>
        /// Receives the chosen value, or -1 when restore is true, in which case newValue carries no
        /// slider value.
        /// </summary>
        public delegate void PopupCallback(int newValue, bool restore);

        private PopupCallback callback = null;
        /// <summary>
        /// Set once closing starts, so a deactivation caused by the close itself does not queue
        /// another Close.
        /// </summary>
        bool closed = false;

        public PlayerControlPopupValue(Window owner, string title, int min, int max, int initValue, PopupCallback _callback)
        {
            InitializeComponent();
            Owner = owner;
            callback = _callback;

            lblTitle.Content = title;
            sldrValue.Minimum = min;
            sldrValue.Maximum = max;
            sldrValue.Value = initValue;
            // The label shows the raw double, so it can show a fraction that Apply later
            // truncates.
            lblValue.Content = sldrValue.Value;

            BraraRia.CThemes.setTheme(this);
        }

        /// <summary>
        /// Takes the owner from the target's window rather than the constructor's owner, and does
        /// nothing if the target is not in a window.
        /// </summary>
        public void ShowRelativeTo(UIElement target)
        {
            var pw = Window.GetWindow(target);
            if (pw == null)
                return;
            Owner = pw;

            // Uses the target's bottom-left corner, so the popup opens directly beneath it.
            var loc = target.TransformToAncestor(pw).Transform(new Point(0.0, target.RenderSize.Height));
            var point = pw.PointToScreen(loc);
            // PointToScreen gives device pixels, but Left and Top are device-independent units, so
            // the point is scaled back; at 150% scaling, screen point (300, 450) becomes (200,
            // 300).
            var matrix = PresentationSource.FromVisual(pw).CompositionTarget.TransformFromDevice;
            var point2 = matrix.Transform(point);
            Left = point2.X;
            Top = point2.Y;

            Show();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (!closed)
            {
                // Reactivates the owner first, then defers Close until the dispatcher is idle so
                // the deactivation can finish before the window goes away.
                Owner.Activate();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }), DispatcherPriority.ApplicationIdle);
            }
        }

        private void sldrValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            lblValue.Content = sldrValue.Value;
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            if (callback != null)
                callback((int)sldrValue.Value, false);
            Close();
        }

        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (callback != null)
                callback(-1, true);
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            closed = true;
        }
    }
}
