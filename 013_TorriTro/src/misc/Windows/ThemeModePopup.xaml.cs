/*
 * Shows a small owned window for picking one of three theme modes (0, 1 or 2), with a check mark
 * beside the current one. It sits centered just above a target element and reports the picked mode
 * through the callback before closing. It also closes itself when it loses focus; the flag set in
 * Closing stops that path from scheduling a second Close.
 */
using BraraRia;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AC = BraraRia;

namespace TorriTro
{
    public partial class ThemeModePopup : Window
    {
        public delegate void PopupCallback(int mode);
        PopupCallback callback;
        private bool closed = false;
        public ThemeModePopup(Window owner, PopupCallback _callback)
        {
            InitializeComponent();
            this.Owner = owner;
            callback = _callback;
            CThemes.setTheme(this);
        }

        public void ShowRelativeTo(UIElement target, int mode)
        {
            // Only the check matching mode shows; any other value hides all three, and Hidden
            // keeps their layout space.
            chkDark.Visibility = mode == 0 ? Visibility.Visible : Visibility.Hidden;
            chkLight.Visibility = mode == 1 ? Visibility.Visible : Visibility.Hidden;
            chkWindows.Visibility = mode == 2 ? Visibility.Visible : Visibility.Hidden;

            // Shown first so ActualWidth and ActualHeight are measured before the deferred
            // placement uses them.
            Show();

            // Delay placement until after popup is fully loaded and sized
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var parentWindow = Window.GetWindow(target);
                if (parentWindow == null) return;

                this.Owner = parentWindow;

                Point targetCenterRel = target.TransformToAncestor(parentWindow)
                                              .Transform(new Point(target.RenderSize.Width / 2, target.RenderSize.Height / 2));

                Point screenPoint = parentWindow.PointToScreen(targetCenterRel);

                // Converts device pixels back to WPF units, e.g. at 150% scaling a screen X of 300
                // becomes 200.
                Matrix matrix = PresentationSource.FromVisual(parentWindow).CompositionTarget.TransformFromDevice;
                Point dpiAdjusted = matrix.Transform(screenPoint);

                // Center popup horizontally above the label
                this.Left = dpiAdjusted.X - this.ActualWidth / 2;
                // The popup's bottom edge lands on the target's vertical center.
                this.Top = dpiAdjusted.Y - this.ActualHeight; // place above the icon
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        private void Window_Deactivated(object sender, System.EventArgs e)
        {
            if (!closed)
            {
                // Focus goes back to the owner at once, while Close waits until the dispatcher is
                // idle.
                Owner.Activate();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Close();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

        }

        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Label lbl)
                lbl.Background = CThemes.getHighlightColour();
        }

        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Label lbl)
                lbl.Background = Brushes.Transparent;
        }

        private void TextBlock_Click(object sender, MouseButtonEventArgs e)
        {
            if (callback != null)
                callback(sender == btnDark ? 0 : sender == btnLight? 1: 2);
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            closed = true;
        }
    }
}
