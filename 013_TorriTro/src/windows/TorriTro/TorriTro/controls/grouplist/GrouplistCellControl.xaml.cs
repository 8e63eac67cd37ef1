/*
 * A WPF cell in a group list row that shows a caption, content text and footer over a theme
 * background picked from its style and row line number. On the overview screen it also shows one
 * player's brightness, volume and playback controls, a snapshot button and a deploy status icon.
 * The constructor copies its data, sets the backup label and control visibility, then reads the
 * player's live status through row.owner.owner.groups.FindGroupPlayer. Style changes go through
 * SetStyle, which remembers the last lasting style so mouse leave can restore it after a hover.
 * Control clicks open popups whose callbacks mark the live status Pending, redraw the control,
 * queue a control message on row.owner.owner and log the action, while deploy status runs a spin
 * animation that a 30-second timer stops.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;

using System.Windows.Media.Imaging;
using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using System.Runtime.CompilerServices;
using static TorriTro.Editors.GroupListScreen;
using BraraRia.Dialogues;
using System.ComponentModel.DataAnnotations;
using static BraraRia.Utils;

namespace TorriTro.Controls.Grouplist {
  public partial class GrouplistCellControl : UserControl {
    
    /// <summary>
    /// sHover and sRevert are passing styles: SetStyle draws them but never saves them in the style
    /// field, so a later revert goes back to the last lasting style.
    /// </summary>
    public enum CellStyle { sGroup, sEmpty, sNotConnected, sConnected, sOutOfContact, sOK, sError, sHover, sSelected, sUnSelected, sPending, sPendingError, sRevert };

    /// <summary>
    /// Row index handed to every CThemes colour getter, so each style gets its row's own shade.
    /// </summary>
    public int lineNumber;
    /// <summary>
    /// Row that owns the cell and may be null. The click handlers and player lookups reach the main
    /// screen through row.owner.owner, so the player controls are only shown when a row is present.
    /// </summary>
    public GrouplistRowControl row;
    public CGroup group = null;
    /// <summary>
    /// While true, a click does not switch playlists and the player controls stay hidden.
    /// </summary>
    public bool selected = false;
    /// <summary>
    /// SetStyle clears this on every call and sets it again only for sOutOfContact and sError.
    /// </summary>
    public bool error = false;
    public GroupListType groupListType;
    public string objectId = "";
    /// <summary>
    /// Last lasting style applied, read by sRevert to undo a hover.
    /// </summary>
    public CellStyle style = CellStyle.sEmpty;

    /// <summary>
    /// Its Tick handler passes the timer as sender, so StopDeployIconSpin also stops the timer and
    /// hides the icon.
    /// </summary>
    private DispatcherTimer deployIconSpinTimer = new DispatcherTimer();
    /// <summary>
    /// Loaded from deployIcon's resources the first time a Sent status is seen, then reused.
    /// </summary>
    private Storyboard deployIconSpin = null;

    /// <summary>
    /// isViewer hides the group controls and player controls but not the info button. showBackup
    /// and showMaster pick the backup label text.
    /// </summary>
    public GrouplistCellControl(GroupListType _groupListType, CGroup _group, GrouplistRowControl _row, int _lineNumber, string _objectId, float width, float height, bool isViewer, bool showBackup = false, bool showMaster = false, bool showGroupControls = false) {

      InitializeComponent();

      // Copy data
      groupListType = _groupListType;
      objectId = _objectId;
      row = _row;
      group = _group;

      Width = width;
      Height = height;
      lineNumber = _lineNumber;

      deployIconSpinTimer.Tick += StopDeployIconSpin;
      // The += adds 30 seconds to the timer's default zero interval, so the spin runs for at most
      // 30 seconds after each start.
      deployIconSpinTimer.Interval += TimeSpan.FromSeconds(30);

      if(row == null) {
        border.Background = CThemes.getRowColour(lineNumber);
      } else {
        border.Background = CThemes.getRowColour(lineNumber);
      }

      lblBackup.Text = "";
      // Both flags give the combined master/backup text, one flag gives its own text, and neither
      // leaves the label empty.
      if(showBackup && showMaster) {
        lblBackup.Text = CConfigs.MasterBackup;
      } else if(showMaster) {
        lblBackup.Text = CConfigs.Master;
      } else if(showBackup) {
        lblBackup.Text = CConfigs.Backup;
      }

      // Group playback buttons need group controls and a non-viewer user. The info button below
      // needs only showGroupControls.
      spGroupControls.Visibility = (!isViewer && showGroupControls) ? Visibility.Visible : Visibility.Collapsed;
      btnInfo.Visibility = (showGroupControls) ? Visibility.Visible : Visibility.Collapsed;

      // Allow player control in Overview screen only
      bool showPlayerControl = (groupListType == GroupListType.gltOverview && row != null && !selected && !string.IsNullOrEmpty(objectId) && group != null);
      btnPlayback.Visibility = (!isViewer && showPlayerControl) ? Visibility.Visible : Visibility.Collapsed;
      btnVolume.Visibility = (!isViewer && showPlayerControl) ? Visibility.Visible : Visibility.Collapsed;
      btnBrightness.Visibility = (!isViewer && showPlayerControl) ? Visibility.Visible : Visibility.Collapsed;
      deployIcon.Visibility = Visibility.Collapsed;

      if(showPlayerControl) {
        bool liveMain = true;
        // liveMain is passed by ref so the lookup can set it. GetLive(liveMain) then picks the
        // live status to read.
        var groupPlayer = row.owner.owner.groups.FindGroupPlayer(objectId, ref liveMain);

        if(groupPlayer != null) {
          setBrightnessControls(groupPlayer.GetLive(liveMain).Status.brightness, groupPlayer.GetLive(liveMain).Status.brightnessMode);
          setVolumeControls(groupPlayer.GetLive(liveMain).Status.volume, groupPlayer.GetLive(liveMain).Status.volumeMode);
          setPlaybackControls(groupPlayer.GetLive(liveMain).Status.playback, groupPlayer.GetLive(liveMain).Status.playbackMode);
        }

        // Runs only inside this branch because it dereferences row, which showPlayerControl has
        // checked is not null.
        RefreshDeployStatus();
      }

      // Short-circuit evaluation means group.getPlayerServer runs only when showPlayerControl is
      // true, which already requires group to be non-null.
      bool showSnapshot = showPlayerControl && !string.IsNullOrEmpty(group.getPlayerServer(objectId));
      btnSnaphot.Visibility = (showPlayerControl && showSnapshot) ? Visibility.Visible : Visibility.Collapsed;
   }
    
    //Mouse click
    private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)  {

      // Clicking a cell switches the playlist only on the switch-playlist screen, and only for an
      // unselected cell with a row and an object id.
      if( (groupListType == GroupListType.gltSwitchPlaylist) && (row != null) && !selected && !string.IsNullOrEmpty(objectId) ) {

        BringIntoView();

        // Disabling the cell during the confirm and switch also makes the mouse enter and leave
        // handlers skip, since both check IsEnabled.
        IsEnabled = false;

        bool changeOverride = false;
        // The confirm step may set changeOverride, and that value is passed on to SwitchPlaylist.
        bool result = (row.owner.owner.ConfirmSwitchPlaylist(row.groupName, objectId, ref changeOverride));
        if( result ) { 
          row.owner.owner.Log(Logger.LOG_GENERIC_INFO, "Switching Playlist: " + row.owner.owner.user.name + " changed group '" + row.groupName + "' to playlist '" + objectId + "'");                
          row.owner.owner.SwitchPlaylist(row.groupName, objectId, row, true, true, changeOverride);
        }
        
        IsEnabled = true;

        // Called by hand after re-enabling so a hover style left from before the click is
        // reverted, because the leave handler skipped while the cell was disabled.
        UserControl_MouseLeave(this, null);

      }

    }
 
    /// <summary>
    /// The colour paints only the caption background. An empty caption is Hidden rather than
    /// Collapsed, so it keeps its layout space.
    /// </summary>
    public void SetLabels(string caption, string content, string footer, Brush colour, double fontSize, FontWeight fontWeight)   {

      lblCaption.Text = caption;
      lblCaption.Background = colour;
      lblCaption.Visibility = string.IsNullOrEmpty(caption) ? Visibility.Hidden : Visibility.Visible;

      lblContent.Text = content;
      lblContent.FontSize = fontSize;
      lblContent.FontWeight = fontWeight;

      lblFooter.Text = footer;

    }

    public void SetScreenshot(BitmapImage bitmap) {
      screenshot.Source = bitmap;
    }
    
    /// <summary>
    /// A null caption, content or footer keeps the current text. Example: stored style sOK, then
    /// sHover draws the hover colour without saving it, and sRevert maps back to sOK. If the stored
    /// style is sEmpty, revert uses sUnSelected, because the sEmpty case never resets the border
    /// background.
    /// </summary>
    public void SetStyle(CellStyle _style, string caption, string content, string footer)  {
 
      error = false;

      if(_style == CellStyle.sRevert) {
        _style = (style == CellStyle.sEmpty) ? CellStyle.sUnSelected : style;
      } else if(_style != CellStyle.sHover) {
        style = _style;
      }

      if(caption == null) {
        caption = lblCaption.Text;
      }
      if(content == null)  {
        content = lblContent.Text;
      }
      if(footer == null) {
        footer = lblFooter.Text;
      }

      switch(_style) {
        
        case CellStyle.sGroup:
          SetLabels(caption, content, footer, CThemes.getRowColourDk(lineNumber), 18, FontWeights.Normal);
          break;
        
        case CellStyle.sEmpty:
          SetLabels(caption, content, footer, CThemes.getRowColour(lineNumber), 12, FontWeights.Normal);
          break;

        case CellStyle.sOK:
          SetLabels(caption, content, footer, CThemes.getRowColourOK(lineNumber), 12, FontWeights.Normal);
          break;
     
        // Not connected and connected share the same darker row colour, so only the text tells
        // them apart.
        case CellStyle.sNotConnected:
          SetLabels(caption, content, footer, CThemes.getRowColourDkr(lineNumber), 12, FontWeights.Normal);
          break;

        case CellStyle.sConnected:
          SetLabels(caption, content, footer, CThemes.getRowColourDkr(lineNumber), 12, FontWeights.Normal);
          break;
           
        case CellStyle.sOutOfContact:
          SetLabels(caption, content, footer, CThemes.getRowColourError(lineNumber), 12, FontWeights.Normal);
          error = true;
          break;

        case CellStyle.sError:
          SetLabels(caption, content, footer, CThemes.getRowColourError(lineNumber), 12, FontWeights.Normal);
          error = true;
          break;

        // This case and the four after it also repaint the border. The other styles leave the
        // border background as it was.
        case CellStyle.sHover:
          SetLabels(caption, content, footer, CThemes.getRowColourHover(lineNumber), 12, FontWeights.Normal);
          border.Background = CThemes.getRowColourHover(lineNumber);
          break;

        case CellStyle.sSelected:
          SetLabels(caption, content, footer, CThemes.getRowColourOK(lineNumber), 12, FontWeights.Normal);
          border.Background = CThemes.getRowColourOK(lineNumber);
          break;

        case CellStyle.sUnSelected:
          SetLabels(caption, content, footer, CThemes.getRowColour(lineNumber), 12, FontWeights.Normal);
          border.Background = CThemes.getRowColour(lineNumber);
          break;

        case CellStyle.sPending:
          SetLabels(caption, content, footer, CThemes.getRowColourPending(lineNumber), 12, FontWeights.Normal);
          border.Background = CThemes.getRowColourPending(lineNumber);
          break;

        case CellStyle.sPendingError:
          SetLabels(caption, content, footer, CThemes.getRowColourError(lineNumber), 12, FontWeights.Normal);
          border.Background = CThemes.getRowColourError(lineNumber);
          break;

        default:
          SetLabels(caption, content, footer, CThemes.getRowColour(lineNumber), 12, FontWeights.Normal);
          break;
      }

    }
    
    /// <summary>
    /// Null leaves a label unchanged, while an empty string clears it. Unlike SetStyle, no colours
    /// change.
    /// </summary>
    public void SetText(string caption = null, string content = null, string footer = null)  {
      if(caption != null) {
        lblCaption.Text = caption;
      }
      if(content != null) {
        lblContent.Text = content;
      }
      if(footer != null) {
        lblFooter.Text = footer;
      }
    }
    
    /// <summary>
    /// Hover highlighting is off on the overview screen, where the player controls take the mouse.
    /// </summary>
    private void UserControl_MouseEnter(object sender, MouseEventArgs e) {
      if( (groupListType != GroupListType.gltOverview) && (IsEnabled) && (row != null) ) {
        SetStyle(CellStyle.sHover, null, null, null);
      }
    }
    
    private void UserControl_MouseLeave(object sender, MouseEventArgs e)    {
      if( (groupListType != GroupListType.gltOverview) && (IsEnabled) && (row != null) ) {
        SetStyle(CellStyle.sRevert, null, null, null);
      }
    }

    /// <summary>
    /// Each log line is put in front of the text built so far, so lines appear newest first. For
    /// lines A, B, C: "A\n", then "B\nA\n", then "C\nB\nA\n". Nothing opens if group is null or the
    /// file is missing.
    /// </summary>
    private void btnInfo_Click(object sender, RoutedEventArgs e) {
      if(group != null) {
        string filename = group.LogFile();
        if(File.Exists(filename)) {

          string data = "";

          foreach (string line in File.ReadLines(filename))
            data = line + "\n" + data;

          DialogueNotepad dialogue = new DialogueNotepad("Status logs", lblContent.Text.ToString() + " status logs", data);
          dialogue.Owner = Application.Current.MainWindow;
          dialogue.ShowDialog();
        }
      }
    }
    
    private void btnSnaphot_Click(object sender, RoutedEventArgs e) {

      // If the remote viewer manager exists and opens a viewer for this object, no P2P snapshot is
      // tried.
      if (row.owner.owner.m_RSManager != null && row.owner.owner.m_RSManager.RunViewer(objectId))
      return;

      // Falls back to a P2P snapshot found by the player name and server, and warns if it fails.
      if (!Utils.P2PPlayerSnapshot(group.getPlayerName(objectId), group.getPlayerServer(objectId)))
        HintBox.Show("Could not get the player snapshot at this time."
        , "Player snapshot", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// A negative value shows "--", which is how a restored or unknown brightness is drawn. Pending
    /// mode tints both the icon and the label, and any mode other than Auto, Manual or Pending
    /// gives the plain "Brightness" tooltip.
    /// </summary>
    public void setBrightnessControls(int value, PlayerStatusMode mode) {
      lblBrightness.Content = (value >= 0) ? value.ToString() : "--";
      icnBrightness.Foreground = (mode == PlayerStatusMode.Pending) ? CThemes.getTextPendingColour() : CThemes.getTextColour();
      lblBrightness.Foreground = (mode == PlayerStatusMode.Pending) ? CThemes.getTextPendingColour() : CThemes.getTextColour();
      string tooltip = "Brightness";
      if(mode == PlayerStatusMode.Auto)
        tooltip = "Auto brightness";
      if(mode == PlayerStatusMode.Manual)
        tooltip = "Manual brightness";
      if(mode == PlayerStatusMode.Pending)
        tooltip = "Pending brightness";
      btnBrightness.ToolTip = tooltip + " - click to change";
    }

    /// <summary>
    /// Works like setBrightnessControls: a negative value shows "--", Pending tints the icon and
    /// label, and the tooltip follows the mode.
    /// </summary>
    public void setVolumeControls(int value, PlayerStatusMode mode) {
      lblVolume.Content = (value >= 0) ? value.ToString() : "--";
      icnVolume.Foreground = (mode == PlayerStatusMode.Pending) ? CThemes.getTextPendingColour() : CThemes.getTextColour();
      lblVolume.Foreground = (mode == PlayerStatusMode.Pending) ? CThemes.getTextPendingColour() : CThemes.getTextColour();
      btnVolume.ToolTip = (mode == PlayerStatusMode.Auto ? "Auto volume" : "Manual volume") + " - click to change";
      string tooltip = "Volume";
      if(mode == PlayerStatusMode.Auto)
        tooltip = "Auto volume";
      if(mode == PlayerStatusMode.Manual)
        tooltip = "Manual volume";
      if(mode == PlayerStatusMode.Pending)
        tooltip = "Pending volume";
      btnVolume.ToolTip = tooltip + " - click to change";
    }
    
    /// <summary>
    /// The playback enum's int value indexes the icon, state and pending-state tables, so those
    /// tables must follow the enum order. Unknown also shows a separate label.
    /// </summary>
    public void setPlaybackControls(Playback playback, PlayerStatusMode mode) {
      icnPlayback.Content = Utils.PlaybackIcons[(int)playback];
      icnPlayback.Foreground = (mode == PlayerStatusMode.Pending) ? CThemes.getTextPendingColour() : CThemes.getTextColour();
      lblPlaybackUnknown.Visibility = playback == Playback.Unknown ? Visibility.Visible : Visibility.Collapsed;
      lblPlaybackUnknown.Foreground = (mode == PlayerStatusMode.Pending) ? CThemes.getTextPendingColour() : CThemes.getTextColour();
      btnPlayback.ToolTip = (mode == PlayerStatusMode.Pending ? Utils.PlaybackStatesPending[(int)playback] : Utils.PlaybackStates[(int)playback]) + " - click to change";
    }

    private void btnBrightness_Click(object sender, RoutedEventArgs e) {
      
      // The label holds either a number or "--". A failed parse leaves brightnessValue at 0, so
      // the popup then opens at 0.
      int.TryParse((string)lblBrightness.Content, out int brightnessValue);

      // The callback either restores, sending -1 with the restore flag, or applies a value of 0 or
      // more. Both paths mark the live status Pending, redraw it, queue the message and log it,
      // and do nothing if the player cannot be found.
      PlayerControlPopupValue popup = new PlayerControlPopupValue(Application.Current.MainWindow, 
        "Brightness", 0, 100, brightnessValue, (int newValue, bool restore) => {

        if(restore) {
          bool liveMain = true;
          var groupPlayer = row.owner.owner.groups.FindGroupPlayer(objectId, ref liveMain);
          if(groupPlayer != null) {
            groupPlayer.GetLive(liveMain).SetBrightness(-1, PlayerStatusMode.Pending);
            setBrightnessControls(-1, PlayerStatusMode.Pending);
            row.owner.owner.AddPlayerBrightnessControlMessage(objectId, -1, true);
            row.owner.owner.Log(Logger.LOG_GENERIC_INFO, "Player Control: " + row.owner.owner.user.name + " restored player '" + objectId + "' brightness");
          }
        } else if(newValue > -1) { 
          bool liveMain = true;
          var groupPlayer = row.owner.owner.groups.FindGroupPlayer(objectId, ref liveMain);
          if(groupPlayer != null) {
            groupPlayer.GetLive(liveMain).SetBrightness(newValue, PlayerStatusMode.Pending);
            setBrightnessControls(newValue, PlayerStatusMode.Pending);
            row.owner.owner.AddPlayerBrightnessControlMessage(objectId, newValue, false);
            row.owner.owner.Log(Logger.LOG_GENERIC_INFO, "Player Control: " + row.owner.owner.user.name + " changed player '" + objectId + "' brightness to " + newValue.ToString());
          }
        }

      });

      popup.ShowRelativeTo((Button)sender);

    }
    
    private void btnVolume_Click(object sender, RoutedEventArgs e) {
      
      // Same parse rule as brightness: "--" gives a starting value of 0.
      int.TryParse((string)lblVolume.Content, out int volumeValue);

      // Same flow as brightness: restore sends -1 with the restore flag, and any value of 0 or
      // more is sent as a change.
      PlayerControlPopupValue popup = new PlayerControlPopupValue(Application.Current.MainWindow,
        "Volume", 0, 100, volumeValue, (int newValue, bool restore) => {

        if(restore) {
          bool liveMain = true;
          var groupPlayer = row.owner.owner.groups.FindGroupPlayer(objectId, ref liveMain);
          if(groupPlayer != null) {
            groupPlayer.GetLive(liveMain).SetVolume(-1, PlayerStatusMode.Pending);
            setVolumeControls(-1, PlayerStatusMode.Pending);
            row.owner.owner.AddPlayerVolumeControlMessage(objectId, -1, true);
            row.owner.owner.Log(Logger.LOG_GENERIC_INFO, "Player Control: " + row.owner.owner.user.name + " restored player '" + objectId + "' volume");
          }
        } else if(newValue > -1) {
          bool liveMain = true;
          var groupPlayer = row.owner.owner.groups.FindGroupPlayer(objectId, ref liveMain);
          if(groupPlayer != null) {
            groupPlayer.GetLive(liveMain).SetVolume(newValue, PlayerStatusMode.Pending);
            setVolumeControls(newValue, PlayerStatusMode.Pending);
            row.owner.owner.AddPlayerVolumeControlMessage(objectId, newValue, false);
            row.owner.owner.Log(Logger.LOG_GENERIC_INFO, "Player Control: " + row.owner.owner.user.name + " changed player '" + objectId + "' volume to " + newValue.ToString());
          }
        }

      });
      popup.ShowRelativeTo((Button)sender);

    }

    private void btnPlayback_Click(object sender, RoutedEventArgs e) {
      
      int.TryParse((string)lblVolume.Content, out int volumeValue);

      // The chosen playback is saved as Pending on the live status the lookup picks, drawn, queued
      // as a player message and logged.
      PlayerControlPopupPlayback popup = new PlayerControlPopupPlayback(Application.Current.MainWindow,
        (Playback playback) => {

        // Send playback message here
        bool liveMain = true;
        var groupPlayer = row.owner.owner.groups.FindGroupPlayer(objectId, ref liveMain);
        if(groupPlayer != null) {
          groupPlayer.GetLive(liveMain).SetPlayback(playback, PlayerStatusMode.Pending);
          setPlaybackControls(playback, PlayerStatusMode.Pending);
          row.owner.owner.AddPlayerPlaybackControlMessage(objectId, playback);
          row.owner.owner.Log(Logger.LOG_GENERIC_INFO, "Player Control: " + row.owner.owner.user.name + " pressed '"+ Utils.PlaybackName[(int)playback] + "' on player '" + objectId + "'");
        }

      });

      popup.ShowRelativeTo((Button)sender);

    }

    /// <summary>
    /// The sender picks the command. Unknown means the sender matched none of the four buttons, and
    /// then nothing happens.
    /// </summary>
    private void groupPlayback_Click(object sender, RoutedEventArgs e) {
      Playback playback = Playback.Unknown;
      if(sender == btnGroupPlay)
        playback = Playback.Play;
      if(sender == btnGroupRestart)
        playback = Playback.Restart;
      if(sender == btnGroupPause)
        playback = Playback.Pause;
      if(sender == btnGroupStop)
        playback = Playback.Stop;

      if(playback != Playback.Unknown) {
        // Confirm action
        if(HintBox.Show($"{Utils.PlaybackAltName[(int)playback]} playback on all players in the group?",
          Utils.PlaybackName[(int)playback], MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
          // Every player in the group gets Pending on both its main and backup live status,
          // because the group command is not tied to one side.
          foreach(CGroupPlayer groupPlayer in group) {
            groupPlayer.liveMain.SetPlayback(playback, PlayerStatusMode.Pending);
            groupPlayer.liveBackup.SetPlayback(playback, PlayerStatusMode.Pending);
          }
          // The owner refreshes the player controls across the list so each cell shows the new
          // pending state. Then one group-level message is queued.
          row.owner.RefreshPlayerControls();
          row.owner.owner.AddGroupPlaybackControlMessage(group.name, playback);
          row.owner.owner.Log(Logger.LOG_GENERIC_INFO, "Player Control: " + row.owner.owner.user.name + " pressed '" + Utils.PlaybackName[(int)playback] + "' on player '" + objectId + "'");
        }
      }

    }

    /// <summary>
    /// Rebuilds the three player controls from the live status, for use after a status update.
    /// Nothing changes if the player is not found.
    /// </summary>
    public void RefreshPlayerControls() {
      bool liveMain = false;
      var groupPlayer = row.owner.owner.groups.FindGroupPlayer(objectId, ref liveMain);
      if(groupPlayer != null) {
        setBrightnessControls(groupPlayer.GetLive(liveMain).Status.brightness, groupPlayer.GetLive(liveMain).Status.brightnessMode);
        setVolumeControls(groupPlayer.GetLive(liveMain).Status.volume, groupPlayer.GetLive(liveMain).Status.volumeMode);
        setPlaybackControls(groupPlayer.GetLive(liveMain).Status.playback, groupPlayer.GetLive(liveMain).Status.playbackMode);
      }
    }

    /// <summary>
    /// Success hides the icon. Error shows the warning icon and a failure tooltip, and any other
    /// status shows the deploying icon. Only Sent starts the spin and the 30-second timer, while
    /// every other status stops both.
    /// </summary>
    public void RefreshDeployStatus() {
      bool liveMain = false;
      var groupPlayer = row.owner.owner.groups.FindGroupPlayer(objectId, ref liveMain);
      if(groupPlayer != null) {
        var lastDeployStatus = groupPlayer.GetLive(liveMain).Status.lastDeployStatus;
        deployIcon.Visibility = (lastDeployStatus == Acquire.P2P.EditorDeployStatus.Success) ? Visibility.Collapsed : Visibility.Visible;
        deployIcon.ToolTip = (lastDeployStatus == Acquire.P2P.EditorDeployStatus.Error) ? "Last deploy failed. See Point2Point logs." : "Deploying...";
        deployIcon.Foreground = (lastDeployStatus == Acquire.P2P.EditorDeployStatus.Error) ? CThemes.getWarningColour() : CThemes.getTextColour();
        deployIcon.Content = (lastDeployStatus == Acquire.P2P.EditorDeployStatus.Error) ? "\xEA6A" : "\xE895";
        if(lastDeployStatus == Acquire.P2P.EditorDeployStatus.Sent) {
          if(deployIconSpin == null)
            deployIconSpin = (Storyboard)deployIcon.Resources["SpinStoryboard"];
          // Starting the storyboard as controllable lets StopDeployIconSpin stop it later through
          // deployIcon.
          deployIconSpin.Begin(deployIcon, true);
          deployIconSpinTimer.Start();
        } else {
          deployIconSpinTimer.Stop();
          // A null sender only stops the spin and resets the angle, so the icon stays visible for
          // Error and the other non-success states.
          StopDeployIconSpin(null, null);
        }
      }
    }

    /// <summary>
    /// The cast needs deployIcon's RenderTransform to be a RotateTransform. The angle is reset to 0
    /// so a stopped icon is not left tilted.
    /// </summary>
    private void StopDeployIconSpin(object sender, EventArgs e) {
      deployIconSpin?.Stop(deployIcon);
      ((RotateTransform)deployIcon.RenderTransform).Angle = 0;
      // A non-null sender means the timer fired: after 30 seconds of Sent, the timer stops and the
      // icon is hidden.
      if(sender != null) {
        deployIconSpinTimer?.Stop();
        deployIcon.Visibility = Visibility.Collapsed;
      }
    }

  }

}
