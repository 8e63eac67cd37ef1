// =====================================================================================================
// Name: PlayerControlPopupPlayback.xaml.cs
// Desc: The popup under a player's playback button: play, pause, stop or restart; the chosen playback
//       goes to the callback (which sends it to the player). Closes when it loses the focus, like
//       PlayerControlPopupValue.
// =====================================================================================================

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BraraRia;

namespace TorriTro
{
    public partial class PlayerControlPopupPlayback : Window
    {
        private Action<Utils.Playback> callback = null;
        bool closed = false;

        public PlayerControlPopupPlayback(Window owner, Action<Utils.Playback> _callback)
        {
            InitializeComponent();
            Owner = owner;
            callback = _callback;

            foreach (Utils.Playback playback in new[] { Utils.Playback.Play, Utils.Playback.Pause, Utils.Playback.Stop, Utils.Playback.Restart })
            {
                Button button = new Button { Content = Utils.PlaybackIcons[(int)playback], ToolTip = Utils.PlaybackName[(int)playback], Tag = playback,
                                             FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Width = 36, Height = 30, Margin = new Thickness(2) };
                button.Click += btnPlayback_Click;
                panelButtons.Children.Add(button);
            }

            BraraRia.CThemes.setTheme(this);
        }

        public void ShowRelativeTo(UIElement target)
        {
            var pw = Window.GetWindow(target);
            if (pw == null)
                return;
            Owner = pw;

            var loc = target.TransformToAncestor(pw).Transform(new Point(0.0, target.RenderSize.Height));
            var point = pw.PointToScreen(loc);
            var matrix = PresentationSource.FromVisual(pw).CompositionTarget.TransformFromDevice;
            var point2 = matrix.Transform(point);
            Left = point2.X;
            Top = point2.Y;

            Show();
        }

        private void btnPlayback_Click(object sender, RoutedEventArgs e)
        {
            if (callback != null)
                callback((Utils.Playback)((Button)sender).Tag);
            Close();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (!closed)
            {
                Owner.Activate();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }), DispatcherPriority.ApplicationIdle);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            closed = true;
        }
    }
}
