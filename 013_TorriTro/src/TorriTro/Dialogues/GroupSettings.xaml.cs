/*
 * Edits one playlist group's settings in a modal window: brightness and volume day/night
 * schedules, seven dark/play slots, network targets with their message presets, previsualisation
 * options and StreamDeck access. The constructor applies licence and admin gating and loads the
 * visualisation, location and overlay values of the matching group. Window_ContentRendered then
 * fills the schedule controls and binds the target combo to a dialog-local list. Dark slots,
 * targets and any pending model import are held in dialog fields until btnOK_Click writes them
 * into playlistGroup.settings and the group. That method may also save the group at once and copy
 * files into the project media folder. The public flags showSaveNowMessage and repopulatePlaylist
 * are set during OK for outside code to check.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Microsoft.Win32;

namespace TorriTro.Dialogues
{
    /// <summary>
    /// Interaction logic for GroupSettings.xaml
    /// </summary>
    public partial class GroupSettings : Window
    {
        /// <summary>
        /// Takes the main window, which supplies licence, user and third-party settings, and the
        /// playlist group being edited. The matching CGroup is looked up by name from the group's
        /// parent and may come back null.
        /// </summary>
        public GroupSettings(AdvancedEditorMainWindow _mainWindow, CPlaylistGroup _playlistGroup)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            m_mainWindow = _mainWindow;
            Title = "Group Settings - " + _playlistGroup.Name;
            // Without a Pro licence, the previs grid, third-party panel and overlay checkbox are
            // disabled and the Pro labels are shown. The third-party panel and its Pro label
            // appear only for admin users.
            lblPrevisPro.Visibility = m_mainWindow.m_licence.IsPro() ? Visibility.Hidden : Visibility.Visible;
            grdPrevisualisation.IsEnabled = m_mainWindow.m_licence.IsPro();
            lblThirdPartyPro.Visibility = !m_mainWindow.m_licence.IsPro() && m_mainWindow.user.isAdmin() ? Visibility.Visible : Visibility.Hidden;
            spThirdParty.IsEnabled = m_mainWindow.m_licence.IsPro();
            spThirdParty.Visibility = m_mainWindow.user.isAdmin() ? Visibility.Visible : Visibility.Hidden;
            // StreamDeck access is read by group name, so the checkbox shows whether that third
            // party may reach this group's data.
            cbStreamDeck.IsChecked = m_mainWindow.thirdPartySettings.AllowedDataAccess(CConfigs.ThirdPartyId.idStreamDeck, _playlistGroup.Name);
            lblShowOverlayControl.Visibility = !m_mainWindow.m_licence.IsPro() ? Visibility.Visible : Visibility.Hidden;
            cbShowOverlayControl.IsEnabled = m_mainWindow.m_licence.IsPro();

            playlistGroup = _playlistGroup;
            // group is null when no group of this name is found in m_groups; every use of group
            // later in this constructor sits inside a null check.
            group = playlistGroup.parent.m_groups.FindGroup(playlistGroup.Name);
            // Offset editors accept -1440 to 1440 and the day/night level editors 0 to 100. The
            // port editor takes the full 0 to 65535 port range, latitude and longitude take their
            // usual bounds, and neNorth takes 0 to 360.
            edBrightnessSunriseOffset.SetRange(-1440, 1440);
            edBrightnessSunsetOffset.SetRange(-1440, 1440);
            edVolumeSunriseOffset.SetRange(-1440, 1440);
            edVolumeSunsetOffset.SetRange(-1440, 1440);
            edDarkSunriseOffset.SetRange(-1440, 1440);
            edDarkSunsetOffset.SetRange(-1440, 1440);
            edBrightnessDay.SetRange(0, 100);
            edBrightnessNight.SetRange(0, 100);
            edVolumeDay.SetRange(0, 100);
            edVolumeNight.SetRange(0, 100);
            edVolumeNight.SetRange(0, 100);
            nePort.SetRange(0, 65535);
            neLatitude.SetRange(-90, 90);
            neLongitude.SetRange(-180, 180);
            neNorth.SetRange(0, 360);

            // Auto is checked as a default here; Window_ContentRendered later sets both radios of
            // each pair from the stored settings.
            rbBrightnessAutoSunriseSunset.IsChecked = true;
            rbVolumeAutoSunriseSunset.IsChecked = true;
            rbDarkAutoSunriseSunset.IsChecked = true;

            // dark holds seven working copies indexed by cbDarkDays.SelectedIndex. They start as
            // fresh objects and are filled from the settings in Window_ContentRendered.
            for (int n = 0; n < 7; ++n)
                dark[n] = new GroupDarkSettings();

            // Targets are passed through the GroupNetworkTargetSettings constructor into a
            // dialog-local list. Adding or removing targets therefore changes only that list until
            // btnOK_Click replaces the group's list.
            foreach (GroupNetworkTargetSettings t in playlistGroup.settings.networkTargetSettings)
            {
                GroupNetworkTargetSettings target = new GroupNetworkTargetSettings(t);
                networkTargetSettings.Add(target);
            }

            if (group != null)
            {
                lblModelName.Content = string.IsNullOrEmpty(group.visualisation.model) ? "None" : Path.GetFileNameWithoutExtension(group.visualisation.model);
                // Stored anti-aliasing levels are strings mapped onto slider positions. FXAA "2",
                // "3", "4" become 1, 2, 3, and MSAA "2", "4", "8" become 1, 2, 3. Any other value,
                // including "1" or empty, puts the slider at 0. btnOK_Click applies the reverse
                // mapping and writes "1" for position 0.
                switch (group.visualisation.fxaaLevel)
                {
                    case "2": sFXAA.Value = 1; break;
                    case "3": sFXAA.Value = 2; break;
                    case "4": sFXAA.Value = 3; break;
                    default: sFXAA.Value = 0; break;
                }
                switch (group.visualisation.msaaLevel)
                {
                    case "2": sMSAA.Value = 1; break;
                    case "4": sMSAA.Value = 2; break;
                    case "8": sMSAA.Value = 3; break;
                    default: sMSAA.Value = 0; break;
                }
                neNorth.SetValue(group.visualisation.north);
                cbShadows.IsChecked = group.visualisation.enableShadows;
                cbGlow.IsChecked = group.visualisation.glow;
                edFloorColour.Text = group.visualisation.floorColour;
                edGridColour.Text = group.visualisation.gridColour;
                cbFloorGrid.IsChecked = group.visualisation.floorGrid;
                // Each combo is filled by Utils.PopulateFileSelectionCombo from its repository
                // folder and the stored path. btnOK_Click treats index 0, or no selection, as an
                // empty choice.
                Utils.PopulateFileSelectionCombo(cbDayDome, CConfigs.acquirePrevisDayDomesRepo, group.visualisation.day.dome);
                Utils.PopulateFileSelectionCombo(cbNightDome, CConfigs.acquirePrevisNightDomesRepo, group.visualisation.night.dome);
                Utils.PopulateFileSelectionCombo(cbClouds, CConfigs.acquirePrevisCloudsRepo, group.visualisation.clouds);
            }

            if (group != null)
            {
                neLatitude.SetValue(group.latitude);
                neLongitude.SetValue(group.longtitude);
                // The overlay controls box shows as checked only with a Pro licence, whatever the
                // stored flag says.
                cbShowOverlayControl.IsChecked = m_mainWindow.m_licence.IsPro() && playlistGroup.settings.cmsShowOverlayControls;
            }
        }

        /// <summary>
        /// Validates the colours and asks for confirmation if previs data changes. It then copies
        /// every tab's control values into playlistGroup.settings and the group, imports model and
        /// previs files, and closes with DialogResult true.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Both colour boxes are checked before anything is written, so an invalid colour
            // leaves the dialog open with all settings untouched.
            if (!Utils.IsValidColour(edFloorColour.Text) || !Utils.IsValidColour(edGridColour.Text))
            {
                HintBox.Show("Colour must be in this RGB format:\n#RRGGBB", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool visualisationSaveRequired = false; ;
            // Index 0, or no selection, gives an empty path. Otherwise the path is the group's
            // visualisation folder, then a per-kind subfolder such as daydome\, then the selected
            // item's text. These paths are compared with the stored ones to detect a change.
            string newDayVis = cbDayDome.SelectedIndex < 1 ? "" : group.visualisation.visualisationFolder + @"daydome\" + cbDayDome.SelectedItem.ToString();
            string newNightVis = cbNightDome.SelectedIndex < 1 ? "" : group.visualisation.visualisationFolder + @"nightdome\" + cbNightDome.SelectedItem.ToString();
            string newCloudsVis = cbClouds.SelectedIndex < 1 ? "" : group.visualisation.visualisationFolder + @"clouds\" + cbClouds.SelectedItem.ToString();
            // A pending model import, or any dome or cloud path that differs from the stored one,
            // counts as a previs change. Declining the prompt returns before any setting is
            // written and keeps the dialog open.
            if (group != null && ((!string.IsNullOrEmpty(modelName) && modelFilesToImport.Count > 0) || newDayVis != group.visualisation.day.dome || newNightVis != group.visualisation.night.dome || newCloudsVis != group.visualisation.clouds))
            {
                if (HintBox.Show("Previs changes require this group's settings to be saved immediately.\n\nContinue?", "Previsualisation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                visualisationSaveRequired = true;
            }

            // Brightness values come straight from the controls, bounded by the editor ranges set
            // in the constructor, with GetValue truncated to int.
            playlistGroup.settings.brightness.dayPartition.dayStart = dayPartitionBrightness.GetDayStart();
            playlistGroup.settings.brightness.dayPartition.dayEnd = dayPartitionBrightness.GetDayEnd();
            playlistGroup.settings.brightness.dayPartition.autoSunriseSunset = rbBrightnessAutoSunriseSunset.IsChecked.Value;
            playlistGroup.settings.brightness.dayPartition.autoSunriseOffset = (int)edBrightnessSunriseOffset.GetValue();
            playlistGroup.settings.brightness.dayPartition.autoSunsetOffset = (int)edBrightnessSunsetOffset.GetValue();
            playlistGroup.settings.brightness.dayBrightness = (int)edBrightnessDay.GetValue();
            playlistGroup.settings.brightness.nightBrightness = (int)edBrightnessNight.GetValue();

            // getDarkSettings first stores the controls into the slot currently shown, so edits to
            // the visible slot are kept before all seven slots are copied into the settings.
            getDarkSettings();
            for (int n = 0; n < 7; ++n)
            {
                playlistGroup.settings.dark[n].dayPartition.dayStart = dark[n].dayPartition.dayStart;
                playlistGroup.settings.dark[n].dayPartition.dayEnd = dark[n].dayPartition.dayEnd;
                playlistGroup.settings.dark[n].dayPartition.autoSunriseSunset = dark[n].dayPartition.autoSunriseSunset;
                playlistGroup.settings.dark[n].dayPartition.autoSunriseOffset = dark[n].dayPartition.autoSunriseOffset;
                playlistGroup.settings.dark[n].dayPartition.autoSunsetOffset = dark[n].dayPartition.autoSunsetOffset;
                playlistGroup.settings.dark[n].dayDark = dark[n].dayDark;
                playlistGroup.settings.dark[n].nightDark = dark[n].nightDark;
            }

            playlistGroup.settings.volume.dayPartition.dayStart = dayPartitionVolume.GetDayStart();
            playlistGroup.settings.volume.dayPartition.dayEnd = dayPartitionVolume.GetDayEnd();
            playlistGroup.settings.volume.dayPartition.autoSunriseSunset = rbVolumeAutoSunriseSunset.IsChecked.Value;
            playlistGroup.settings.volume.dayPartition.autoSunriseOffset = (int)edVolumeSunriseOffset.GetValue();
            playlistGroup.settings.volume.dayPartition.autoSunsetOffset = (int)edVolumeSunsetOffset.GetValue();
            playlistGroup.settings.volume.dayVolume = (int)edVolumeDay.GetValue();
            playlistGroup.settings.volume.nightVolume = (int)edVolumeNight.GetValue();

            // The group's target list is cleared and refilled from the dialog-local list, passing
            // each entry through the GroupNetworkTargetSettings constructor.
            playlistGroup.settings.networkTargetSettings.Clear();
            foreach (GroupNetworkTargetSettings t in networkTargetSettings)
            {
                GroupNetworkTargetSettings target = new GroupNetworkTargetSettings(t);
                playlistGroup.settings.networkTargetSettings.Add(target);
            }

            if (group != null)
            {
                // copiedFiles gathers what was written to the model folder and is handed to
                // Utils.TidyDir together with that folder.
                List<string> copiedFiles = new List<string>();
                // Model import runs only when btnImportModel_Click found an .obj name and queued
                // files. The model path is stored relative to the media root as the visualisation
                // folder, then model\, then modelName.
                if (!string.IsNullOrEmpty(modelName) && modelFilesToImport.Count > 0)
                {
                    string visDir = group.visualisation.visualisationFolder + @"model\";
                    Directory.CreateDirectory(CConfigs.projectMediaRoot + visDir);
                    group.visualisation.model = visDir + modelName;
                    foreach (string filename in modelFilesToImport)
                    {
                        // Zip archives are extracted flat: each entry is written under its file
                        // name only, overwriting existing files. Directory entries, whose Name is
                        // empty, are skipped, and copiedFiles receives the entry name.
                        if (Path.GetExtension(filename).ToLower() == ".zip")
                        {
                            using (ZipArchive archive = ZipFile.OpenRead(filename))
                            {
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {
                                    if (string.IsNullOrEmpty(entry.Name))
                                        continue;
                                    entry.ExtractToFile(CConfigs.projectMediaRoot + visDir + Path.GetFileName(entry.Name), true);
                                    copiedFiles.Add(entry.Name);
                                }
                            }
                        }
                        else
                        {
                            // Other files are copied into the model folder, overwriting any file
                            // of the same name. Here copiedFiles receives the full source path
                            // rather than only the file name.
                            File.Copy(filename, CConfigs.projectMediaRoot + visDir + Path.GetFileName(filename), true);
                            copiedFiles.Add(filename);
                        }
                    }
                    Utils.TidyDir(CConfigs.projectMediaRoot + visDir, copiedFiles);
                    // Emptying the queue ends the pending import once its files are in place.
                    modelFilesToImport.Clear();
                }

                // Reverse of the constructor's mapping: slider positions 1 to 3 write "2", "3",
                // "4" for FXAA and "2", "4", "8" for MSAA, and position 0 writes "1".
                switch (sFXAA.Value)
                {
                    case 1: group.visualisation.fxaaLevel = "2"; break;
                    case 2: group.visualisation.fxaaLevel = "3"; break;
                    case 3: group.visualisation.fxaaLevel = "4"; break;
                    default: group.visualisation.fxaaLevel = "1"; break;
                }
                switch (sMSAA.Value)
                {
                    case 1: group.visualisation.msaaLevel = "2"; break;
                    case 2: group.visualisation.msaaLevel = "4"; break;
                    case 3: group.visualisation.msaaLevel = "8"; break;
                    default: group.visualisation.msaaLevel = "1"; break;
                }
                group.visualisation.north = (int)neNorth.GetValue();
                group.visualisation.enableShadows = cbShadows.IsChecked.GetValueOrDefault();
                group.visualisation.glow = cbGlow.IsChecked.GetValueOrDefault();
                group.visualisation.floorColour = edFloorColour.Text;
                group.visualisation.gridColour = edGridColour.Text;
                group.visualisation.floorGrid = cbFloorGrid.IsChecked.GetValueOrDefault();
                // Each previs asset is imported only when its selection differs from the stored
                // path. importPrevisFile sets the stored path by ref to the project folder plus
                // the file name, so afterwards it equals the path computed at the start of this
                // method.
                if (newDayVis != group.visualisation.day.dome)
                {
                    importPrevisFile(cbDayDome.SelectedIndex < 1 ? "" : cbDayDome.SelectedItem.ToString(), CConfigs.acquirePrevisDayDomesRepo, group.visualisation.visualisationFolder + @"daydome\", ref group.visualisation.day.dome);
                }
                if (newNightVis != group.visualisation.night.dome)
                {
                    importPrevisFile(cbNightDome.SelectedIndex < 1 ? "" : cbNightDome.SelectedItem.ToString(), CConfigs.acquirePrevisNightDomesRepo, group.visualisation.visualisationFolder + @"nightdome\", ref group.visualisation.night.dome);
                }
                if (newCloudsVis != group.visualisation.clouds)
                {
                    importPrevisFile(cbClouds.SelectedIndex < 1 ? "" : cbClouds.SelectedItem.ToString(), CConfigs.acquirePrevisCloudsRepo, group.visualisation.visualisationFolder + @"clouds\", ref group.visualisation.clouds);
                }
                // The immediate save promised by the prompt passes only this group's name to
                // m_groups.save.
                if (visualisationSaveRequired)
                    playlistGroup.parent.m_groups.save(false, true, false, false, new string[] { group.name });
            }

            if (group != null)
            {
                // Latitude and longitude are written without the int cast used for the other
                // numeric editors.
                group.latitude = neLatitude.GetValue();
                group.longtitude = neLongitude.GetValue();
                // repopulatePlaylist is set only when the overlay flag actually changes; the old
                // setting is compared with the checkbox before it is overwritten.
                repopulatePlaylist = playlistGroup.settings.cmsShowOverlayControls != cbShowOverlayControl.IsChecked.Value;
                playlistGroup.settings.cmsShowOverlayControls = cbShowOverlayControl.IsChecked.Value;
                // Access for any project is sampled before and after this group's StreamDeck
                // membership is updated. If adding or removing the group flips that overall
                // answer, showSaveNowMessage is raised.
                bool oldAnyProject = m_mainWindow.thirdPartySettings.AllowedDataAccessAnyProject(CConfigs.ThirdPartyId.idStreamDeck);
                if (cbStreamDeck.IsChecked.Value)
                {
                    m_mainWindow.thirdPartySettings.AddToGroup(group.name, CConfigs.ThirdPartyId.idStreamDeck);
                }
                else
                {
                    m_mainWindow.thirdPartySettings.RemoveFromGroup(group.name, CConfigs.ThirdPartyId.idStreamDeck);
                }
                if (oldAnyProject != m_mainWindow.thirdPartySettings.AllowedDataAccessAnyProject(CConfigs.ThirdPartyId.idStreamDeck))
                    showSaveNowMessage = true;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Runs after the window first renders. It loads the brightness, dark and volume schedules
        /// into their controls, binds the target combo to the local list and selects the first
        /// entry.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            dayPartitionBrightness.SetDayStartEnd(playlistGroup.settings.brightness.dayPartition.dayStart, playlistGroup.settings.brightness.dayPartition.dayEnd);
            rbBrightnessAutoSunriseSunset.IsChecked = playlistGroup.settings.brightness.dayPartition.autoSunriseSunset;
            // Both radios are set from the one stored flag so that exactly one of the pair is
            // checked.
            rbBrightnessManualSunriseSunset.IsChecked = playlistGroup.settings.brightness.dayPartition.autoSunriseSunset == false;
            edBrightnessSunriseOffset.SetValue(playlistGroup.settings.brightness.dayPartition.autoSunriseOffset);
            edBrightnessSunsetOffset.SetValue(playlistGroup.settings.brightness.dayPartition.autoSunsetOffset);
            edBrightnessDay.SetValue(playlistGroup.settings.brightness.dayBrightness);
            edBrightnessNight.SetValue(playlistGroup.settings.brightness.nightBrightness);

            // The settings' seven dark slots are copied field by field into the working array, so
            // slot edits reach the stored objects only through btnOK_Click.
            for (int n = 0; n < 7; ++n)
            {
                dark[n].dayPartition.dayStart = playlistGroup.settings.dark[n].dayPartition.dayStart;
                dark[n].dayPartition.dayEnd = playlistGroup.settings.dark[n].dayPartition.dayEnd;
                dark[n].dayPartition.autoSunriseSunset = playlistGroup.settings.dark[n].dayPartition.autoSunriseSunset;
                dark[n].dayPartition.autoSunriseOffset = playlistGroup.settings.dark[n].dayPartition.autoSunriseOffset;
                dark[n].dayPartition.autoSunsetOffset = playlistGroup.settings.dark[n].dayPartition.autoSunsetOffset;
                dark[n].dayDark = playlistGroup.settings.dark[n].dayDark;
                dark[n].nightDark = playlistGroup.settings.dark[n].nightDark;
            }
            // Selecting slot 0 and calling the handler directly loads that slot into the controls.
            // Because darkDayIndex is still -1, getDarkSettings writes nothing back first.
            cbDarkDays.SelectedIndex = 0;
            cbDarkDays_SelectionChanged(null, null);

            dayPartitionVolume.SetDayStartEnd(playlistGroup.settings.volume.dayPartition.dayStart, playlistGroup.settings.volume.dayPartition.dayEnd);
            rbVolumeAutoSunriseSunset.IsChecked = playlistGroup.settings.volume.dayPartition.autoSunriseSunset;
            rbVolumeManualSunriseSunset.IsChecked = playlistGroup.settings.volume.dayPartition.autoSunriseSunset == false;
            edVolumeSunriseOffset.SetValue(playlistGroup.settings.volume.dayPartition.autoSunriseOffset);
            edVolumeSunsetOffset.SetValue(playlistGroup.settings.volume.dayPartition.autoSunsetOffset);
            edVolumeDay.SetValue(playlistGroup.settings.volume.dayVolume);
            edVolumeNight.SetValue(playlistGroup.settings.volume.nightVolume);

            // ItemsSource is reset to null before rebinding so the combo rebuilds its items from
            // the list. The selection handler is then called directly to fill the target fields
            // and clear ignoreTargetChanges.
            cbTargetNames.ItemsSource = null;
            cbTargetNames.ItemsSource = networkTargetSettings;
            cbTargetNames.SelectedIndex = 0;
            cbTargetNames_SelectionChanged(null, null);

            CheckBox_Checked(null, null);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Shared Checked handler. For whichever Auto radio raised it, the sunrise/sunset offset
        /// fields are enabled when Auto is on, and the manual day partition control when it is off.
        /// A sender matching none of the three Auto radios changes nothing.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == rbBrightnessAutoSunriseSunset)
            {
                bool state = rbBrightnessAutoSunriseSunset.IsChecked.Value;
                lblBrightnessSunriseOffset.IsEnabled = state;
                edBrightnessSunriseOffset.IsEnabled = state;
                lblBrightnessSunsetOffset.IsEnabled = state;
                edBrightnessSunsetOffset.IsEnabled = state;
                dayPartitionBrightness.IsEnabled = state == false;
            }

            if (sender == rbDarkAutoSunriseSunset)
            {
                bool state = rbDarkAutoSunriseSunset.IsChecked.Value;
                lblDarkSunriseOffset.IsEnabled = state;
                edDarkSunriseOffset.IsEnabled = state;
                lblDarkSunsetOffset.IsEnabled = state;
                edDarkSunsetOffset.IsEnabled = state;
                dayPartitionDark.IsEnabled = state == false;
            }

            if (sender == rbVolumeAutoSunriseSunset)
            {
                bool state = rbVolumeAutoSunriseSunset.IsChecked.Value;
                lblVolumeSunriseOffset.IsEnabled = state;
                edVolumeSunriseOffset.IsEnabled = state;
                lblVolumeSunsetOffset.IsEnabled = state;
                edVolumeSunsetOffset.IsEnabled = state;
                dayPartitionVolume.IsEnabled = state == false;
            }
        }

        /// <summary>
        /// Stores the dark controls into the slot currently shown. The play checkboxes are
        /// inverted, so a checked cbPlayDay means dayDark false. With darkDayIndex at -1, before
        /// any slot has been shown, nothing is written.
        /// </summary>
        private void getDarkSettings()
        {
            if (darkDayIndex > -1)
            {
                dark[darkDayIndex].dayPartition.dayStart = dayPartitionDark.GetDayStart();
                dark[darkDayIndex].dayPartition.dayEnd = dayPartitionDark.GetDayEnd();
                dark[darkDayIndex].dayPartition.autoSunriseSunset = rbDarkAutoSunriseSunset.IsChecked.Value;
                dark[darkDayIndex].dayPartition.autoSunriseOffset = (int)edDarkSunriseOffset.GetValue();
                dark[darkDayIndex].dayPartition.autoSunsetOffset = (int)edDarkSunsetOffset.GetValue();
                dark[darkDayIndex].dayDark = !cbPlayDay.IsChecked.Value;
                dark[darkDayIndex].nightDark = !cbPlayNight.IsChecked.Value;
            }
        }

        /// <summary>
        /// Switching slots saves the outgoing slot through getDarkSettings before darkDayIndex
        /// changes, then loads the incoming one. The IsInitialized check skips events raised while
        /// the XAML is still loading.
        /// </summary>
        private void cbDarkDays_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsInitialized)
            {
                getDarkSettings();

                darkDayIndex = cbDarkDays.SelectedIndex;
                dayPartitionDark.SetDayStartEnd(dark[darkDayIndex].dayPartition.dayStart, dark[darkDayIndex].dayPartition.dayEnd);
                rbDarkAutoSunriseSunset.IsChecked = dark[darkDayIndex].dayPartition.autoSunriseSunset;
                rbDarkManualSunriseSunset.IsChecked = dark[darkDayIndex].dayPartition.autoSunriseSunset == false;
                edDarkSunriseOffset.SetValue(dark[darkDayIndex].dayPartition.autoSunriseOffset);
                edDarkSunsetOffset.SetValue(dark[darkDayIndex].dayPartition.autoSunsetOffset);

                cbPlayDay.IsChecked = dark[darkDayIndex].dayDark == false;
                cbPlayNight.IsChecked = dark[darkDayIndex].nightDark == false;
            }
        }

        /// <summary>
        /// Adds a target only when its name is unique regardless of case. isTargetNameUnique shows
        /// the warning itself, so a duplicate just leaves the list unchanged. The new target
        /// becomes the selection after the combo is rebound.
        /// </summary>
        private void OnAddTarget(object sender, RoutedEventArgs e)
        {
            InputBox dlg = new InputBox("Add Network Target", "Enter a new Network Target name");
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog().Value)
            {
                if (isTargetNameUnique(dlg.edInput.Text))
                {
                    GroupNetworkTargetSettings newTarget = new GroupNetworkTargetSettings();
                    newTarget.name = dlg.edInput.Text;
                    networkTargetSettings.Add(newTarget);

                    cbTargetNames.ItemsSource = null;
                    cbTargetNames.ItemsSource = networkTargetSettings;
                    cbTargetNames.SelectedItem = newTarget;
                }
            }
        }

        /// <summary>
        /// A rename must keep the same name or use one no other target has. The combo is rebound
        /// and the old index reselected, because rebinding drops the selection.
        /// </summary>
        private void OnEditTarget(object sender, RoutedEventArgs e)
        {
            GroupNetworkTargetSettings sel = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;
            if (sel != null)
            {
                InputBox dlg = new InputBox("Network Target name", "Edit the Network Target name", sel.name);
                dlg.Owner = Application.Current.MainWindow;
                if (dlg.ShowDialog().Value)
                {
                    if (dlg.edInput.Text == sel.name || isTargetNameUnique(dlg.edInput.Text))
                    {
                        // n is the target's position in the combo, which matches its index in
                        // networkTargetSettings because the combo is bound to that list.
                        int n = cbTargetNames.Items.IndexOf(sel);
                        if (n > -1)
                        {
                            sel.name = dlg.edInput.Text;
                            networkTargetSettings[cbTargetNames.Items.IndexOf(sel)].name = dlg.edInput.Text;
                            cbTargetNames.UpdateLayout();
                            cbTargetNames.ItemsSource = null;
                            cbTargetNames.ItemsSource = networkTargetSettings;
                            cbTargetNames.SelectedIndex = n;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the selected target after confirmation; the prompt warns that playlist network
        /// messages using it stop working. Selection returns to the first target after the combo is
        /// rebound.
        /// </summary>
        private void OnDeleteTarget(object sender, RoutedEventArgs e)
        {
            GroupNetworkTargetSettings sel = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;
            if (sel != null)
            {
                MessageBoxResult result = HintBox.Show("Delete this Network Target?\n\n" + sel.name + "\n\nNOTE - Playlist row Network Messages that use this target will no longer work.", "Delete Network Target", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    int n = cbTargetNames.Items.IndexOf(sel);
                    if (n > -1)
                    {
                        networkTargetSettings.Remove(networkTargetSettings[n]);
                        cbTargetNames.ItemsSource = null;
                        cbTargetNames.ItemsSource = networkTargetSettings;
                        cbTargetNames.SelectedIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the target fields and message list from the selected target, or blanks them when
        /// nothing is selected. ignoreTargetChanges stays true meanwhile, so the TextChanged and
        /// value-changed handlers do not write these values back into the target. Clearing it at
        /// the end is also what first allows edits after Window_ContentRendered.
        /// </summary>
        private void cbTargetNames_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GroupNetworkTargetSettings sel = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;

            ignoreTargetChanges = true;

            tbIPAddress.Text = sel == null ? "" : sel.IPAddress;
            nePort.SetValue(sel == null ? 0 : sel.port);
            rbTCP.IsChecked = sel != null && sel.udp == false;
            rbUDP.IsChecked = sel != null && sel.udp == true;

            // The message list is rebuilt from scratch, so the previously selected value is saved
            // first and restored after the new items are added.
            object savedSelectedItem = lbMessages.SelectedValue;
            lbMessages.Items.Clear();
            if (sel != null)
            {
                foreach (GroupNetworkTargetMessage m in sel.messages)
                {
                    // Each row is a CListItem built from the message name and text and sized from
                    // lbMessages.Width. With a width of 300 it receives 300, 22 and 150.
                    CListItem item = new CListItem(m.name, m.message, (int)lbMessages.Width, 22, (int)lbMessages.Width / 2);
                    lbMessages.Items.Add(item);
                }
                lbMessages.SelectedValue = savedSelectedItem;
            }

            setEnablements();

            ignoreTargetChanges = false;
        }

        /// <summary>
        /// Target fields and buttons are enabled only while a target is selected. The edit and
        /// delete message buttons also need a selected message.
        /// </summary>
        private void setEnablements()
        {
            GroupNetworkTargetSettings sel = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;

            cbTargetNames.IsEnabled = sel != null;

            lblIPAddress.IsEnabled = sel != null;
            tbIPAddress.IsEnabled = sel != null;

            lblPort.IsEnabled = sel != null;
            nePort.IsEnabled = sel != null;

            rbTCP.IsEnabled = sel != null;
            rbUDP.IsEnabled = sel != null;

            lblMessages.IsEnabled = sel != null;
            lbMessages.IsHitTestVisible = sel != null;

            btnEditNetworkTarget.Visibility = sel == null ? Visibility.Hidden : Visibility.Visible;
            btnDeleteNetworkTarget.Visibility = sel == null ? Visibility.Hidden : Visibility.Visible;

            btnAddMessage.Visibility = sel == null ? Visibility.Hidden : Visibility.Visible;
            btnEditMessage.Visibility = sel == null || lbMessages.SelectedItem == null ? Visibility.Hidden : Visibility.Visible;
            btnDeleteMessage.Visibility = sel == null || lbMessages.SelectedItem == null ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Writes the typed text straight into the selected target object, but only while
        /// ignoreTargetChanges is false.
        /// </summary>
        private void tbIPAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!ignoreTargetChanges)
            {
                GroupNetworkTargetSettings sel = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;
                if (sel != null)
                {
                    sel.IPAddress = tbIPAddress.Text;
                }
            }
        }

        /// <summary>
        /// The port is read back through GetValue and truncated to int.
        /// </summary>
        private void nePort_OnValueChanged(double value)
        {
            if (!ignoreTargetChanges)
            {
                GroupNetworkTargetSettings sel = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;
                if (sel != null)
                {
                    sel.port = (int)nePort.GetValue();
                }
            }
        }

        /// <summary>
        /// udp is set from rbUDP's checked state, so it follows whichever radio of the pair ends up
        /// checked.
        /// </summary>
        private void rbTCP_Click(object sender, RoutedEventArgs e)
        {
            if (!ignoreTargetChanges)
            {
                GroupNetworkTargetSettings sel = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;
                if (sel != null)
                {
                    sel.udp = rbUDP.IsChecked.Value;
                }
            }
        }

        /// <summary>
        /// Both names are lower-cased before comparing, so "Stage" and "stage" collide. On a clash
        /// the warning is shown here and false is returned.
        /// </summary>
        private bool isTargetNameUnique(string name)
        {
            foreach (GroupNetworkTargetSettings t in networkTargetSettings)
            {
                if (name.ToLower() == t.name.ToLower())
                {
                    HintBox.Show("This Network Target Name is already being used.\n\n\"" + name + "\"\n\nPlease enter a unique name.", "Invalid Network Target Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Queues every selected file and takes the model name from the first .obj found, checking
        /// files in dialog order. That is either an .obj file itself or the first .obj entry inside
        /// a zip. Once a name is found, later files are only queued. With no .obj anywhere, the
        /// queue and name are reset and an error is shown. Files are copied only in btnOK_Click.
        /// </summary>
        private void btnImportModel_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Select all model files",
                Filter = "All|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                modelFilesToImport.Clear();
                modelName = "";
                foreach (string filename in dlg.FileNames)
                {
                    if (string.IsNullOrEmpty(modelName))
                    {
                        if (Path.GetExtension(filename).ToLower() == ".obj")
                        {
                            modelName = Path.GetFileName(filename);
                        }
                        else if (Path.GetExtension(filename).ToLower() == ".zip")
                        {
                            using (ZipArchive archive = ZipFile.OpenRead(filename))
                            {
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {
                                    if (Path.GetExtension(entry.Name).ToLower() == ".obj")
                                    {
                                        modelName = Path.GetFileName(entry.Name);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    modelFilesToImport.Add(filename);
                }
                if (string.IsNullOrEmpty(modelName))
                {
                    modelName = "";
                    modelFilesToImport.Clear();
                    HintBox.Show("Failed to import. Unknown model type.", "Unknown Model", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // Only the label changes here; the group's model path is set in btnOK_Click.
                    lblModelName.Content = Path.GetFileNameWithoutExtension(modelName);
                }
            }
        }

        /// <summary>
        /// The picker edits a local copy passed by ref, and the text box changes only when the
        /// picker returns true.
        /// </summary>
        private void btnFloorColour_Click(object sender, RoutedEventArgs e)
        {
            string col = edFloorColour.Text;
            if (CColourPicker.Show("Select floor colour", ref col))
                edFloorColour.Text = col;
        }

        /// <summary>
        /// Same pattern as the floor colour: the grid text changes only when the picker returns
        /// true.
        /// </summary>
        private void btnGridColour_Click(object sender, RoutedEventArgs e)
        {
            string col = edGridColour.Text;
            if (CColourPicker.Show("Select grid colour", ref col))
                edGridColour.Text = col;
        }

        /// <summary>
        /// Sets visFile by ref to projectDir + fileName, relative to the media root, or to empty
        /// when fileName is empty. Example: "sky.png" with projectDir "vis\daydome\" gives
        /// "vis\daydome\sky.png". The file is copied from repoDir + fileName only when it is not
        /// already in the project. Copy exceptions are caught and visFile keeps its new value.
        /// Utils.TidyDir then receives the project folder and a list holding only fileName.
        /// </summary>
        private void importPrevisFile(string fileName, string repoDir, string projectDir, ref string visFile)
        {
            visFile = string.IsNullOrEmpty(fileName) ? "" : projectDir + fileName;
            if (!string.IsNullOrEmpty(visFile) && !File.Exists(CConfigs.projectMediaRoot + visFile))
            {
                try
                {
                    Directory.CreateDirectory(CConfigs.projectMediaRoot + projectDir);
                    File.Copy(repoDir + fileName, CConfigs.projectMediaRoot + visFile, true);
                }
                catch
                {
                    // Failed to copy
                }
            }
            Utils.TidyDir(CConfigs.projectMediaRoot + projectDir, new List<string> { fileName });
        }

        /// <summary>
        /// Hides the main window, moves this window off-screen to Left -40000 and removes it from
        /// the taskbar while the modal presets editor runs. Afterwards the media selector is
        /// refreshed and both windows are restored, this one at its saved Left.
        /// </summary>
        private void btnTransitionMediaPresets_Click(object sender, RoutedEventArgs e)
        {
            double oldX = Left;
            Left = -40000;
            m_mainWindow.Hide();
            ShowInTaskbar = false;

            TransitionMediaPresetsEditor dlg = new TransitionMediaPresetsEditor(m_mainWindow, playlistGroup.parent.m_groups, group.name);
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();

            m_mainWindow.PlaylistEditor.mediaSelector.Refresh(false, false);
            m_mainWindow.Show();
            Left = oldX;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// The new message is added to the target only if the edit dialog returns true. Calling the
        /// selection handler then rebuilds the message list to show it.
        /// </summary>
        private void btnAddMessage_Click(object sender, RoutedEventArgs e)
        {
            GroupNetworkTargetSettings gnts = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;
            if (gnts != null)
            {
                GroupNetworkTargetMessage newMsg = new GroupNetworkTargetMessage();
                DialogEditNetworkMessage dlg = new DialogEditNetworkMessage(gnts, newMsg, "Add Network Target Message Preset");
                dlg.Owner = Application.Current.MainWindow;
                if (dlg.ShowDialog().Value)
                {
                    gnts.messages.Add(newMsg);
                    cbTargetNames_SelectionChanged(null, null);
                }
            }
        }

        private void lbMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            setEnablements();
        }

        private void btnEditMessage_Click(object sender, RoutedEventArgs e)
        {
            GroupNetworkTargetSettings gnts = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;
            // The list index is used directly as the index into gnts.messages. This works because
            // cbTargetNames_SelectionChanged rebuilds the list in message order.
            if (gnts != null && lbMessages.SelectedIndex > -1 && lbMessages.SelectedIndex < gnts.messages.Count)
            {
                DialogEditNetworkMessage dlg = new DialogEditNetworkMessage(gnts, gnts.messages[lbMessages.SelectedIndex], "Edit Network Target Message Preset");
                dlg.Owner = Application.Current.MainWindow;
                if (dlg.ShowDialog().Value)
                {
                    cbTargetNames_SelectionChanged(null, null);
                }
            }
        }

        /// <summary>
        /// Double-click reuses the edit path, passing null event args.
        /// </summary>
        private void lbMessages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnEditMessage_Click(sender, null);
        }

        private void btnDeleteMessage_Click(object sender, RoutedEventArgs e)
        {
            GroupNetworkTargetSettings gnts = (GroupNetworkTargetSettings)cbTargetNames.SelectedItem;
            if (gnts != null)
            {

                // The index is bounds-checked against the message count before it is used as a
                // message index.
                int n = lbMessages.SelectedIndex;
                if (n > -1 && n < gnts.messages.Count)
                {
                    MessageBoxResult result = HintBox.Show("Delete this preset?\n\n\"" + gnts.messages[n].name + "\"", "Delete Network Target Message Preset", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        gnts.messages.RemoveAt(n);
                        cbTargetNames_SelectionChanged(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Public flags raised in btnOK_Click: showSaveNowMessage when StreamDeck any-project
        /// access changes, and repopulatePlaylist when the overlay controls setting changes.
        /// </summary>
        public bool showSaveNowMessage;
        public bool repopulatePlaylist;

        /// <summary>
        /// Working copies of the seven dark slots, written back to the settings only in
        /// btnOK_Click.
        /// </summary>
        GroupDarkSettings[] dark = new GroupDarkSettings[7];
        List<GroupNetworkTargetSettings> networkTargetSettings = new List<GroupNetworkTargetSettings>();

        /// <summary>
        /// Slot currently shown in the dark controls. It stays -1 until the first selection change,
        /// so getDarkSettings writes nothing before a slot is loaded.
        /// </summary>
        int darkDayIndex = -1;
        /// <summary>
        /// Starts true so control events raised during setup do not write into a target;
        /// cbTargetNames_SelectionChanged clears it.
        /// </summary>
        bool ignoreTargetChanges = true;

        CPlaylistGroup playlistGroup;
        /// <summary>
        /// Group found by name in the constructor; it is null when absent, and the group-specific
        /// parts of btnOK_Click check for that.
        /// </summary>
        BraraRia.Classes.CGroup group;
        AdvancedEditorMainWindow m_mainWindow;

        /// <summary>
        /// Set by btnImportModel_Click to the .obj file name and the files to copy; both empty
        /// means no model import is pending.
        /// </summary>
        string modelName = "";
        List<string> modelFilesToImport = new List<string>();
    }
}
