/*
 * Shows one media file as a row in a list, or, when built with no file, acts as an empty row that
 * only accepts drops. The up, down and delete buttons and the number label pass reordering,
 * removal and drag starts to the owning MainWindow. During a drag, a MediaFile payload shows an
 * insertion marker and moves rows when dropped. Any other payload tints the row and is handed to
 * the owner's Drop. The loop checkbox writes its state back into the row's MediaFile.
 */
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using BraraRia.Configuration;
using BraraRia;

namespace MediaScroller.Controls
{
    /// <summary>
    /// Interaction logic for MediaItem.xaml
    /// </summary>
    public partial class MediaItem : UserControl
    {
        MainWindow m_owner;
        public MediaFile m_mediaFile;
        /// <summary>
        /// Zero-based position in the list; it picks the row colour and the shown number, so index
        /// 2 displays 3.
        /// </summary>
        int m_index = -1;

        public MediaItem(MainWindow owner, int index, MediaFile mediaFile)
        {
            InitializeComponent();
            m_owner = owner;
            m_index = index;
            m_mediaFile = mediaFile;

            if (m_mediaFile != null)
            {
                Background = CThemes.getRowColour(m_index);
                fileIcon.SetIcon(null, CConfigs.projectMediaDir + mediaFile.filename, false);
                fileIcon.setShowFilename(false);
                lblFilename.Content = Utils.baseFilename(mediaFile.filename);                
                cbLoop.IsChecked = mediaFile.loop;
                // The loop option is offered only for files that Utils.IsVideo accepts.
                cbLoop.Visibility = Utils.IsVideo(mediaFile.filename)?Visibility.Visible:Visibility.Collapsed;
                lblNumber.Content = m_index + 1;
                rctInsert.Visibility = Visibility.Hidden;
            }
            else
            {
                // With no file, every part of the row is hidden, but the control still takes up
                // space and receives drops.
                Background = null;
                fileIcon.Visibility = Visibility.Hidden;
                lblFilename.Visibility = Visibility.Hidden;                
                cbLoop.Visibility = Visibility.Hidden;
                lblNumber.Visibility = Visibility.Hidden;
                rctInsert.Visibility = Visibility.Hidden;
                btnUp.Visibility = Visibility.Hidden;
                btnDown.Visibility = Visibility.Hidden;
                btnDelete.Visibility = Visibility.Hidden;
            }
        }

        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            // The payload type separates a row dragged inside the list from other dragged data.
            MediaFile dragged = (MediaFile)e.Data.GetData(typeof(MediaFile));
            if (dragged!=null)
            {
                rctInsert.Visibility = Visibility.Hidden;
                // Dropping on the empty row moves the dragged file to the end. Otherwise the
                // target is null when the marker is aligned to the top, and this row's file when
                // it is not.
                if (m_mediaFile == null)
                    m_owner.MoveRowToEnd(dragged);
                else
                    m_owner.MoveRow(dragged, rctInsert.VerticalAlignment == VerticalAlignment.Top?null:m_mediaFile);
            }
            else
            {
                // Other data is passed to the owner together with this row, so the owner knows
                // where it landed.
                Background = CThemes.getRowColourHover(m_index);
                m_owner.Drop(sender, e, this);
            }
            // Marks the drop as dealt with so it is not routed any further.
            e.Handled = true;
        }

        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            MediaFile dragged = (MediaFile)e.Data.GetData(typeof(MediaFile));
            if (dragged != null)
            {
                rctInsert.Visibility = Visibility.Visible;
                // Scrolls the target row into view as the drag passes over it.
                this.BringIntoView();
            }
            else
            {
                Background = CThemes.getRowColourHover(m_index);
            }
        }

        private void UserControl_DragLeave(object sender, DragEventArgs e)
        {
            MediaFile dragged = (MediaFile)e.Data.GetData(typeof(MediaFile));
            if (dragged != null)
            {
                rctInsert.Visibility = Visibility.Hidden;
            }
            else
            {
                Background = CThemes.getRowColour(m_index);
            }
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            m_owner.MoveMediaRow(m_mediaFile, false);
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            m_owner.MoveMediaRow(m_mediaFile, true);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (BraraRia.Dialogues.HintBox.Show("Are you sure you want to remove this media from the list?", "Remove Media", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                m_owner.DeleteMediaRow(m_mediaFile);
            }
        }

        private void cbLoop_Checked(object sender, RoutedEventArgs e)
        {
            // Copies the checkbox's current state into the file; the cast assumes IsChecked has a
            // value.
            m_mediaFile.loop = (bool)cbLoop.IsChecked;
        }

        private void lblNumber_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The owner is told before DoDragDrop, which does not return until the drag ends.
            m_owner.startDragRow();
            DragDrop.DoDragDrop(this, m_mediaFile, DragDropEffects.Move);
        }
    }
}
