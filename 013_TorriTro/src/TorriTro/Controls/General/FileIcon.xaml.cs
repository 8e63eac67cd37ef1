/*
 * Shows one file, directory or widget as a thumbnail tile and handles its hover, selection, drag,
 * double-click and media replacement. The owner's type picks the behaviour: in a FileList it is a
 * selectable, draggable browser entry, while as a playlist or transition-preset cell it is tied to
 * a playerOutput whose media it shows and can replace. SetIcon sets the fields, image, label and
 * tooltip, and replaceFile calls it again after updating the output. A static time stamp from a
 * directory double-click makes every tile ignore clicks for a short window afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using SharedResources;

using BraraRia.Configuration;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using TorriTro.Controls.Playlist;

namespace BraraRia.Controls.General
{
	/// <summary>
	/// Interaction logic for FileIcon.xaml
	/// </summary>
	public partial class FileIcon : UserControl
	{
		/// <summary>
		/// Shared by all tiles: after a double-click opens a directory, the refreshed list's tiles
		/// ignore mouse down and up until this window passes, so the same click does not select a
		/// new tile.
		/// </summary>
		static DateTime LastDoubleClickTime = DateTime.MinValue;
		/// <summary>
		/// System double-click time plus a 150 ms margin; a 500 ms system setting gives 650.
		/// </summary>
		static readonly int DoubleClickWindowMs = (int)GetDoubleClickTime() + 150;

		public object owner;
		bool selected;
		bool startDragOnMove;

		public bool canDrag = true;

		/// <summary>
		/// Non-null means the tile is an output cell rather than a file-browser entry, which
		/// changes its look, tooltip and mouse handling.
		/// </summary>
		public COutputBase playerOutput;
		public System.Windows.Size allowedMediaSize;
		public ushort allowedTypes;
		public string fileName = "";
		public bool isDirectory = false;
		public bool isWidget = false;
		public bool isWidgetConfig = false;
		public CConfigs.MediaUsage usage = CConfigs.MediaUsage.muNormal;

		public FileIcon(object _owner, string source, string _fileName, bool _isDirectory, COutputBase _playerOutput, double allowedMediaWidth, double allowedMediaHeight, ushort _allowedTypes)
		{
			InitializeComponent();
			allowedMediaSize.Width = allowedMediaWidth;
			allowedMediaSize.Height = allowedMediaHeight;
			playerOutput = _playerOutput;
			owner = _owner;
			allowedTypes = _allowedTypes;
			SetIcon(source, _fileName, _isDirectory);

			// Inside a FileList the background is cleared so the list's own background shows
			// through.
			Background = owner is FileList ? null : CThemes.getWindowColour();
		}

		// Importing the native Win32 function
		[DllImport("user32.dll")]
		private static extern uint GetDoubleClickTime();

		/// <summary>
		/// Dragging over the tile reuses the hover handlers so drop targets highlight; those
		/// handlers ignore the event arguments, so null is passed.
		/// </summary>
		private void UserControl_DragLeave(object sender, DragEventArgs e)
		{
			UserControl_MouseLeave(sender, null);
		}

		private void UserControl_DragEnter(object sender, DragEventArgs e)
		{
			UserControl_MouseEnter(sender, null);
		}

		public FileIcon()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Picks the image in priority order: a given resource or a "missing" marker for a
		/// non-directory that does not exist, the widget's repository thumbnail for a widget
		/// config, a sidecar thumbnail named fileName plus thumbExt, and otherwise the shell icon.
		/// </summary>
		public void SetIcon(string source, string _fileName, bool _isDirectory)
		{
			fileName = _fileName;
			isDirectory = _isDirectory;
			string ext = System.IO.Path.GetExtension(fileName).ToLower();
			isWidget = ext == Utils.widgetExt.ToLower();
			isWidgetConfig = ext == Utils.widgetConfigExt.ToLower();
			border.BorderBrush = CThemes.getLineColour();
			lblMissing.Visibility = Visibility.Hidden;
			ImageSource imgSrc = null;
			if (!isDirectory && !System.IO.File.Exists(fileName))
			{
				if (source != null)
				{
					imgSrc = new BitmapImage(new Uri(source, UriKind.Relative));
				}
				else if (playerOutput != null && fileName != CConfigs.DropMediaHere && fileName != CConfigs.DropTransitionMediaHere)
				{
					lblMissing.Visibility = Visibility.Visible;
				}

				// Resource and shell icons keep their native pixel size; loaded thumbnails are
				// scaled to fit.
				imgIcon.Stretch = Stretch.None;
			}
			else if (isWidgetConfig && File.Exists(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName) + Utils.widgetExt + Utils.thumbExt))
			{
				imgSrc = Utils.loadBitmap(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName) + Utils.widgetExt + Utils.thumbExt);
				imgIcon.Stretch = Stretch.Uniform;
			}
			else if (File.Exists(fileName + Utils.thumbExt))
			{
				imgSrc = Utils.loadBitmap(fileName + Utils.thumbExt);
				imgIcon.Stretch = (owner is FileList) && isWidget ? Stretch.None : Stretch.Uniform;
			}
			else
			{
				System.Drawing.Icon sysicon;
				if (File.Exists(fileName))
				{
					sysicon = System.Drawing.Icon.ExtractAssociatedIcon(fileName);
				}
				else
				{
					sysicon = GetIconClass.GetLargeIcon(fileName);
				}

				imgSrc = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(sysicon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				imgIcon.Stretch = Stretch.None;
			}

			imgIcon.Source = imgSrc;

			bool isMediaName = true;
			if (isWidget)
			{
				lblName.Text = System.IO.Path.GetFileNameWithoutExtension(fileName);
				isMediaName = true;
			}
			else if (isWidgetConfig)
			{
				string widgetName = Utils.widgetFromConfig(fileName, true);
				if (string.IsNullOrEmpty(widgetName))
				{
					widgetName = Utils.widgetFromConfig(fileName, false);
				}

				lblName.Text = widgetName;
				isMediaName = true;
			}
			else
			{
				lblName.Text = System.IO.Path.GetFileName(fileName);
				// Placeholder drop-target names are not media, so they never get "(MISSING)" and
				// later show the output name instead.
				isMediaName = (lblName.Text != CConfigs.DropMediaHere && lblName.Text != CConfigs.DropTransitionMediaHere);
				if ((playerOutput != null) && (isMediaName && !File.Exists(fileName)))
				{
					lblName.Text += " (MISSING)";
				}
			}

			if (playerOutput != null)
			{
				toolTipText.Text = "Name: " + playerOutput.name + "\n";
				toolTipText.TextAlignment = System.Windows.TextAlignment.Left;
				if (allowedMediaSize.Width > 0 && allowedMediaSize.Height > 0)
				{
					toolTipText.Text += "Allowed size: " + allowedMediaSize.Width.ToString() + " x " + allowedMediaSize.Height.ToString() + "\n";
				}
				else
				{
					toolTipText.Text += "Allowed size: Any\n";
				}

				toolTipText.Text += ((lblName.Text == CConfigs.DropMediaHere) ? "" : "Media: ") + lblName.Text;
			}
			else
			{
				toolTipText.Text = lblName.Text;
			}
			ToolTipService.SetShowDuration(this, 5000);

			// Output cells show the output name only over placeholders and hide the file name,
			// which stays available in the tooltip.
			if (playerOutput != null)
			{
				imgIcon.Margin = new Thickness(0, 0, 0, 0);
				lblMissing.Margin = new Thickness(0, 0, 0, 0);
				lblOutputAccessText.Text = playerOutput.name;
				lblOutput.Visibility = isMediaName ? Visibility.Hidden : Visibility.Visible;
				lblName.Visibility = Visibility.Hidden;
			}
			else
			{
				border.BorderBrush = null;
				lblOutput.Visibility = Visibility.Hidden;
			}
		}

		private void UserControl_MouseEnter(object sender, MouseEventArgs e)
		{
			// MouseEnter fires when dragging over control (copying media file), so it doesn't always work to colour background here
			if (playerOutput == null)
			{
				SolidColorBrush colour = CThemes.getFileIconSelectedColour();
				Brush temp = colour;
				Background = colour;
				Background = temp;
			}
			else
			{
				border.BorderBrush = CThemes.getFileIconBorderHoverColour();
				// The grandparent control tracks which tile the mouse is over; MouseLeave clears
				// it again.
				if (owner is PlaylistCellControl)
				{
					(owner as PlaylistCellControl).owner.owner.highlightedControl = this;
					Focus();
				}

				if (owner is CTransitionPresetsCellControl)
				{
					(owner as CTransitionPresetsCellControl).owner.owner.highlightedControl = this;
					Focus();
				}
			}
		}

		public void deselect()
		{
			selected = false;
			UserControl_MouseLeave(this, null);
		}

		/// <summary>
		/// Recomputes the resting look from selected, so deselect and drag leave can reuse it.
		/// </summary>
		private void UserControl_MouseLeave(object sender, MouseEventArgs e)
		{
			if (playerOutput == null)
			{
				if (selected)
				{
					Background = CThemes.getFileIconSelectedColour();
				}
				else
				{
					Background = CThemes.getWindowColour();
				}
			}
			else
			{
				if (selected)
				{
					border.BorderBrush = CThemes.getFileIconBorderSelectedColour();
					SolidColorBrush colour = CThemes.getFileIconSelectedColour();
					Brush temp = colour;
					Background = colour;
					Background = temp;
				}
				else
				{
					border.BorderBrush = CThemes.getLineColour();
					Background = CThemes.getWindowColour();
				}

				if (owner is PlaylistCellControl)
				{
					(owner as PlaylistCellControl).owner.owner.highlightedControl = null;
				}

				if (owner is CTransitionPresetsCellControl)
				{
					(owner as CTransitionPresetsCellControl).owner.owner.highlightedControl = null;
				}
			}
		}

		private void UserControl_MouseMove(object sender, MouseEventArgs e)
		{
			// A drag starts only after a mouse down on this tile, and never for directories; a
			// FileList may take over to drag its whole selection.
			if (startDragOnMove && canDrag && !isDirectory)
			{
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					if (owner is FileList && (owner as FileList).StartMultiDrag())
					{
						return;
					}

					// DoDragDrop returns only after the drop ends, so the flag is cleared
					// afterwards and the next drag needs a new mouse down.
					DragDrop.DoDragDrop(this, this, DragDropEffects.Copy);
					startDragOnMove = false;
				}
			}
		}

		private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (owner is FileList && isDirectory)
			{
				LastDoubleClickTime = DateTime.Now;
				(owner as FileList).ChangeDir(fileName);
			}
			else if (isWidgetConfig)
			{
				if (!string.IsNullOrEmpty(Utils.widgetFromConfig(fileName, false)))
				{
					bool doEdit = false;
					if (owner is PlaylistCellControl)
					{
						// If other outputs share this widget config, Yes edits the shared file, No
						// makes a new config for this output and points its media at it, and
						// Cancel edits nothing.
						if ((owner as PlaylistCellControl).owner.owner.playlistGroups.isWidgetConfigFileUsedElswhere(fileName, (COutput)playerOutput))
						{
							MessageBoxResult rslt = HintBox.ShowWithDeselectControl("This widget is used in multiple " + Strings.OutputsL + ".\r\nWould you like to edit settings for all, or just this instance?", "Edit Widget", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, this, "", "All " + Strings.Outputs, "  This " + Strings.Output + " Only  ");
							if (rslt == MessageBoxResult.Yes)
							{
								doEdit = true;
							}
							else if (rslt == MessageBoxResult.No)
							{
								string widgetPath = CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName, false) + Utils.widgetExt;
								fileName = Utils.newWidgetConfig(widgetPath);
								// Transition media goes to the row's transition when the row has
								// no player id, otherwise to the player's transition.
								if (usage == CConfigs.MediaUsage.muTransition)
								{
									if (string.IsNullOrEmpty((owner as PlaylistCellControl).owner.playerId))
									{
										playerOutput.rowTransitionFilename = Utils.baseFilename(fileName);
									}
									else
									{
										playerOutput.playerTransitionFilename = Utils.baseFilename(fileName);
									}
								}
								else
								{
									playerOutput.filename = Utils.baseFilename(fileName);
								}

								doEdit = true;
							}
						}
						else
						{
							doEdit = true;
						}
					}

					if (doEdit)
					{
						(owner as PlaylistCellControl).owner.owner.editWidgetConfig(fileName, false, (owner as PlaylistCellControl).owner.owner.owner.GetWindowHandle() );
					}
				}
			}
			else if (!isWidget)
			{
				Utils.PreviewMedia(fileName);
			}
		}

		/// <summary>
		/// Ctrl-clicking a selected tile deselects it; any other click selects. The list is told
		/// before and after the state changes.
		/// </summary>
		private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if ((DateTime.Now - LastDoubleClickTime).TotalMilliseconds < DoubleClickWindowMs)
			{
				return;
			}

			if (owner is FileList)
			{
				bool newSelected;
				if (selected && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
				{
					newSelected = false;
				}
				else
				{
					newSelected = true;
				}

				(owner as FileList).PreIconSelected(this, newSelected);
				selected = newSelected;
				(owner as FileList).IconSelected(this);
				Background = CThemes.getFileIconSelectedColour();
			}

			if (owner is PlaylistCellControl)
			{
				if (!selected)
				{
					(owner as PlaylistCellControl).owner.owner.ClearAllSelected(this as FileIcon);
				}

				(owner as PlaylistCellControl).owner.owner.selectedControl = this;
				selected = true;
				Background = CThemes.getFileIconSelectedColour();
				border.BorderBrush = CThemes.getFileIconBorderSelectedColour();
			}

			startDragOnMove = true;
			// Marked handled so parent controls do not also react to the click.
			e.Handled = true;
		}

		private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (((DateTime.Now - LastDoubleClickTime).TotalMilliseconds) < DoubleClickWindowMs)
			{
				return;
			}

			if (owner is FileList)
			{
				// A plain click, without Ctrl or Shift, asks the list to clear the selection,
				// passing this tile.
				if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
				{
					(owner as FileList).ClearAllSelected(this as FileIcon);
				}
			}

			startDragOnMove = false;
			e.Handled = true;
		}

		public bool Selected()
		{
			return selected;
		}

		/// <summary>
		/// Only applies in a FileList; an unselected tile gets a null background so the list shows
		/// through.
		/// </summary>
		public void SetSelected(bool _selected)
		{
			if (owner is FileList)
			{
				selected = _selected;
				if (_selected)
				{
					Background = CThemes.getFileIconSelectedColour();
				}
				else
				{
					Background = null;
				}
			}
		}

		/// <summary>
		/// Returns true only when the media was replaced; the same file, a file failing the size
		/// and type check, or a declined prompt returns false.
		/// </summary>
		public bool replaceFile(string newFileName)
		{
			if (fileName == newFileName)
			{
				return false;
			}

			string desc = "";
			// On failure desc is filled by the check and named in the error message.
			if (Utils.CheckFileDimsAndType(newFileName, allowedMediaSize.Width, allowedMediaSize.Height, allowedTypes, ref desc))
			{
				// Asks before replacing only when real media is present, not for an empty name or
				// a placeholder.
				if (!string.IsNullOrEmpty(fileName) && fileName != CConfigs.DropMediaHere && fileName != CConfigs.DropTransitionMediaHere)
				{
					string media = usage == CConfigs.MediaUsage.muTransition ? "Transition Media" : "Media";
					MessageBoxResult result = HintBox.ShowWithDeselectControl("Replace the existing " + media.ToLower() + "?", "Replace " + media, MessageBoxButton.YesNo, MessageBoxImage.Question, this);
					if (result != MessageBoxResult.Yes)
					{
						return false;
					}
				}

				string filename = Utils.baseFilename(newFileName);
				if (owner is PlaylistCellControl)
				{
					PlaylistRowControl row = (owner as PlaylistCellControl).owner;

					if (usage == CConfigs.MediaUsage.muTransition)
					{
						if (string.IsNullOrEmpty(row.playerId))
						{
							playerOutput.rowTransitionFilename = filename;
						}
						else
						{
							playerOutput.playerTransitionFilename = filename;
						}
					}
					else
					{
						playerOutput.replaceFile(filename);
					}

					if (owner is PlaylistCellControl)
					{
						// The row summary is refreshed only when the row's name was empty and has
						// been set from the new file.
						if (row.playlistRow.setNameFromFileIfEmpty(newFileName, row.playerId))
						{
							row.updateSummary();
						}
					}
				}

				if (owner is CTransitionPresetsCellControl)
				{
					playerOutput.replaceFile(filename);
				}

				SetIcon(null, newFileName, false);
			}
			else
			{
				string media = usage == CConfigs.MediaUsage.muTransition ? " transition." : ".";
				HintBox.ShowWithDeselectControl("Media is not the correct " + desc + " for this " + Strings.OutputL + media, "Error", MessageBoxButton.OK, MessageBoxImage.Error, this);
				return false;
			}

			return true;
		}

	}

	public class CMediaFile
	{
		public string name;
	}

	public class CImportFile
	{
		public string source;
		public string dest;
	}
}
