/*
 * Shows one polygon of the editing canvas as a list row with a name, a colour swatch and a lock
 * button, and lets the user reorder rows by drag and drop. The constructor and updateName branch
 * on the polygon's concrete type to read its data. Mouse-down selects the row through the parent
 * list and arms a drag, and mouse-move starts it. Drag-over draws an insert line above or below
 * the row, using the vertical direction kept in the parent's shared mouseLastY and
 * mouseMovingDown. On drop, the dragged item's data is moved relative to this row's data in the
 * player or overlay model, a history step is added, the screen is repopulated and the moved item
 * is selected again.
 */
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Controls.Polygons;
using ZenmeLio.Data;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenmeLio.Controls
{
	/// <summary>
	/// Interaction logic for PolyListItem.xaml
	/// </summary>
	public partial class PolyListItemControl : UserControl
	{
		private PolyListControl parent;
		private UserControl poly;
		private bool selected;
		/// <summary>
		/// Set true for output, monitor, slice group, freeform slice group and overlay media
		/// polygons; slice source rows leave it false, so they never start a drag.
		/// </summary>
		private bool dragAllowed;
		/// <summary>
		/// Armed on mouse-down when dragging is allowed, and cleared on mouse-up or once a drag
		/// ends, so a drag only starts from a press that began on this row.
		/// </summary>
		private bool startDragOnMove;
		//-----------------------------------------------------------------------

		public PolyListItemControl(UserControl _poly, PolyListControl _parent, int _index)
		{
			InitializeComponent();

			parent = _parent;
			poly = _poly;

			bool lckd = false;

			showInsertLines(false, false);

			// Kinds without a colour hide the swatch; slice kinds fill it from the slice colour
			// table using their colourIndex.
			if (poly is COutputPoly)
			{
				rctColour.Visibility = Visibility.Collapsed;
				dragAllowed = true;
				lckd = (poly as COutputPoly).getLocked();
			}

			if (poly is CMonitorPoly)
			{
				rctColour.Visibility = Visibility.Collapsed;
				dragAllowed = true;
				lckd = (poly as CMonitorPoly).getLocked();
			}

			if (poly is CSliceSourcePoly)
			{
				rctColour.Fill = CConfigs.sliceColours[(poly as CSliceSourcePoly).getSliceSourceData().settings.colourIndex];

				lckd = (poly as CSliceSourcePoly).getLocked();
			}

			if (poly is CSliceGroupPoly)
			{
				// A group takes its colour from the slice source of its first entry.
				rctColour.Fill = CConfigs.sliceColours[(poly as CSliceGroupPoly).getSliceGroupData()[0].sliceSource.settings.colourIndex];
				dragAllowed = true;
				lckd = (poly as CSliceGroupPoly).getLocked();
			}

			if (poly is CSliceGroupFreeformPoly)
			{
				rctColour.Fill = CConfigs.sliceColours[(poly as CSliceGroupFreeformPoly).getSliceGroupData()[0].sliceSource.settings.colourIndex];
				dragAllowed = true;
				lckd = (poly as CSliceGroupFreeformPoly).getLocked();
			}

			if (poly is COverlayMediaPoly)
			{
				rctColour.Visibility = Visibility.Collapsed;
				dragAllowed = true;
				lckd = (poly as COverlayMediaPoly).getLocked();
			}

			// The glyph, colour and tooltip mirror the current lock state; btnLock_Click repeats
			// the same mapping after a toggle.
			btnLock.Content = lckd ? "\uE1F6" : "\uE1F7";
			btnLock.Foreground = lckd ? CThemes.getWarningColour() : CThemes.getLineColour();
			btnLock.ToolTip = lckd ? "Unlock" : "Lock";

			updateName();

		}

		public void updateName()
		{
			if (poly is COutputPoly)
			{
				lblName.Content = (poly as COutputPoly).getOutputData().settings.name;
			}
			if (poly is CMonitorPoly)
			{
				// Monitor numbers are stored zero-based, so a settings.number of 0 is shown as
				// "Monitor 1".
				lblName.Content = "Monitor " + ((poly as CMonitorPoly).getMonitorData().settings.number + 1).ToString();
			}
			if (poly is CSliceSourcePoly)
			{
				lblName.Content = (poly as CSliceSourcePoly).getSliceSourceData().settings.name;
			}
			if (poly is CSliceGroupPoly)
			{
				lblName.Content = (poly as CSliceGroupPoly).getSliceGroupData().name;
			}
			if (poly is CSliceGroupFreeformPoly)
			{
				lblName.Content = (poly as CSliceGroupFreeformPoly).getSliceGroupData().name;
			}
			if (poly is COverlayMediaPoly)
			{
				lblName.Content = (poly as COverlayMediaPoly).getMedia().name;
			}
		}

		public void showInsertLines(bool top, bool bottom)
		{
			// Hidden rather than Collapsed keeps the lines' layout space, so showing them does not
			// change the row height.
			rctInsertTop.Visibility = top ? Visibility.Visible : Visibility.Hidden;
			rctInsertBottom.Visibility = bottom ? Visibility.Visible : Visibility.Hidden;
		}

		private void PolyListItem_MouseUp(object sender, MouseButtonEventArgs e)
		{
			startDragOnMove = false;
			showInsertLines(false, false);
		}

		private void PolyListItem_MouseDown(object sender, MouseButtonEventArgs e)
		{
			parent.select(this);

			//prevent the underlying screen list from re popupating if you click a row that's already selected - otherwise it shifts
			//and the drag and drop gets confused
			parent.ignoreNextPopulate = true;

			// Marks the canvas polygon as selected too; BasePoly and BaseFreeformPoly are checked
			// separately because either kind can sit behind poly.
			if (poly is BasePoly)
			{
				(poly as BasePoly).setSelected(true);
			}

			if (poly is BaseFreeformPoly)
			{
				(poly as BaseFreeformPoly).setSelected(true);
			}

			if (dragAllowed)
			{
				startDragOnMove = true;
			}

		}

		private void PolyListItem_MouseMove(object sender, MouseEventArgs e)
		{
			// Recorded on every move so that the first DragOver has a baseline Y to compare with
			// when it decides the drag direction.
			parent.mouseLastY = Mouse.GetPosition(parent).Y;

			if (startDragOnMove && e.LeftButton == MouseButtonState.Pressed)
			{
				// DoDragDrop blocks until the drop or cancel, so the lines after it run once the
				// drag is over; the row itself is the payload that PolyListItem_Drop reads back.
				DragDrop.DoDragDrop(this, this, DragDropEffects.Move);

				parent.mouseLastY = e.GetPosition(parent).Y;

				startDragOnMove = false;
			}
		}

		private void PolyListItem_MouseEnter(object sender, MouseEventArgs e)
		{
			Background = CThemes.getRowColourHover();
		}

		private void PolyListItem_MouseLeave(object sender, MouseEventArgs e)
		{
			// Puts back the selected or plain background that the hover colour replaced.
			Background = selected ? CThemes.getSelectedColour() : CThemes.getWindowColour();

			showInsertLines(false, false);
		}

		public void select(bool _selected)
		{
			selected = _selected;

			Background = selected ? CThemes.getSelectedColour() : CThemes.getWindowColour();
		}

		private void btnLock_Click(object sender, RoutedEventArgs e)
		{
			bool locked = false;

			if (poly is BasePoly)
			{
				// The new state is the inverse of the current one; locked stays false when poly is
				// neither base type.
				locked = !(poly as BasePoly).getLocked();
				(poly as BasePoly).setLocked(locked);
			}

			if (poly is BaseFreeformPoly)
			{
				locked = !(poly as BaseFreeformPoly).getLocked();
				(poly as BaseFreeformPoly).setLocked(locked);
			}

			btnLock.Content = locked ? "\uE1F6" : "\uE1F7";
			btnLock.Foreground = locked ? CThemes.getWarningColour() : CThemes.getLineColour();
			btnLock.ToolTip = locked ? "Unlock" : "Lock";

			// Each toggle is recorded as its own undo step.
			parent.workCanvas.editorScreen.history.add();
		}

		private void PolyListItem_DragOver(object sender, DragEventArgs e)
		{
			parent.hideInsertLines(this);

			double currentY = e.GetPosition(parent).Y;

			// The direction only changes when Y actually moved, so a pointer that holds still
			// keeps the last direction; for example, last 40 and now 55 gives moving down.
			if (Math.Abs(currentY - parent.mouseLastY) > 0.0)
			{
				parent.mouseMovingDown = currentY > parent.mouseLastY;
				parent.mouseLastY = currentY;

			}

			// Moving up shows the top line and moving down shows the bottom line, which later
			// tells Drop which side to insert on.
			showInsertLines(!parent.mouseMovingDown, parent.mouseMovingDown);
		}

		private void PolyListItem_DragEnter(object sender, DragEventArgs e)
		{
			Background = CThemes.getRowColourHover();
		}

		private void PolyListItem_DragLeave(object sender, DragEventArgs e)
		{
			Background = selected ? CThemes.getSelectedColour() : CThemes.getWindowColour();

			Point position = e.GetPosition(this);

			// Insert lines are hidden across the list only when the pointer is really outside this
			// row's bounds, so a leave event raised while the pointer is still inside the row
			// keeps them.
			if (!new Rect(0, 0, ActualWidth, ActualHeight).Contains(position))
			{
				parent.hideInsertLines(null);
			}
		}

		private void PolyListItem_Drop(object sender, DragEventArgs e)
		{

			// Read before showInsertLines clears it; true means the dragged item goes on the top
			// side of this row.
			bool showInsertTop = rctInsertTop.Visibility == Visibility.Visible;

			showInsertLines(false, false);

			PolyListItemControl data = (PolyListItemControl)e.Data.GetData(typeof(PolyListItemControl));

			// GetData gives null when the payload is not a row, and dropping a row on itself does
			// nothing.
			if (data != null)
			{
				if (data != this)
				{
					// Only drops between rows of the same kind move anything, and a mismatched
					// pair falls through every branch with no change; slice group and freeform
					// group rows count as one kind.
					if (poly is COutputPoly && data.poly is COutputPoly)
					{
						COutputData item = (data.poly as COutputPoly).getOutputData();

						
						parent.workCanvas.editorScreen.playerData.moveOutput(item, (poly as COutputPoly).getOutputData(), showInsertTop);

						parent.workCanvas.editorScreen.history.add();
						// After the model changes the screen is repopulated, and the selection is
						// then restored by the moved data object rather than by this row.
						parent.workCanvas.editorScreen.Populate(false);

						parent.workCanvas.selectOutputPoly(item);

						return;
					}

					if (poly is CMonitorPoly && data.poly is CMonitorPoly)
					{
						CMonitorData item = (data.poly as CMonitorPoly).getMonitorData();

						parent.workCanvas.editorScreen.playerData.moveMonitor(item, (poly as CMonitorPoly).getMonitorData(), showInsertTop);

						parent.workCanvas.editorScreen.history.add();
						parent.workCanvas.editorScreen.Populate(false);

						parent.workCanvas.selectMonitorPoly(item);

						return;
					}

					if (poly is CSliceGroupPoly || (poly is CSliceGroupFreeformPoly))
					{
						if (data.poly is CSliceGroupPoly || data.poly is CSliceGroupFreeformPoly)
						{
							CSliceGroupData item = null;

							if (data.poly is CSliceGroupPoly)
							{
								item = (data.poly as CSliceGroupPoly).getSliceGroupData();
							}

							if (data.poly is CSliceGroupFreeformPoly)
							{
								item = (data.poly as CSliceGroupFreeformPoly).getSliceGroupData();
							}

							// This local 'selected' holds the drop target's group and hides the
							// row's selected field inside this block.
							CSliceGroupData selected = null;

							if (poly is CSliceGroupPoly)
							{
								selected = (poly as CSliceGroupPoly).getSliceGroupData();
							}

							if (poly is CSliceGroupFreeformPoly)
							{
								selected = (poly as CSliceGroupFreeformPoly).getSliceGroupData();
							}

							parent.workCanvas.editorScreen.playerData.moveSliceGroup(item, selected, showInsertTop);

							parent.workCanvas.editorScreen.history.add();
							parent.workCanvas.editorScreen.Populate(false);

							parent.workCanvas.selectSliceGroupPoly(item);

							return;
						}

					}

					if (poly is COverlayMediaPoly && data.poly is COverlayMediaPoly)
					{
						COverlayMedia data_media = (data.poly as COverlayMediaPoly).getMedia();

						parent.workCanvas.editorScreen.overlay.MoveMedia(data_media, (poly as COverlayMediaPoly).getMedia(), showInsertTop);

						parent.workCanvas.editorScreen.history.add();
						parent.workCanvas.editorScreen.Populate(false);

						parent.workCanvas.selectMediaPoly(data_media);

					}


				}

			}

		}

		private void PolyListItem_GiveFeedback(object sender, GiveFeedbackEventArgs e)
		{
			// Shows a vertical-move cursor during the drag; marking the event handled stops the
			// default drag cursors from replacing it.
			Mouse.SetCursor(Cursors.ScrollNS);

			e.Handled = true;
		}
	}
}
