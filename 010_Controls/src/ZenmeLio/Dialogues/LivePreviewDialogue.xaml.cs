/*
 * Drives a live-preview session for one group through the owner's livePreviewManager. The user
 * picks what to show in cbDisplay, and Start/Stop runs the manager's start or stop on a worker
 * thread. setText redraws the button, prompt and error controls from the manager's state. Other
 * code pushes state in through setBusy, setClientErrors, setTestCardProgress and ChangeGroup, all
 * of which refresh through setText. ignoreChange marks combo updates made by code so they do not
 * restart the preview. restartWhenStopped lets a display change stop the session and start it
 * again once setText sees it inactive.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using BraraRia.Shared;
using Acquire;
using ZenmeLio.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

namespace ZenmeLio.Dialogues
{
    /// <summary>
    /// Interaction logic for LivePreview.xaml
    /// </summary>
    public partial class LivePreviewDialogue : Window
    {
        MainWindow owner;
        string groupName = "";
        /// <summary>
        /// -1 means unknown, as before a start or after a stop; only 0 shows the no-clients panel.
        /// </summary>
        int clientCount = -1;
        bool isTCP;
        /// <summary>
        /// Set through setClientErrors and reset to false on stop; controls the errors button and
        /// the connected/failed prompt.
        /// </summary>
        bool clientErrors = false;
        /// <summary>
        /// When non-empty, replaces the normal prompt and lets setText run even while busy;
        /// setTestCardProgress sets and clears it.
        /// </summary>
        string altPrompt = "";
        private readonly Action onClose;
        /// <summary>
        /// Set by a user display change during a session; consumed by setText once the manager
        /// reports inactive.
        /// </summary>
        bool restartWhenStopped = false;

        public LivePreviewDialogue(MainWindow _owner, string _groupName, bool _isTCP, Action _onClose)
        {
            InitializeComponent();
            // Hidden first so setText's early return for the busy state does not fire during
            // construction.
            lblBusy.Visibility = Visibility.Hidden;

            FontFamily = CConfigs.defaultFont;

            isTCP = _isTCP;
            onClose = _onClose;

            CThemes.setTheme(this);

            groupName = _groupName;
            owner = _owner;

            // The combo is filled before setText so SelectDisplayByTag has items to match.
            populateDisplayCombo();
            setText();
        }

        /// <summary>
        /// True while code fills or selects combo items, so cbDisplay_SelectionChanged ignores
        /// those changes; always reset in a finally block.
        /// </summary>
        private bool ignoreChange = false;

        public void ChangeGroup(string _groupName)
        {
            // Same name: nothing reloads, so the current combo selection is kept.
            if (_groupName != groupName)
            {
                groupName = _groupName;

                populateDisplayCombo();
                setText();
            }
        }

        public void setClientErrors(bool _clientErrors)
        {
            clientErrors = _clientErrors;
            setText();
        }

        public void setBusy(bool busy)
        {
            // Marshals to the UI thread so background work can call it; disabling the three
            // controls blocks starting, error viewing and display switching mid-operation.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lblBusy.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
                btnPreview.IsEnabled = !busy;
                btnErrors.IsEnabled = !busy;
                cbDisplay.IsEnabled = !busy;
                setText();
            });
        }

        public void setText()
        {
            ignoreChange = true;

            try
            {
                // While busy the controls are left as they are, unless a progress prompt has to be
                // shown.
                if (string.IsNullOrEmpty(altPrompt) &&
                    lblBusy.Visibility == Visibility.Visible)
                {
                    return;
                }

                lblGroup.Content = "Group \"" + groupName + "\"";

                // Outside TCP mode only the unavailable message is shown and nothing below runs.
                if (!isTCP)
                {
                    btnPreview.Visibility = Visibility.Hidden;
                    btnErrors.Visibility = Visibility.Hidden;
                    spNoClients.Visibility = Visibility.Hidden;
                    lblDisplay.Visibility = Visibility.Hidden;
                    cbDisplay.Visibility = Visibility.Hidden;
                    lblPrompt.Content = "Live Preview is only available in TCP mode";

                    return;
                }

                btnPreviewText.Content = owner.livePreviewManager.active ? "Stop" : "Start";

                // Second half of a display switch: once the stop has taken effect, the preview is
                // started again with the newly selected display.
                if (restartWhenStopped && !owner.livePreviewManager.active)
                {
                    // Cleared before the call so a later setText cannot start it twice.
                    restartWhenStopped = false;
                    btnPreview_Click(null, null);
                }

                // Keeps the combo in step with the display the manager is actually using;
                // ignoreChange is true here, so this selection does not trigger a restart.
                if (!restartWhenStopped &&
                    owner.livePreviewManager.active)
                {
                    SelectDisplayByTag(owner.livePreviewManager.display);
                }

                btnErrors.Visibility = clientErrors ? Visibility.Visible : Visibility.Hidden;

                // Prompt priority: progress text first, then the session state, then the idle
                // hint.
                if (!string.IsNullOrEmpty(altPrompt))
                {
                    lblPrompt.Content = altPrompt;

                } else if (owner.livePreviewManager.active)
                {
                    // Until every client has a known state the prompt stays at Connecting, even if
                    // clientErrors is already set.
                    if (!owner.livePreviewManager.allClientsHaveKnownState())
                    {
                        lblPrompt.Content = "Connecting...";
                    }
                    else
                    {
                        if (!clientErrors)
                        {
                            lblPrompt.Content = "Connected to all players";
                        }
                        else
                        {
                            // With errors, one or more connected clients gives "some" and none
                            // gives "failed".
                            if (owner.livePreviewManager.getClientsConnectedCount() > 0)
                            {
                                lblPrompt.Content = "Connected to some players";
                            }
                            else
                            {
                                lblPrompt.Content = "Failed to connect to players";
                            }
                        }
                    }
                }
                else if (!owner.livePreviewManager.active)
                {
                    lblPrompt.Content = "Click Start to connect";
                }

                spNoClients.Visibility = clientCount == 0 ? Visibility.Visible : Visibility.Hidden;
            }
            finally
            {
                ignoreChange = false;
            }
        }

        private async void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            // Also called directly with null arguments by setText and cbDisplay_SelectionChanged.
            // The display tag is read on the UI thread before Task.Run, because WPF controls
            // cannot be read from the worker. With nothing selected, the current-playlist tag is
            // used.
            string display = ((cbDisplay.SelectedItem == null) ?
                                CConfigs.LivePreviewCurrentPlaylistTag :
                                ((cbDisplay.SelectedItem as ComboBoxItem)?.Tag as string));

            await Task.Run(() =>
            {
                if (owner.livePreviewManager.active)
                {
                    // The worker updates the prompt only through the dispatcher and never calls
                    // setText itself.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        lblPrompt.Content = "Disconnecting...";
                    });

                    // Reset so that, once setText next runs, a stopped session shows neither the
                    // no-clients panel nor the errors button.
                    clientCount = -1;
                    clientErrors = false;
                    owner.livePreviewManager.stop(false);
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        lblPrompt.Content = "Connecting...";
                    });

                    // If the group is not found nothing starts, but the client count is still read
                    // from the manager.
                    CGroupData _data = owner.data.getGroup(groupName);

                    if (_data != null)
                    {
                        owner.livePreviewManager.start(_data, display);
                    }
                    clientCount = owner.livePreviewManager.getClientCount();
                }
            });
        }

        private void btnErrors_Click(object sender, RoutedEventArgs e)
        {
            // The dialogue is hidden while the warning shows and reappears after it returns. The
            // message names the manager's group, which can differ from groupName after
            // ChangeGroup.
            this.Hide();
            HintBox.Show($"Unable to connect to the following players in the group:\n\"{owner.livePreviewManager.groupName}\"\n\n" +
                owner.livePreviewManager.getClientErrorsString(),
                      "Live Preview", MessageBoxButton.OK, MessageBoxImage.Warning);
            this.Show();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing, including through the title bar, is refused while the busy label is
            // visible.
            e.Cancel = lblBusy.Visibility == Visibility.Visible;
        }

        public void setTestCardProgress(int _processed, int _toProcess, bool _allDone)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Example: (3, 10, false) shows "Processing Player Test Cards... 3/10"; (0, 10,
                // false) shows the text without a count; _allDone clears it so the normal prompt
                // returns.
                altPrompt = !_allDone ?
                            ("Processing Player Test Cards... " +
                            (_processed == 0 ? "" : _processed.ToString() + "/" + _toProcess.ToString())) :
                            "";
                setText();
            });
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            onClose?.Invoke();
        }

        /// <summary>
        /// Filled by loadplaylist for the current group and read by populateDisplayCombo.
        /// </summary>
        List<string> playlistNames = new();

        public ComboBoxItem AddDisplayComboItem(string display, string name, bool enabled = true, double[] padding = null)
        {
            // The Label shows the text, and the Tag holds the value that SelectDisplayByTag
            // matches and btnPreview_Click reads. A disabled item is also made unclickable.
            // padding, when given, needs four entries: left, top, right, bottom.
            ComboBoxItem i = new();
            Label l = new();
            l.Content = display;
            l.Padding = padding != null ? new Thickness(padding[0], padding[1], padding[2], padding[3]) : new Thickness(0, 0, 0, 0);
            i.Content = l;
            i.IsEnabled = enabled;
            i.IsHitTestVisible = enabled;
            i.Tag = name;
            cbDisplay.Items.Add(i);
            return i;
        }

        public void populateDisplayCombo()
        {
            ignoreChange = true;

            try
            {
                loadplaylist();

                // Items go in this order: Current Playlist, Test Cards, a disabled "Other
                // Playlist..." heading, then the group's playlists.
                cbDisplay.Items.Clear();

                AddDisplayComboItem("Current Playlist",
                                     CConfigs.LivePreviewCurrentPlaylistTag);
                AddDisplayComboItem("Test Cards",
                                     CConfigs.LivePreviewTestCardsTag);
                ComboBoxItem sep = AddDisplayComboItem("Other Playlist...",
                                       "",
                                       enabled: false,
                                       padding: [0, 3, 0, 3]);

                int count = 0;
                foreach (string s in playlistNames)
                {
                    // The test playlist gets a " (Playlist)" suffix in its label, but its Tag
                    // stays the bare name.
                    AddDisplayComboItem(s + (s == CShared.TestPlaylistName ? " (Playlist)" : ""), s);
                    count++;
                }

                // Set while ignoreChange is true, so this reset does not restart a running
                // session.
                cbDisplay.SelectedIndex = 0;

                if (count == 0)
                {
                    // The heading is removed when the group has no playlists.
                    cbDisplay.Items.Remove(sep);
                }
            }
            finally
            {
                ignoreChange = false;
            }
        }

        void loadplaylist()
        {
            // Collects playlist names from every group element in the manager's playlist file
            // whose name matches groupName. Any exception ends the scan and keeps the names found
            // so far, so a missing or bad file leaves only the fixed combo items.
            playlistNames.Clear();

            XmlDocument _doc = new();

            try
            {
                _doc.Load(owner.livePreviewManager.playlistFile);

                foreach (XmlElement n in _doc.DocumentElement.SelectNodes("group"))
                {
                    if (groupName == XmlHelper.GetValue(n, "name", ""))
                    {
                        foreach (XmlNode pn in n.SelectNodes("playlist"))
                        {
                            playlistNames.Add(XmlHelper.GetValue(pn, "name", ""));
                        }
                    }
                }
            }
            catch (Exception _e)
            {
            }
        }

        private void cbDisplay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A user change during a session stops it through btnPreview_Click and marks it for
            // restart; setText restarts with the new selection once the manager is inactive.
            if (!ignoreChange &&
                owner.livePreviewManager.active)
            {
                btnPreview_Click(null, null);
                restartWhenStopped = true;
            }
        }
        public void SelectDisplayByTag(string tag)
        {
            foreach (ComboBoxItem item in cbDisplay.Items)
            {
                if ((string)item.Tag == tag)
                {
                    cbDisplay.SelectedItem = item;
                    return;
                }
            }
            // Unknown tags select the first item, Current Playlist.
            cbDisplay.SelectedIndex = 0; // fallback
        }
    }
}
