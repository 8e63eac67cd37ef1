/*
 * Keeps a WPF settings panel in step with one slice group. setSliceGroupData binds the editor
 * screen, the group data and its canvas polygon, then sliceDataToControls fills the numeric
 * editors while ignoreChanges blocks write-back. User edits come back through controlsToSliceData,
 * which fires on focus loss, Enter, spinner clicks and checkbox clicks. It writes rotation,
 * monitor, size, alpha, position and vertices into the data, repositions the polygon and adds a
 * history step. Per-slice values are read from and written to the group's first slice, while
 * rotate, monitor and offsets sit on the group's own settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Acquire;
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Controls.Polygons;
using ZenmeLio.Data;
using ZenmeLio.Editors;

namespace ZenmeLio.Controls.Settings
{
	public partial class SliceSettingsControl: UserControl
	{
		EditorScreen? editorScreen        = null;
		CSliceGroupData? sliceGroupData   = null;
		/// <summary>
		/// Set while code fills the controls, so the change handlers don't write half-updated
		/// values back into the data. Both controlsToSliceData and cbMode_SelectionChanged check
		/// it.
		/// </summary>
		bool ignoreChanges                = false;
		/// <summary>
		/// The group's canvas polygon, which may be a rect or a freeform type. switchCoordsMode
		/// replaces it when the mode changes.
		/// </summary>
		UserControl? poly = null;

		public SliceSettingsControl()
		{
			ignoreChanges = true;
			InitializeComponent();
			neDestX      .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neDestY      .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neDestWidth  .SetRange(  CConfigs.PolyMinSize,  CConfigs.PolyMaxSize );
			neDestHeight .SetRange(  CConfigs.PolyMinSize,  CConfigs.PolyMaxSize );
			neV0X        .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neV0Y        .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neV1X        .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neV1Y        .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neV2X        .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neV2Y        .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neV3X        .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neV3Y        .SetRange(   CConfigs.PolyMinPos,   CConfigs.PolyMaxPos );
			neRotate     .SetRange(   0.0    ,   360.0                          );
			neAlpha      .SetRange(   0.0    ,   100.0                          );
			// The upper bound here is only provisional. setSliceGroupData narrows it to the
			// player's real monitor count.
			neMonitor    .SetRange(   1.0    ,   999.0                          );
			ignoreChanges = false;
		}
		public void setSliceGroupData( EditorScreen _editorScreen, CSliceGroupData _sliceGroupData, UserControl? _poly )
		{
			editorScreen   = _editorScreen;
			sliceGroupData = _sliceGroupData;
			poly           = _poly;
			lblMonitor.Visibility = editorScreen.playerData.monitors.Count > 0 ? Visibility.Visible : Visibility.Hidden;
			neMonitor .Visibility = editorScreen.playerData.monitors.Count > 0 ? Visibility.Visible : Visibility.Hidden;
			// Monitors are shown 1-based: with three monitors the range is 1..3, while the stored
			// index is 0..2.
			neMonitor .SetRange( 1.0, editorScreen.playerData.monitors.Count );
			sliceDataToControls();
			// For a locked group the whole panel is disabled, so user input can't reach the commit
			// handlers.
			IsEnabled    = !sliceGroupData.settings.cmsLocked;
		}

		public void sliceDataToControls()
		{
			if( sliceGroupData != null )
			{
				ignoreChanges = true;
				// The combo index is cast straight from the enum, so the combo's item order must
				// match CoordsMode.
				cbMode.SelectedIndex       = (int)sliceGroupData[0].settings.coordsMode;
				// At most one set of panels is visible: the rect panels for cmRect and the
				// freeform panels for cmFreeform.
				spRectModeLabels.  Visibility = sliceGroupData[0].settings.coordsMode == CConfigs.CoordsMode.cmRect     ? Visibility.Visible : Visibility.Collapsed;
				spRectModeControls.Visibility = spRectModeLabels.Visibility;
				spFreeformModeLabels.  Visibility = sliceGroupData[0].settings.coordsMode == CConfigs.CoordsMode.cmFreeform ? Visibility.Visible : Visibility.Collapsed;
				spFreeformModeControls.Visibility = spFreeformModeLabels.Visibility;
				cbPerspective        .IsChecked   = sliceGroupData[0].settings.perspectiveCorrection;
				neRotate             .SetValue( sliceGroupData.settings.rotate );
				// Stored 0-based and shown 1-based, matching the range set in setSliceGroupData.
				neMonitor            .SetValue( sliceGroupData.settings.monitor + 1 );
				// Rotation is only offered in rect mode.
				neRotate.Visibility  = sliceGroupData[0].settings.coordsMode == CConfigs.CoordsMode.cmRect ? Visibility.Visible : Visibility.Collapsed;
				lblRotate.Visibility = neRotate.Visibility;
				neDestWidth          .SetValue(sliceGroupData[0].settings.destW);
				neDestHeight         .SetValue(sliceGroupData[0].settings.destH);
				// Alpha is stored as 0..1 and shown as a percentage, so 0.25 shows as 25.
				neAlpha              .SetValue(sliceGroupData[0].settings.alpha * 100.0);
				lblSourceName.  Content =   sliceGroupData[0].sliceSource.settings.name;
				rctColour.      Fill    =   CConfigs.sliceColours[sliceGroupData[0].sliceSource.settings.colourIndex];
				lblSourceDims.  Content =   sliceGroupData[0].sliceSource.settings.sourceX.ToString() + "," + sliceGroupData[0].sliceSource.settings.sourceY.ToString() +
											" (" +
											sliceGroupData[0].sliceSource.settings.sourceW.ToString() + "x" + sliceGroupData[0].sliceSource.settings.sourceH.ToString() +
											")";
				// Display rect position, which is centre if rotating, otherwise top/left
				neDestX              .SetValue( sliceGroupData.settings.rotate == 0 ? sliceGroupData.settings.offsetX : Math.Round( sliceGroupData.center.X ) );
				neDestY              .SetValue( sliceGroupData.settings.rotate == 0 ? sliceGroupData.settings.offsetY : Math.Round( sliceGroupData.center.Y ) );
				lblDestX.Content     = sliceGroupData.settings.rotate == 0 ? "X" : "Center X";
				lblDestY.Content     = sliceGroupData.settings.rotate == 0 ? "Y" : "Center Y";
				neV0X                .SetValue( sliceGroupData[0].settings.V0.X );
				neV0Y                .SetValue( sliceGroupData[0].settings.V0.Y );
				neV1X                .SetValue( sliceGroupData[0].settings.V1.X );
				neV1Y                .SetValue( sliceGroupData[0].settings.V1.Y );
				neV2X                .SetValue( sliceGroupData[0].settings.V2.X );
				neV2Y                .SetValue( sliceGroupData[0].settings.V2.Y );
				neV3X                .SetValue( sliceGroupData[0].settings.V3.X );
				neV3Y                .SetValue( sliceGroupData[0].settings.V3.Y );
				// Perspective correction is only offered for a convex quad. For a concave one the
				// checkbox is hidden and the label and icon are shown instead.
				bool isConcave = GeometryUtils.IsConcave( Acquire.Utils.ToWindowsPoint( sliceGroupData[0].settings.V0 ),
														  Acquire.Utils.ToWindowsPoint( sliceGroupData[0].settings.V1 ),
														  Acquire.Utils.ToWindowsPoint( sliceGroupData[0].settings.V2 ),
														  Acquire.Utils.ToWindowsPoint( sliceGroupData[0].settings.V3 ) );
				cbPerspective.Visibility = isConcave ? Visibility.Collapsed : Visibility.Visible;
				lblPerspective.Visibility= isConcave ? Visibility.Visible : Visibility.Collapsed;
				icnPerspective.Visibility= isConcave ? Visibility.Visible : Visibility.Collapsed;
				ignoreChanges = false;
			}
		}

		/// <summary>
		/// sender tells which control changed and picks the freeform grip below. OnButtonClicked
		/// passes null, which yields gripNone.
		/// </summary>
		public void controlsToSliceData( object sender )
		{
			if( sliceGroupData != null && !ignoreChanges )
			{
				// The old rotation is kept because the X/Y fields were filled as a centre when
				// rotated and as top-left when not, so their meaning depends on it.
				double oldSliceGroupRotation = sliceGroupData.settings.rotate;
				// Compared with the bounds at the end to decide whether the polygon must be moved
				// onto its monitor.
				Bounds originalBounds        = sliceGroupData.getBounds();
				// Snapshots the vertices so restoreSliceVertices can roll back a freeform edit
				// further down.
				editorScreen!.monitorsWorkCanvas!.editorScreen.playerData.storeSliceVertices();
				sliceGroupData.settings.rotate = (int)neRotate.GetValue();
				// For multiple monitors, the destX,destY values are relative to the monitor.
				bool switchMonitor = false;
				if( editorScreen.playerData.monitors.Count > 0 )
				{
					int oldMonitorIndex = sliceGroupData.settings.monitor;
					// Converts the 1-based field to a 0-based index and clamps it to the last
					// monitor: with 2 monitors a field value of 5 gives min(1, 4) = 1.
					int newMonitorIndex = Math.Min( editorScreen.playerData.monitors.Count - 1, (int)neMonitor.GetValue() - 1 );
					if( oldMonitorIndex != newMonitorIndex )
					{
						if( poly is CSliceGroupPoly )
							(poly as CSliceGroupPoly)?.switchMonitor( newMonitorIndex );
						if( poly is CSliceGroupFreeformPoly )
							(poly as CSliceGroupFreeformPoly)?.switchMonitor( newMonitorIndex );
						// The flag suppresses the move-to-monitor step at the end, because the
						// polygon's switchMonitor has already handled the move.
						switchMonitor = true;
					}
				}
				else
				{
					// With no monitors the group is pinned to index 0.
					sliceGroupData.settings.monitor = 0;
				}
				sliceGroupData[0].settings.destW = (int)neDestWidth. GetValue();
				sliceGroupData[0].settings.destH = (int)neDestHeight.GetValue();
				sliceGroupData[0].settings.alpha = neAlpha.GetValue() / 100.0;
				// Control values are relative to rect centre if rotating, or top/left if not rotating
				if( sliceGroupData.settings.rotate == 0 )
				{
					// Previously unrotated means the fields held top-left and are used as they
					// stand. Previously rotated means they held the centre, so half the size is
					// subtracted: centre 500 with destW 200 gives offsetX 400. destW / 2 is
					// integer division, so a destW of 201 subtracts 100.
					sliceGroupData.settings.offsetX = (int)Math.Round( 	oldSliceGroupRotation == 0 ? neDestX.GetValue() : neDestX.GetValue() - sliceGroupData[0].settings.destW / 2 );
					sliceGroupData.settings.offsetY = (int)Math.Round( 	oldSliceGroupRotation == 0 ? neDestY.GetValue() : neDestY.GetValue() - sliceGroupData[0].settings.destH / 2 );
				}
				else
				{
					// A rotated rect needs its centre. If it was already rotated, the fields hold
					// the centre. If not, the centre is offset plus half size: offsetX 100 and
					// destW 200 give a centre X of 200. The top-left for the new angle is then
					// stored as the offset.
					System.Windows.Point topLeft =
						GeometryUtils.getTopLeftOfRotatedRect
						(
							new System.Windows.Point
							(
								oldSliceGroupRotation != 0 ? neDestX.GetValue() : sliceGroupData.settings.offsetX + sliceGroupData[0].settings.destW / 2,
								oldSliceGroupRotation != 0 ? neDestY.GetValue() : sliceGroupData.settings.offsetY + sliceGroupData[0].settings.destH / 2
							),
							sliceGroupData[0].settings.destW,
							sliceGroupData[0].settings.destH,
							sliceGroupData.settings.rotate
						);
					sliceGroupData.settings.offsetX = (int)Math.Round( topLeft.X );
					sliceGroupData.settings.offsetY = (int)Math.Round( topLeft.Y );
				}
				// These pre-edit vertices are passed to moveLockSliceGroupVertices.
				PointCollection oldVertices     = sliceGroupData[0].settings.getVertices();
				sliceGroupData[0].settings.V0.X = (int)neV0X.GetValue();
				sliceGroupData[0].settings.V0.Y = (int)neV0Y.GetValue();
				sliceGroupData[0].settings.V1.X = (int)neV1X.GetValue();
				sliceGroupData[0].settings.V1.Y = (int)neV1Y.GetValue();
				sliceGroupData[0].settings.V2.X = (int)neV2X.GetValue();
				sliceGroupData[0].settings.V2.Y = (int)neV2Y.GetValue();
				sliceGroupData[0].settings.V3.X = (int)neV3X.GetValue();
				sliceGroupData[0].settings.V3.Y = (int)neV3Y.GetValue();
				sliceGroupData[0].settings.perspectiveCorrection = cbPerspective.IsChecked!.Value;
				if( poly != null )
				{
					if( poly is BasePoly )
					{
						(poly as BasePoly)?.setPosition
							( 	sliceGroupData.settings.offsetX, sliceGroupData.settings.offsetY,
								sliceGroupData[0].settings.destW, sliceGroupData[0].settings.destH,
								sliceGroupData.settings.rotate, false, true, GripType.gripNone );
					}
					if( poly is BaseFreeformPoly )
					{
						// Maps the changed vertex field to its corner grip so the vertex lock
						// logic knows which corner moved. Any other sender leaves gripNone.
						GripType gripType = GripType.gripNone;
						if( sender == neV0X || sender == neV0Y ) gripType = GripType.gripV0;
						if( sender == neV1X || sender == neV1Y ) gripType = GripType.gripV1;
						if( sender == neV2X || sender == neV2Y ) gripType = GripType.gripV2;
						if( sender == neV3X || sender == neV3Y ) gripType = GripType.gripV3;
						bool adjusted = false;
						if( editorScreen!.monitorsWorkCanvas!.editorScreen.playerData.moveLockSliceGroupVertices( sliceGroupData, gripType, oldVertices, null, ref adjusted ) )
						{
							// When the lock step reports an adjustment, the snapshot from the
							// start of the method is restored. If that leaves a bow tie (a
							// self-crossing quad), the first slice's own saved vertices are
							// restored and the polygon and controller are repositioned.
							if( adjusted )
							{
								editorScreen!.monitorsWorkCanvas!.editorScreen.playerData.restoreSliceVertices( sliceGroupData );
								PointCollection newVertices = sliceGroupData[0].settings.getVertices();
								if( GeometryUtils.IsBowTie( newVertices[0], newVertices[1], newVertices[2], newVertices[3] ) )
								{
									sliceGroupData[0].restoreVertices();
									(poly as BaseFreeformPoly)?.setPosition( sliceGroupData[0].settings.getVertices(), false, GripType.gripNone );
									editorScreen.monitorsWorkCanvas!.updateControllerPoly();
								}
							}
							editorScreen.monitorsWorkCanvas.updateFreeformPolysFromData( sliceGroupData );
						}
						// Whatever the outcome above, the polygon ends up placed from the vertices
						// now in the data.
						PointCollection tmp = sliceGroupData[0].settings.getVertices();
						(poly as BaseFreeformPoly)?.setPosition
							( tmp[0], tmp[1], tmp[2], tmp[3], true, GripType.gripNone );
					}
					editorScreen.monitorsWorkCanvas.updateControllerPoly();
				}
				// Runs only when the bounds changed without a monitor switch. For a freeform
				// polygon the cast passes null.
				if( !switchMonitor && originalBounds != sliceGroupData.getBounds() )
				{
					System.Windows.Point monitorOrigin = editorScreen!.playerData.getMonitorOrigin( sliceGroupData.settings.monitor );
					editorScreen.moveSliceGroupPolyToMonitor( poly as CSliceGroupPoly, monitorOrigin );
				}
				// Each commit adds one history entry, even when no value changed.
				editorScreen.history.add();
			}
		}

		private void onChecked  ( object sender, RoutedEventArgs     e ) { controlsToSliceData( sender ); }
		private void onLostFocus( object sender, RoutedEventArgs     e ) { controlsToSliceData( sender ); }
		private void onKeyDown  ( object sender, KeyEventArgs        e )
		{
			// Enter commits once, and auto-repeat is ignored, so holding the key doesn't stack
			// history entries.
			if( e.Key == Key.Enter && !e.IsRepeat )
				controlsToSliceData( sender );
		}
		private void OnButtonClicked    ( bool up                   ) { controlsToSliceData( null ); }
		private void OnButtonClick      ( object sender, bool up    ) { controlsToSliceData( sender ); }
		private void cbPerspective_Click( object sender, RoutedEventArgs      e ) { controlsToSliceData( sender ); }
	#region Event Handlers
		private void cbMode_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			// sliceDataToControls sets SelectedIndex under ignoreChanges, so that update doesn't
			// trigger a conversion here.
			if( ignoreChanges ) return;

			if( switchCoordsMode( (CConfigs.CoordsMode)cbMode.SelectedIndex ) )
			{
				sliceDataToControls();
				editorScreen!.polyListSelector.populate();
			}
		}
	#endregion
		/// <summary>
		/// Returns false when the mode already matches. Otherwise it converts the coordinates,
		/// stores the mode taken from the combo (the same value the caller passed), rebuilds and
		/// selects the polygon, then adds history and refreshes the canvas.
		/// </summary>
		bool switchCoordsMode( CConfigs.CoordsMode newCoordsMode )
		{
			if( sliceGroupData![0].settings.coordsMode != newCoordsMode )
			{
				if( newCoordsMode == CConfigs.CoordsMode.cmFreeform )
				{
					sliceGroupData.coordsRectToFreeform();
					sliceGroupData[0].settings.coordsMode = (CConfigs.CoordsMode)cbMode.SelectedIndex;
					poly = editorScreen!.monitorsWorkCanvas!.remakeSliceGroup( poly );
					(poly as CSliceGroupFreeformPoly)?.setSelected( true );
				}
				if( newCoordsMode == CConfigs.CoordsMode.cmRect )
				{
					sliceGroupData.coordsFreeformToRect();
					sliceGroupData[0].settings.coordsMode = (CConfigs.CoordsMode)cbMode.SelectedIndex;
					poly = editorScreen!.monitorsWorkCanvas!.remakeSliceGroup( poly );
					(poly as CSliceGroupPoly)?.setSelected( true );
				}
				editorScreen!.history.add();
				editorScreen.monitorsWorkCanvas!.refresh();
				return true;
			}
			return false;
		}
	}
}
