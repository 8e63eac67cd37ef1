using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace RemoteScreen
{
    /// <summary>
    /// Interaction logic for playercontrolpopup.xaml
    /// </summary>
    public partial class PlayerControlPopup : Window
    {
        public delegate void PopupCallback(string tag);

        PopupCallback callback;
        bool closed = false;

        public PlayerControlPopup(Window owner, PopupCallback _callback)
        {
            InitializeComponent();
            Owner = owner;
            callback = _callback;
        }

        public void ShowRelativeTo(UIElement target, bool rightToLeft)
        {
            Window? owner = Window.GetWindow(target);
            if (owner == null)
                return;

            Owner = owner;
            // The popup is anchored just below the target, at its right edge when rightToLeft is
            // set and at its left edge otherwise.
            Point relative = target.TransformToAncestor(owner).Transform(new Point(rightToLeft ? target.RenderSize.Width : 0, target.RenderSize.Height));
            Point global = owner.PointToScreen(relative);
            // PointToScreen gives device pixels. This converts them to WPF units so Left and Top
            // are right under DPI scaling, e.g. at 150% a screen X of 300 becomes 200.
            var matrix = System.Windows.PresentationSource.FromVisual(owner)!.CompositionTarget!.TransformFromDevice;
            Point location = matrix.Transform(global);
            Left = location.X;
            Top = location.Y;
            Show();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Deactivation also fires while the window is closing, and calling Close then would
            // throw.
            if (closed)
                return;

            // The owner is reactivated first so focus goes back to it. The close is deferred until
            // the dispatcher is idle.
            this.Owner.Activate();
            Dispatcher.BeginInvoke(new Action(() => { Close(); }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void btnClick(object sender, RoutedEventArgs e)
        {
            PopupCallback? cb = callback;
            if (cb != null)
            {
                // The button's Tag must be a string, or this cast throws.
                cb((String)((FrameworkElement)sender).Tag);
            }
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            closed = true;
        }
    }
}
