/*
 * Row-level editing handlers of PlaylistEditor act on the row held in m_playlistEditRow. Schedules
 * and network messages are created or changed through the same child dialogs the row dialog uses.
 * A new object joins the row's list only when its dialog ends with OK, while an existing entry is
 * handed to the dialog directly. SetRowControlEnables works out which transition, schedule and
 * message buttons apply to the current row.
 */
using System;
using System.Linq;
using BraraRia;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Windows.Media.Animation;
using BraraRia.Controls;
using BraraRia.Events;
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using BraraRia.Win32;
using BraraRia.PlayerControl;
using BraraRia.Plugins;
using BraraRia.Configuration;
using Advanced.Slides;
using TorriTro.Dialogues;


namespace TorriTro.Editors
{
    public partial class PlaylistEditor
    {
        private void btnEditRowScheduling_Click(object sender, RoutedEventArgs e)
        {
            // With no schedules, a new one is created and added only on OK; otherwise the first
            // schedule is opened and any later ones are left as they are.
            if (m_playlistEditRow.schedules.Count == 0)
            {
                BraraRia.Playlist.CRowSchedule schedule = new BraraRia.Playlist.CRowSchedule();
                DialogRowScheduleEdit dlg = new DialogRowScheduleEdit(schedule, "Row Scheduling"){Owner =this};
                if (dlg.ShowDialog() == true)
                {
                    m_playlistEditRow.schedules.Add(schedule);
                }
            }
            else
            {
                DialogRowScheduleEdit dlg = new DialogRowScheduleEdit(m_playlistEditRow.schedules[0], "Row Scheduling"){Owner =this};
                // The dialog result is not checked here; the schedule is passed to the dialog
                // directly.
                dlg.ShowDialog();
            }
        }
        private void btnAddRowNetworkMessage_Click(object sender, RoutedEventArgs e)
        {
            // Adding needs a network target in the playlist's settings; without one, a warning is
            // shown and nothing changes.
            if (m_playlistEdit.settings.networkTargetSettings.Count == 0)
            {
                HintBox.Show("There are currently no Network Targets to send messages to.\n\nPlease create a Network Target and add message presets in the group settings\nbefore adding a Target and Message here.", "Unable To Add Network Message", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            BraraRia.Playlist.CRowNetworkMessage networkMessage = new BraraRia.Playlist.CRowNetworkMessage();
            // The dialog gets m_playlistRowEdit, while the new message goes into
            // m_playlistEditRow's list, and only on OK.
            DialogSelectNetworkMessage dlg = new DialogSelectNetworkMessage(m_playlistRowEdit, networkMessage, "Add Network Message"){ Owner = this };
            if (dlg.ShowDialog() == true)
            {
                m_playlistEditRow.networkMessages.Add(networkMessage);
            }
        }

        private void btnEditRowNetworkMessage_Click(object sender, RoutedEventArgs e)
        {
            // Opens the message at the selected index only while that index is inside the row's
            // list; e.g. −1 with nothing selected is skipped.
            if (lbNetworkMessages.SelectedIndex > -1 && lbNetworkMessages.SelectedIndex < m_playlistEditRow.networkMessages.Count)
            {
                DialogSelectNetworkMessage dlg = new DialogSelectNetworkMessage(m_playlistRowEdit, m_playlistEditRow.networkMessages[lbNetworkMessages.SelectedIndex], "Edit Network Message"){ Owner = this };
                dlg.ShowDialog();
            }
        }

        private void lbNetworkMessages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void lbNetworkMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        private void btnAddRowSchedule_Click(object sender, RoutedEventArgs e)
        {
            BraraRia.Playlist.CRowSchedule schedule = new BraraRia.Playlist.CRowSchedule();
            DialogRowScheduleEdit dlg = new DialogRowScheduleEdit(schedule, "Add Schedule"){Owner =this};
            // The new schedule is appended to the row's list only when the dialog ends with OK.
            if (dlg.ShowDialog() == true)
            {
                m_playlistEditRow.schedules.Add(schedule);
            }
        }

        private void btnEditRowSchedule_Click(object sender, RoutedEventArgs e)
        {
        }
        
        private void btnDeleteRowSchedule_Click(object sender, RoutedEventArgs e)
        {
        }

        private void lbSchedules_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void lbSchedules_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void cbTransitions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Edit is enabled only if the widget's executable exists directly in the transitions
            // repository or inside a folder named after the widget.
            btnEditTransition.IsEnabled = File.Exists(CConfigs.acquireTransitionsRepo + cbTransitions.SelectedItem.ToString() + ".exe") ||
                                          File.Exists(CConfigs.acquireTransitionsRepo + cbTransitions.SelectedItem.ToString() + System.IO.Path.DirectorySeparatorChar + cbTransitions.SelectedItem.ToString() + ".exe");        
        }

        /// <summary>
        /// Schedule and message buttons all need a current row. Editing or deleting schedules needs
        /// at least one schedule, and adding a message needs a network target in the settings of
        /// the row's parent's parent. Editing or deleting a message needs a selected list item.
        /// </summary>
        private void SetRowControlEnables()
        {
            btnEditTransition.IsEnabled = File.Exists(CConfigs.acquireTransitionsRepo + cbTransitions.SelectedItem.ToString() + ".exe") ||
                                          File.Exists(CConfigs.acquireTransitionsRepo + cbTransitions.SelectedItem.ToString() + System.IO.Path.DirectorySeparatorChar + cbTransitions.SelectedItem.ToString() + ".exe");        

            //schedules
            btnAddRowSchedule.IsEnabled = m_playlistEditRow != null;
            btnEditRowSchedule.IsEnabled = m_playlistEditRow != null && m_playlistEditRow.schedules.Count > 0;
            btnDeleteRowSchedule.IsEnabled = m_playlistEditRow != null && m_playlistEditRow.schedules.Count > 0;

            //network messages
            btnAddRowNetworkMessage.IsEnabled = m_playlistEditRow != null && m_playlistEditRow.parent.parent.settings.networkTargetSettings.Count > 0;
            btnEditRowNetworkMessage.IsEnabled = m_playlistEditRow != null && lbNetworkMessages.SelectedItems.Count > 0;
            btnDeleteRowNetworkMessage.IsEnabled = m_playlistEditRow != null && lbNetworkMessages.SelectedItems.Count > 0;
        }

    }
}
