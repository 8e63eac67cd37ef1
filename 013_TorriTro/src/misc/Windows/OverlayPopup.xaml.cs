// =====================================================================================================
// Name: OverlayPopup.xaml.cs
// Desc: Chooses what a playlist row does with a player's overlay: continue the current one, no overlay,
//       or one of the player's overlays (overlays.xml), for this row only or from this row on.
// =====================================================================================================

using System;
using System.Windows;
using System.Windows.Input;
using BraraRia.Classes;

namespace TorriTro
{
    public partial class OverlayPopup : Window
    {
        /// <summary>
        /// Lists two fixed text entries, then the COverlay objects of the player's group, and
        /// preselects the row's current choice. On OK it turns the selection and the this-row-only
        /// box back into an OverlayMode and an overlay id, and passes them to the callback. The two
        /// strings serve both as list items and as markers that the OK handler compares against, so
        /// the list holds strings and COverlay objects side by side. ShowDialogRelativeTo places
        /// the window under a target control; OK and a double-click take the same path.
        /// </summary>
        private const string Continue = "Continue";
        private const string NoOverlay = "No Overlay";

        private Action<COverlay.OverlayMode, string> callback;

        public OverlayPopup(Window owner, TorriTro.Editors.PlaylistEditor playlistEditor, string playerId, COverlay.OverlayMode overlayMode, string overlayId, Action<COverlay.OverlayMode, string> _callback)
        {
            InitializeComponent();
            Owner = owner;
            callback = _callback;

            lbOverlays.Items.Add(Continue);
            lbOverlays.Items.Add(NoOverlay);
            bool isMain = true;
            // isMain is passed by ref, but its value after the call is not read here. When no
            // group player matches, only Continue and No Overlay are listed.
            CGroupPlayer groupPlayer = playlistEditor.owner.groups.FindGroupPlayer(playerId, ref isMain);
            if (groupPlayer != null)
            {
                foreach (COverlay overlay in playlistEditor.owner.overlays.GetOverlays(groupPlayer.group.name, playerId))
                {
                    lbOverlays.Items.Add(overlay);
                }
            }

            // omNone and omReplace both show as No Overlay, and omSingle and omDefault select the
            // overlay whose id matches. omCurrent, or an id that is not listed, leaves nothing
            // selected.
            switch (overlayMode)
            {
                case COverlay.OverlayMode.omNone:
                case COverlay.OverlayMode.omReplace:
                    lbOverlays.SelectedItem = NoOverlay;
                    break;
                case COverlay.OverlayMode.omSingle:
                case COverlay.OverlayMode.omDefault:
                    foreach (object item in lbOverlays.Items)
                    {
                        if (item is COverlay overlay && overlay.id == overlayId)
                            lbOverlays.SelectedItem = item;
                    }
                    break;
            }
            // Falls back to index 0, which is Continue, for example for omCurrent.
            if (lbOverlays.SelectedItem == null)
                lbOverlays.SelectedIndex = 0;
            // The checkbox tells the paired modes apart: omNone and omSingle apply to this row
            // only, while omReplace and omDefault apply from this row on.
            cbThisRowOnly.IsChecked = overlayMode == COverlay.OverlayMode.omNone || overlayMode == COverlay.OverlayMode.omSingle;

            BraraRia.CThemes.setTheme(this);
        }

        public bool? ShowDialogRelativeTo(UIElement target)
        {
            var pw = Window.GetWindow(target);
            if (pw != null)
            {
                Owner = pw;
                // Takes the target's bottom-left corner in the owner's coordinates, so the popup
                // opens just below the target.
                var loc = target.TransformToAncestor(pw).Transform(new Point(0.0, target.RenderSize.Height));
                var point = pw.PointToScreen(loc);
                // PointToScreen gives device pixels and TransformFromDevice turns them into the
                // device-independent units that Left and Top use; at 150% scaling, for example,
                // the screen point 300,150 becomes 200,100.
                var matrix = PresentationSource.FromVisual(pw).CompositionTarget.TransformFromDevice;
                var point2 = matrix.Transform(point);
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = point2.X;
                Top = point2.Y;
            }
            return ShowDialog();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            bool thisRowOnly = cbThisRowOnly.IsChecked == true;
            if (lbOverlays.SelectedItem is COverlay overlay)
            {
                // An overlay with the box checked gives (omSingle, id); with the box unchecked it
                // gives (omDefault, id).
                callback?.Invoke(thisRowOnly ? COverlay.OverlayMode.omSingle : COverlay.OverlayMode.omDefault, overlay.id);
            }
            else if ((lbOverlays.SelectedItem as string) == NoOverlay)
            {
                callback?.Invoke(thisRowOnly ? COverlay.OverlayMode.omNone : COverlay.OverlayMode.omReplace, "");
            }
            else
            {
                // Continue ignores the checkbox and always gives omCurrent with an empty id.
                callback?.Invoke(COverlay.OverlayMode.omCurrent, "");
            }
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void lbOverlays_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // btnOK_Click does not read its event args, so null is enough.
            btnOK_Click(sender, null);
        }
    }
}
