/*
 * Edits one slice source's name and source rectangle. setSliceSourceData binds the editor, the
 * data and the polygon, and dataToControls fills the fields under ignoreChanges. controlsToData
 * runs on focus loss, Enter or a spinner click. It writes the fields back, moves the polygon,
 * refreshes the list names and adds a history step.
 */
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Controls.Polygons;
using ZenmeLio.Data;
using ZenmeLio.Editors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenmeLio.Controls.Settings
{
	public partial class SliceSourceSettingsControl: UserControl
	{
		EditorScreen? editorScreen            = null;
		CSliceSourceData? sliceSourceData     = null;
		bool ignoreChanges                    = false;
		BasePoly? poly                        = null;

		public SliceSourceSettingsControl()
		{
			ignoreChanges = true;
			InitializeComponent();
			neX      .SetRange(  CConfigs.PolyMinPos,   CConfigs.PolyMaxPos  );
			neY      .SetRange(  CConfigs.PolyMinPos,   CConfigs.PolyMaxPos  );
			neWidth  .SetRange( CConfigs.PolyMinSize,  CConfigs.PolyMaxSize );
			neHeight .SetRange( CConfigs.PolyMinSize,  CConfigs.PolyMaxSize );
			ignoreChanges = false;
		}
		public void setSliceSourceData( EditorScreen _editorScreen, CSliceSourceData _sliceSourceData, BasePoly? _poly )
		{
			editorScreen    = _editorScreen;
			sliceSourceData = _sliceSourceData;
			poly            = _poly;
			dataToControls();
			// For a locked source the panel is disabled, so no edits can be committed.
			IsEnabled    = !sliceSourceData.settings.cmsLocked;
		}

		public void dataToControls()
		{
			if( sliceSourceData != null )
			{
				ignoreChanges = true;
				Utils.setTextBoxTextAndResetUndo( tbName, sliceSourceData.settings.name );
				tbName.CaretIndex			= 0;
				neX     .SetValue( sliceSourceData.settings.sourceX );
				neY     .SetValue( sliceSourceData.settings.sourceY );
				neWidth .SetValue( sliceSourceData.settings.sourceW );
				neHeight.SetValue( sliceSourceData.settings.sourceH );
				rctColour.Fill = CConfigs.sliceColours[sliceSourceData.settings.colourIndex];
				ignoreChanges = false;
			}
		}

		public void controlsToData()
		{
			if( sliceSourceData != null && !ignoreChanges )
			{
				// A non-null result counts as a name clash: a warning is shown and the box reverts
				// to the stored name. The rectangle fields below are still saved either way.
				if( editorScreen!.playerData.GetSliceSource( tbName.Text, sliceSourceData ) != null )
				{
					editorScreen.showWarning( "That slice name has already been used\n\nMake sure all slice names are unique to this player.", "Slice Name Already Used", false );
					tbName.Text = sliceSourceData.settings.name;
				}
				else
				{
					sliceSourceData.settings.name = tbName.Text;
				}
				sliceSourceData.settings.sourceX = (int)neX     .GetValue();
				sliceSourceData.settings.sourceY = (int)neY     .GetValue();
				sliceSourceData.settings.sourceW = (int)neWidth .GetValue();
				sliceSourceData.settings.sourceH = (int)neHeight.GetValue();
				if( poly != null )
				{
					// A source rectangle is always placed unrotated, with a rotation of 0.
					poly.setPosition( sliceSourceData.settings.sourceX, sliceSourceData.settings.sourceY,
									  sliceSourceData.settings.sourceW, sliceSourceData.settings.sourceH,
									  0, false, true, GripType.gripNone );
					editorScreen!.outputsWorkCanvas!.updateControllerPoly();
				}
				editorScreen.polyListSelector.updateNames();
				// Each commit adds a history entry, even when nothing changed.
				editorScreen.history.add();
			}
		}

		private void onLostFocus( object sender, RoutedEventArgs     e ) { controlsToData(); }
		private void onKeyDown  ( object sender, KeyEventArgs        e )
		{
			// Only the first Enter press commits; key repeats are ignored.
			if( e.Key == Key.Enter && !e.IsRepeat )
				controlsToData();
		}
		private void OnButtonClicked    ( bool up   ) { controlsToData(); }
	}
}
