/*
 * Edits a single player's layout on two work canvases, one for outputs and slice sources and one
 * for monitors and slice groups, with a side panel of settings that follows the current selection.
 * Initialize wires the canvases to the main window, and it must run before setPlayerData because
 * almost every method dereferences owner. setPlayerData then loads a player, and Populate rebuilds
 * every poly on both canvases from playerData. The canvases report edits through onPolyChanged,
 * which tracks the single selected poly and hands its data to the matching settings panel, and
 * updateControlVisibility then shows only that panel. verify checks IDs, names and bounds before
 * the player is accepted, and HistoryCallback restores an undo step and reselects the first item
 * that changed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using ZenmeLio.Controls.General;
using ZenmeLio.Controls.Polygons;
using ZenmeLio.Controls.Settings;
using ZenmeLio.Data;
using SharedResources;
using ZenmeLio.Controls.WorkCanvas;

namespace ZenmeLio.Editors
{
    public partial class EditorScreen : UserControl
    {
        /// <summary>
        /// Set in Initialize and used for the licence, the live preview, project apps, the zoom
        /// slider, alerts and logging.
        /// </summary>
        public MainWindow owner;
        /// <summary>
        /// The one selected poly across both canvases, or null when nothing is selected. Its
        /// runtime type chooses which settings panel is shown and which slice source is faded.
        /// </summary>
        public UserControl selectedPoly;
        public COverlay overlay;
        public CPlayerData playerData;
        /// <summary>
        /// Copy sources, cleared by Populate unless the caller passes false.
        /// </summary>
        public BraraRia.Configuration.CConfigs.ToCopy toCopy = new BraraRia.Configuration.CConfigs.ToCopy();
        /// <summary>
        /// The constructor registers only the outputs and monitors canvases, so lookups by
        /// CanvasType go through these two entries.
        /// </summary>
        public Dictionary<CanvasType, CWorkCanvas> canvases = new Dictionary<CanvasType, CWorkCanvas>();
        /// <summary>
        /// Chooses which canvas the poly list, the zoom slider range and GetCanvas refer to.
        /// setPlayerData resets it to outputs for each loaded player.
        /// </summary>
        public CanvasType selectedWorkCanvas = CanvasType.ctOverlay;
        /// <summary>
        /// Player-type history that receives this editor; it is reset each time a new player is
        /// loaded.
        /// </summary>
        public CHistory history;

        public EditorScreen()
        {
            // Must run first, because the named canvases and panels used below are created from
            // the XAML here.
            InitializeComponent();

            history = new CHistory(this, CHistory.HistoryType.ctPlayer);

            canvases.Add(CanvasType.ctOutputs, outputsWorkCanvas);
            canvases.Add(CanvasType.ctMonitors, monitorsWorkCanvas);
        }

        public void Initialize(MainWindow _owner)
        {
            owner = _owner;

            // Both canvases get this editor and rectangle bounds, which lets them report poly
            // changes back through onPolyChanged.
            outputsWorkCanvas.Initialize(CanvasType.ctOutputs, owner, this, BoundsStyle.bsRectangle);
            monitorsWorkCanvas.Initialize(CanvasType.ctMonitors, owner, this, BoundsStyle.bsRectangle);

            // Only the outputs canvas's slices toggle is wired, and onToggleSlices forwards its
            // state to both canvases, so this one toggle drives slice display everywhere.
            outputsWorkCanvas.slicesToggle.changedCallback = onToggleSlices;

            // Pro flags are set from the licence before the list is filled from the project apps
            // manager.
            projectAppList.showProFlags(_owner.m_licence.IsPro());
            projectAppList.populate(_owner.projectAppsManager);
        }

        /// <summary>
        /// Passes the same poly to both canvases so that selection is handled across the two
        /// canvases as a unit, then records it as the screen's selection. With the default null,
        /// selectedPoly becomes null.
        /// </summary>
        public void deselectAllPolys(UserControl _selectedPoly = null)
        {
            outputsWorkCanvas.deselectAllPolys(_selectedPoly);
            monitorsWorkCanvas.deselectAllPolys(_selectedPoly);

            selectedPoly = _selectedPoly;
        }

        /// <summary>
        /// Rebuilds both canvases from scratch out of playerData, so playerData and owner must be
        /// set beforehand. Outputs, slice sources, monitors and slice groups are added first, and
        /// only afterwards are controllers, refresh and bounds ordering applied.
        /// </summary>
        public void Populate(bool clearCopySources = true)
        {
            if (clearCopySources)
            {
                toCopy.clear();
            }

            // Old polys are removed and the selection is cleared, so selectedPoly never points at
            // a poly that is no longer on a canvas.
            outputsWorkCanvas.removePolys();
            monitorsWorkCanvas.removePolys();
            selectedPoly = null;

            // Outputs
            foreach (COutputData output in playerData.outputs)
            {
                outputsWorkCanvas.addOutput(output);
            }
            // Slice sources
            foreach (CSliceSourceData sliceSource in playerData.sliceSources)
            {
                outputsWorkCanvas.addSliceSource(sliceSource);
            }
            // Slice sources are shown only when mappingsEnabled is exactly 1; any other value
            // hides them.
            outputsWorkCanvas.showSliceSources(playerData.settings.mappingsEnabled == 1);

            // Monitors
            foreach (CMonitorData monitor in playerData.monitors)
            {
                monitorsWorkCanvas.addMonitor(monitor);
            }

            // SliceGroups
            foreach (CSliceGroupData group in playerData.sliceGroups)
            {
                // The coords mode of the group's first element decides whether the whole group is
                // drawn as freeform or as a regular slice group.
                if (group[0].settings.coordsMode == CConfigs.CoordsMode.cmFreeform)
                {
                    monitorsWorkCanvas.addFreeformSliceGroup(group);
                }
                else
                {
                    monitorsWorkCanvas.addSliceGroup(group);
                }
            }

            // Do all once at end, to group controllers
            outputsWorkCanvas.addControllers();
            monitorsWorkCanvas.addControllers();

            // Init all SliceGroups
            outputsWorkCanvas.refresh();
            monitorsWorkCanvas.refresh();

            // Make sure bounds on bottom
            outputsWorkCanvas.bringPolyBoundsToFront();
            monitorsWorkCanvas.bringPolyBoundsToFront();

            // The alerts list is re-initialised on every rebuild with the current player and
            // licence level.
            alertsList.Initialise(playerData, owner.alertsManager, owner.m_licence.IsPro());

            updateControlVisibility();
            // Both canvases read the outputs canvas's toggle, because it is the only slices toggle
            // that is wired up.
            outputsWorkCanvas.toggleSlices(outputsWorkCanvas.slicesToggle.isSelected());
            monitorsWorkCanvas.toggleSlices(outputsWorkCanvas.slicesToggle.isSelected());
            // The zoom range follows whichever canvas is selected.
            owner.zoomSlider.updateRange(canvases[selectedWorkCanvas]);

            // Live preview is told about new data only when it is showing this player's parent
            // group; the player is identified by its id.
            if (owner.livePreviewManager.groupName == playerData.parentGroup.name)
            {
                owner.livePreviewManager.setDataReady(playerData.settings.id);
            }
        }

        /// <summary>
        /// Brings every side control in line with selectedPoly and selectedWorkCanvas. Call it
        /// after either of them changes.
        /// </summary>
        public void updateControlVisibility()
        {
            // Work canvas 
            outputsWorkCanvas.setSelectedIndicator(playerData.settings.mappingsEnabled == 1, selectedWorkCanvas == CanvasType.ctOutputs
                                                                                             && playerData.settings.mappingsEnabled == 1);
            monitorsWorkCanvas.setSelectedIndicator(playerData.settings.mappingsEnabled == 1, selectedWorkCanvas == CanvasType.ctMonitors);

            // Settings options
            bool openClosed = playerSettings.OpenClose(selectedPoly == null);
            // Each of the four panels is visible only when selectedPoly has its type. A null
            // selection collapses all of them; both regular and freeform slice groups share one
            // panel.
            outputSettings.Visibility = selectedPoly != null && selectedPoly is COutputPoly
                ? Visibility.Visible
                : Visibility.Collapsed;
            sliceGroupSettings.Visibility = selectedPoly != null && (selectedPoly is CSliceGroupPoly || selectedPoly is CSliceGroupFreeformPoly)
                ? Visibility.Visible
                : Visibility.Collapsed;
            monitorSettings.Visibility = selectedPoly != null && selectedPoly is CMonitorPoly
                ? Visibility.Visible
                : Visibility.Collapsed;
            sliceSourceSettings.Visibility = selectedPoly != null && selectedPoly is CSliceSourcePoly
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Make sure correct slices are faded 
            CSliceSourceData sliceSource = null;
            if (selectedPoly is CSliceSourcePoly)
            {
                sliceSource = (selectedPoly as CSliceSourcePoly).getSliceSourceData();
            }
            if (selectedPoly is CSliceGroupPoly)
            {
                sliceSource = (selectedPoly as CSliceGroupPoly).getSliceGroupData()[0].sliceSource;
            }
            if (selectedPoly is CSliceGroupFreeformPoly)
            {
                sliceSource = (selectedPoly as CSliceGroupFreeformPoly).getSliceGroupData()[0].sliceSource;
            }


            // The same source is passed to both canvases, so fading stays consistent across them.
            outputsWorkCanvas.setSlicesFade(sliceSource);
            monitorsWorkCanvas.setSlicesFade(sliceSource);

            // Poly list
            polyListSelector.populate(canvases[selectedWorkCanvas]);
            polyListSelector.IsEnabled = true;

            // Menu buttons
            menuButtons.update(this);

            // Reset control scroll
            if (openClosed)
            {
                scrollerOptions.ScrollToTop();
            }

            // Project apps
            projectAppList.Visibility = playerSettings.isOpen()
                && owner.projectAppsManager.ProjectHasApps()
                ? Visibility.Visible
                : Visibility.Collapsed;



            // Handle live preview related things
            if (selectedWorkCanvas == CanvasType.ctOutputs && owner.livePreviewManager.active)
            {
                setOutputEnablementFromLivePreview();
            }
        }
        /// <summary>
        /// Here slices is true when the slices toggle is off. Output polys stay interactive only
        /// when the toggle is off and preview is inactive, so turning the toggle on makes them
        /// non-interactive whatever the preview state. The selection, the poly list and the context
        /// menu are locked only when the toggle is off and preview is active.
        /// </summary>
        public void setOutputEnablementFromLivePreview()
        {
            CWorkCanvas canvas = canvases[CanvasType.ctOutputs];
            bool preview = owner.livePreviewManager.active;
            bool slices = !outputsWorkCanvas.slicesToggle.isSelected();
            if (slices && preview)
            {
                // Clearing the selection first prevents a selected output from staying editable
                // once its polys become non-interactive.
                canvas.deselectAllPolys();
            }
            foreach (UserControl poly in canvas.getPolyList())
            {
                if (poly is COutputPoly)
                {
                    (poly as COutputPoly).setInteractive(slices && !preview, false);
                }
            }

            polyListSelector.setEnabled(!(slices && preview), (slices && preview) ? "(Disabled in Preview)" : "");

            // Disables the right-click menu on the canvas inside the outputs work canvas, using
            // the same condition as the poly list.
            canvas.canvas.ContextMenu.IsEnabled = !(slices && preview);
        }


        /// <summary>
        /// Loads a player in a fixed order: project apps, outputs canvas, settings panel, rebuild,
        /// monitor prompts, mappings layout, and finally a history reset so that undo cannot step
        /// back into the previous player.
        /// </summary>
        public void setPlayerData(CPlayerData _playerData)
        {
            playerData = _playerData;
            projectAppList.setPlayer(playerData.settings.id);
            selectedWorkCanvas = CanvasType.ctOutputs;

            playerSettings.setPlayerData(this, playerData);

            Populate();
            foreach (CSliceGroupData group in playerData.sliceGroups)
            {
                // -1 means no monitor has been offered yet, so moveSliceGroupPolyToMonitor can
                // prompt again for any monitor.
                group.lastAskedMonitor = -1;
            }

            // Lays out the rows for this player's mappings state and zooms the outputs to fit.
            enableMappings(playerData.settings.mappingsEnabled == 1, true);

            history.reset();
            menuButtons.update(this);
        }

        /// <summary>
        /// Returns true only when continueAnyway is set and the user answers Yes. The OK-only form
        /// always returns false.
        /// </summary>
        public bool showWarning(string warning, string caption, bool continueAnyway)
        {
            if (continueAnyway)
            {
                if (HintBox.Show(warning, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    == MessageBoxResult.Yes)
                {
                    return true;
                }
            }
            else
            {
                HintBox.Show(warning, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }

        /// <summary>
        /// Runs its checks in order and returns false at the first one that fails. The ID checks
        /// can auto-generate a new ID, but they still return false so that the next call rechecks
        /// it. The area and no-outputs checks let the user continue anyway. Passing all checks also
        /// handles the one-time new-player registration.
        /// </summary>
        public bool verify()
        {
            // Player ID check
            if (playerData.parentGroup.parentData.playerIdInUse(playerData))
            {
                if (showWarning("Please select a unique player ID.\n\nAuto-generate new ID now?", "ID Already Used",
                                            true))
                {
                    // The new ID is written into the settings and pushed back to the controls so
                    // the panel shows it.
                    playerData.settings.id = playerData.parentGroup.parentData.UniquePlayerId();
                    playerSettings.playerDataToControls();
                }
                return false;
            }

            // Player backup ID check
            if (playerData.settings.backupEnabled && playerData.parentGroup.parentData.playerIdInUse(playerData, true))
            {
                if (showWarning("Please select a unique player backup ID.\n\nAuto-generate new ID now?", "Backup ID Already Used",
                                            true))
                {
                    // The backup ID is generated with the player's main ID passed in.
                    playerData.settings.backupId = playerData.parentGroup.parentData.UniquePlayerId(playerData.settings.id);
                    playerSettings.playerDataToControls();
                }
                return false;
            }

            // Player ID numeric check
            if (!BraraRia.Utils.isNumeric(playerData.settings.id))
            {
                if (showWarning("Please make player ID is numeric.\n\nAuto-generate new ID now?", "ID Must Be Numeric",
                                            true))
                {
                    playerData.settings.id = playerData.parentGroup.parentData.UniquePlayerId();
                    playerSettings.playerDataToControls();
                }
                return false;
            }

            // Player backup ID numeric check
            if (playerData.settings.backupEnabled && !BraraRia.Utils.isNumeric(playerData.settings.backupId))
            {
                if (showWarning("Please make player backup ID is numeric.\n\nAuto-generate new ID now?", "Backup ID Must Be Numeric",
                                            true))
                {
                    playerData.settings.backupId = playerData.parentGroup.parentData.UniquePlayerId(playerData.settings.id);
                    playerSettings.playerDataToControls();
                }
                return false;
            }

            // Output area too large check
            Bounds bounds = outputsWorkCanvas.getBounds();
            // Either dimension over the limit triggers the warning. The message rounds each
            // dimension, so a width of 5000.4 is shown as 5000.
            if (bounds.width() > BraraRia.Configuration.CConfigs.MaxEngineCanvasSize
                || bounds.height() > BraraRia.Configuration.CConfigs.MaxEngineCanvasSize)
            {
                if (!showWarning("The maximum width or height of the area bounding all " + Strings.OutputsL + " is "
                    + BraraRia.Configuration.CConfigs.MaxEngineCanvasSize.ToString()
                    + "\n\nThe current bounding area is " + Math.Round(bounds.width()).ToString()
                    + "x" + Math.Round(bounds.height()).ToString()
                    + "\n\nThese " + Strings.OutputsL + " will not be displayed correctly in the player.\n\n"
                    + "Continue anyway?", Strings.Outputs + " Area Too Large", true))
                {
                    return false;
                }
            }

            // Monitors area too large check
            bounds = monitorsWorkCanvas.getBounds(false, true);
            if (bounds.width() > BraraRia.Configuration.CConfigs.MaxEngineCanvasSize
                || bounds.height() > BraraRia.Configuration.CConfigs.MaxEngineCanvasSize)
            {
                if (!showWarning("The maximum width or height of the area bounding all Monitors is "
                    + BraraRia.Configuration.CConfigs.MaxEngineCanvasSize.ToString()
                    + "\n\nThe current bounding area is " + Math.Round(bounds.width()).ToString()
                    + "x" + Math.Round(bounds.height()).ToString()
                    + "\n\nThese Monitors will not be displayed correctly in the player.\n\n"
                    + "Continue anyway?", "Monitors Area Too Large", true))
                {
                    return false;
                }
                // Only this check logs the user's choice to continue.
                owner.logger.Log(Logger.LOG_GENERIC_INFO, "Warned " + owner.user.displayName()
                    + " tha monitor areas too large. They confirmed to continue anyway.");
            }

            // No outputs check
            if (playerData.outputs.Count == 0 && !showWarning("This player has no " + Strings.OutputsL + ".\n\n"
                + "Continue anyway?", "No " + Strings.Outputs, true))
            {
                return false;
            }

            // Ouput namereuse and empty names check 
            foreach (COutputData output in playerData.outputs)
            {
                // A non-null result from the lookup by name, given the output itself, is treated
                // as a duplicate. The first output that fails either check ends verify.
                if (playerData.GetOutput(output.settings.name, output) != null)
                {
                    showWarning("The following " + Strings.OutputL + " name has been used more than once:\n\n"
                        + output.settings.name + "\n\n"
                        + "Make sure all " + Strings.OutputL + " names are unique to this player.",
                        Strings.Output + " Name Already Used", false);
                    return false;
                }
                if (string.IsNullOrEmpty(output.settings.name))
                {
                    showWarning("All " + Strings.OutputsL + " must be named, and that name must be unique to this player.",
                        Strings.Output + " Not Named", false);
                    return false;
                }
            }

            // Slice source namereuse
            foreach (CSliceSourceData slice in playerData.sliceSources)
            {
                // Slice names are checked only for reuse; unlike outputs, an empty slice name is
                // not rejected here.
                if (playerData.GetSliceSource(slice.settings.name, slice) != null)
                {
                    showWarning("The following slice name has been used more than once:\n\n"
                        + slice.settings.name + "\n\n"
                        + "Make sure all slice names are unique to this player.",
                        "Slice Name Already Used", false);
                    return false;
                }
            }

            // Runs once per new player, and only after every check above has passed, because
            // cmsIsNew is cleared whether or not registration happened.
            if (playerData.settings.cmsIsNew)
            {
                // Legacy registration needs tcp, a legacy point-to-point that is available while
                // the advanced one is not, and the project flag for adding players. The backup is
                // registered as a separate call.
                if (playerData.parentGroup.parentData.tcp && !owner.point2Point.isAdvancedAvailable && owner.point2Point.isLegacyAvailable
                    && playerData.parentGroup.parentData.cmsAddPlayersToOldP2P)
                {
                    owner.point2Point.Legacy_AddPlayer(playerData, false);
                    if (playerData.settings.backupEnabled)
                    {
                        owner.point2Point.Legacy_AddPlayer(playerData, true);
                    }
                }
                playerData.settings.cmsIsNew = false;
            }

            return true;
        }

        /// <summary>
        /// Shows or hides the monitors canvas and the slice controls, and switches slice display
        /// off on both canvases. Star heights are proportional. With ActualHeight 600, showing
        /// gives rows of 300*, 8* and 300*, with the last row at least 200 pixels. Hiding gives
        /// 300*, 0 and 0, so the outputs row takes all the space.
        /// </summary>
        public void enableMappings(bool show, bool zoomOutputsToFit)
        {
            // Show slice source panel
            outputsWorkCanvas.showToggleSlices(show);
            outputsWorkCanvas.toggleSlices(false);
            monitorsWorkCanvas.toggleSlices(false);

            // Show monitor work canvas
            double height = grid.ActualHeight / 2;
            grid.RowDefinitions[0].Height = new GridLength(height, GridUnitType.Star);
            grid.RowDefinitions[1].Height = new GridLength(show ? 8 : 0, GridUnitType.Star);
            workCanvasSplitter.IsEnabled = show;
            grid.RowDefinitions[2].Height = new GridLength(show ? height : 0, GridUnitType.Star);
            grid.RowDefinitions[2].MinHeight = show ? 200 : 0;

            // Outputs zoom-out in case slivers still on there
            if (zoomOutputsToFit)
            {
                // The outputs zoom is refit only on request, while the monitors canvas is refit
                // whenever it is shown.
                outputsWorkCanvas.zoomToFitOnNextChange();
            }
            if (show)
            {
                monitorsWorkCanvas.zoomToFitOnNextChange();
            }

            outputsWorkCanvas.showSliceSources(show);

            // Mappings cross-tab handling
            if (!show && selectedWorkCanvas == CanvasType.ctMonitors)
            {
                selectedWorkCanvas = CanvasType.ctOutputs;
                owner.zoomSlider.updateRange(canvases[selectedWorkCanvas]);
                updateControlVisibility();
            }
        }

        /// <summary>
        /// Called by the outputs canvas's slices toggle, and applies its state to both canvases.
        /// </summary>
        public void onToggleSlices(bool selected)
        {
            outputsWorkCanvas.toggleSlices(selected);
            monitorsWorkCanvas.toggleSlices(selected);
        }

        /// <summary>
        /// After a slice group is moved, offers to make it relative to the monitor under it.
        /// isLocked starts true, so non-slice-group polys and locked groups are skipped.
        /// </summary>
        public void moveSliceGroupPolyToMonitor(UserControl poly, Point monitorOrigin)
        {
            bool isLocked = true;
            if (poly is CSliceGroupPoly)
            {
                isLocked = (poly as CSliceGroupPoly).getLocked();
            }
            if (poly is CSliceGroupFreeformPoly)
            {
                isLocked = (poly as CSliceGroupFreeformPoly).getLocked();
            }

            if (!isLocked)
            {
                int monitorOnPoly = -1;
                int lastAskedMonitor = -1;
                int settingsMonitor = -1;

                if (poly is CSliceGroupPoly)
                {
                    monitorOnPoly = playerData.monitorNumberAtPolygon((poly as CSliceGroupPoly).getSliceGroupData().canvasPolygon(monitorOrigin));
                    lastAskedMonitor = (poly as CSliceGroupPoly).getSliceGroupData().lastAskedMonitor;
                    settingsMonitor = (poly as CSliceGroupPoly).getSliceGroupData().settings.monitor;
                }
                if (poly is CSliceGroupFreeformPoly)
                {
                    monitorOnPoly = playerData.monitorNumberAtPolygon((poly as CSliceGroupFreeformPoly).getSliceGroupData().canvasPolygon(monitorOrigin));
                    lastAskedMonitor = (poly as CSliceGroupFreeformPoly).getSliceGroupData().lastAskedMonitor;
                    settingsMonitor = (poly as CSliceGroupFreeformPoly).getSliceGroupData().settings.monitor;
                }

                // Prompts only when a monitor was found and it differs from both the last one
                // offered and the current setting. lastAskedMonitor is stored before the dialog,
                // so answering No is not asked again until the group lands on another monitor.
                if (monitorOnPoly > -1 && monitorOnPoly != lastAskedMonitor && monitorOnPoly != settingsMonitor)
                {
                    if (poly is CSliceGroupPoly)
                    {
                        (poly as CSliceGroupPoly).getSliceGroupData().lastAskedMonitor = monitorOnPoly;
                    }
                    if (poly is CSliceGroupFreeformPoly)
                    {
                        (poly as CSliceGroupFreeformPoly).getSliceGroupData().lastAskedMonitor = monitorOnPoly;
                    }

                    // Monitor numbers are zero-based here but shown one-based, so index 0 appears
                    // as monitor 1.
                    if (HintBox.Show("Would you like to make this slice relative to monitor " + (monitorOnPoly + 1).ToString() + "?",
                                           "Change Slice Monitor", MessageBoxButton.YesNo, MessageBoxImage.Question)
                                                                                                   == MessageBoxResult.Yes)
                    {
                        (poly as CSliceGroupPoly)?.switchMonitor(monitorOnPoly);
                        (poly as CSliceGroupFreeformPoly)?.switchMonitor(monitorOnPoly);
                    }
                }
            }
        }

        /// <summary>
        /// Called by the canvases when a poly changes. Selection state is read only from BasePoly
        /// or BaseFreeformPoly, and any other type counts as unselected. Live preview is flagged on
        /// every change.
        /// </summary>
        public void onPolyChanged(CanvasType canvasType, UserControl _poly)
        {
            bool selected = false;
            if (_poly is BasePoly)
            {
                selected = (_poly as BasePoly).getSelected();
            }
            if (_poly is BaseFreeformPoly)
            {
                selected = (_poly as BaseFreeformPoly).getSelected();
            }

            if (owner.livePreviewManager.groupName == playerData.parentGroup.name)
            {
                owner.livePreviewManager.setDataReady(playerData.settings.id);
            }

            if (selected)
            {
                // Only a newly selected poly causes the other polys to be deselected and the
                // canvas and panels to switch.
                if (_poly != selectedPoly)
                {
                    selectedPoly = _poly;
                    deselectAllPolys(_poly);

                    SetCanvas(canvasType);
                    updateControlVisibility();
                }

                // The settings panel is refilled on every change of a selected poly, even when it
                // was already selected, so the panel reflects edits made on the canvas.
                if (selectedPoly is COutputPoly)
                    outputSettings.setOutputData(this, (selectedPoly as COutputPoly).getOutputData(),
                                                 selectedPoly as COutputPoly);
                if (selectedPoly is CMonitorPoly)
                    monitorSettings.setMonitorData(this, (selectedPoly as CMonitorPoly).getMonitorData(),
                                                   selectedPoly as CMonitorPoly);
                if (selectedPoly is CSliceSourcePoly)
                    sliceSourceSettings.setSliceSourceData(this, (selectedPoly as CSliceSourcePoly).getSliceSourceData(),
                                                   selectedPoly as CSliceSourcePoly);
                if (selectedPoly is CSliceGroupPoly)
                    sliceGroupSettings.setSliceGroupData(this, (selectedPoly as CSliceGroupPoly).getSliceGroupData(),
                                                   selectedPoly as CSliceGroupPoly);
                if (selectedPoly is CSliceGroupFreeformPoly)
                    sliceGroupSettings.setSliceGroupData(this, (selectedPoly as CSliceGroupFreeformPoly).getSliceGroupData(),
                                                   selectedPoly as CSliceGroupFreeformPoly);

                menuButtons.update(this);
            }
        }

        public CWorkCanvas GetCanvas()
        {
            // Looks up the canvas chosen by selectedWorkCanvas in canvases.
            return canvases[selectedWorkCanvas];
        }
        public void SetCanvas(CanvasType type)
        {
            // Only sets the field; callers such as onPolyChanged refresh the panels afterwards.
            selectedWorkCanvas = type;
        }

        public void HistoryCallback(COverlay overlayHistory)
        {                
        }

        /// <summary>
        /// Function to be called back by history system when a history step is to be replicated from history to the actual
        /// displayed player data
        /// </summary>
        /// <param name="playerHistory">The player data to be replicated from</param>
        public void HistoryCallback(CPlayerData playerHistory)
        {
            // Captured before the copy so that a change in mappings can be detected after it.
            int oldMappingsState = playerData.settings.mappingsEnabled;

            // Find the begginning of any differences between history and current, for where to select polys from
            bool playerDiff = playerData.settings.serialize() != playerHistory.settings.serialize();
            // Each index is the first position present in both lists whose settings differ. Items
            // beyond the history's count are never compared, so with three current outputs, two in
            // history and the first two equal, the index stays -1.
            int firstDiffOutput = -1;
            int cnt = 0;
            foreach (COutputData output in playerData.outputs)
            {
                if (cnt < playerHistory.outputs.Count)
                {
                    if (output.settings.serialize()
                          != playerHistory.outputs[cnt].settings.serialize())
                    {
                        firstDiffOutput = cnt;
                        break;
                    }
                }
                cnt++;
            }
            int firstDiffSliceSource = -1;
            cnt = 0;
            foreach (CSliceSourceData sliceSource in playerData.sliceSources)
            {
                if (cnt < playerHistory.sliceSources.Count)
                {
                    if (sliceSource.settings.serialize()
                          != playerHistory.sliceSources[cnt].settings.serialize())
                    {
                        firstDiffSliceSource = cnt;
                        break;
                    }
                }
                cnt++;
            }
            int firstDiffMonitor = -1;
            cnt = 0;
            foreach (CMonitorData monitor in playerData.monitors)
            {
                if (cnt < playerHistory.monitors.Count)
                {
                    if (monitor.settings.serialize()
                          != playerHistory.monitors[cnt].settings.serialize())
                    {
                        firstDiffMonitor = cnt;
                        break;
                    }
                }
                cnt++;
            }
            int firstDiffSliceGroup = -1;
            cnt = 0;
            foreach (CSliceGroupData sliceGroup in playerData.sliceGroups)
            {
                if (cnt < playerHistory.sliceGroups.Count)
                {
                    // A slice group differs when either its own settings or its first element's
                    // settings differ.
                    if (sliceGroup.settings.serialize()
                                != playerHistory.sliceGroups[cnt].settings.serialize()
                          || sliceGroup[0].settings.serialize()
                                != playerHistory.sliceGroups[cnt][0].settings.serialize())
                    {
                        firstDiffSliceGroup = cnt;
                        break;
                    }
                }
                cnt++;
            }

            // Copy history to player list and repopulate
            playerData.copy(playerHistory);
            Populate();
            playerSettings.playerDataToControls();

            // Select polys
            if (!playerDiff)
            {
                if (firstDiffOutput > -1)
                {
                    outputsWorkCanvas.toggleSlices(false);
                    monitorsWorkCanvas.toggleSlices(false);
                    outputsWorkCanvas.selectOutput(firstDiffOutput);
                }
                else if (firstDiffSliceSource > -1)
                {
                    outputsWorkCanvas.toggleSlices(true);
                    monitorsWorkCanvas.toggleSlices(true);
                    outputsWorkCanvas.selectSliceSource(firstDiffSliceSource);
                }
                else if (firstDiffMonitor > -1)
                {
                    outputsWorkCanvas.toggleSlices(false);
                    monitorsWorkCanvas.toggleSlices(false);
                    monitorsWorkCanvas.selectMonitor(firstDiffMonitor);
                }
                else if (firstDiffSliceGroup > -1)
                {
                    outputsWorkCanvas.toggleSlices(true);
                    monitorsWorkCanvas.toggleSlices(true);
                    monitorsWorkCanvas.selectSliceGroup(firstDiffSliceGroup);
                }
            }

            // Set toggle-able sliver panel state, must happen after populate, because itemsControl gets lost in repopulate
            if (oldMappingsState != playerData.settings.mappingsEnabled)
            {
                // The outputs zoom is kept, not refit, when undo changes the mappings state.
                enableMappings(playerData.settings.mappingsEnabled == 1, false);
            }
        }

        public void themeChanged()
        {
            // A hidden screen keeps its polys until its next Populate.
            if (IsVisible)
            {
                Populate();
            }
        }

        /// <summary>
        /// Gets the ID of the player currently open for editing, or an empty string if none
        /// </summary>
        public string getEditingPlayerID()
        {
            // Any value other than Visible, whether Hidden or Collapsed, returns the empty string.
            if (Visibility != Visibility.Visible)
            {
                return "";
            }
            return playerData.settings.id;
        }
    }
}
