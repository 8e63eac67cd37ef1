/*
 * Shows one background file in a FileIcon and lets the user set it by dropping a FileIcon onto it
 * or clear it with a remove button; both paths ask for confirmation when a file is already set.
 * setFile is the single place that changes the file, and it keeps the remove button and the drag
 * hint in opposite visibility. getFile reads the name back from the icon.
 */
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using System.Windows;
using System.Windows.Controls;

namespace MediaScroller.Controls
{
    /// <summary>
    /// Interaction logic for Background.xaml
    /// </summary>
    public partial class BackgroundItem : UserControl
    {
        public BackgroundItem()
        {
            InitializeComponent();
            // The icon shows no filename caption, and the control starts empty, with the remove
            // button hidden and the drag hint shown.
            fileIcon.setShowFilename(false);
            btnRemoveBackground.Visibility = Visibility.Hidden;
            txtDrag.Visibility = Visibility.Visible;
        }

        private void fileIcon_Drop(object sender, DragEventArgs e)
        {
            // Marked handled before the data check, so the routed Drop event stops here even when
            // it carries no FileIcon.
            e.Handled = true;
            FileIcon? src = (FileIcon?)e.Data.GetData(typeof(FileIcon));
            if (src != null)
            {
                // A confirmation is asked only when a background is already set; Cancel keeps the
                // current file.
                if (fileIcon.fileName != null && fileIcon.fileName?.Length > 0)
                {
                    if (HintBox.Show("Replace the background?", "Replace background", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                        return;
                }
                setFile(src.fileName);
            }
        }

        private void btnRemoveBackground_Click(object sender, RoutedEventArgs e)
        {
            if (fileIcon.fileName != null && fileIcon.fileName?.Length > 0)
            {
                if (HintBox.Show("Remove the background?", "Remove background", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    setFile("");
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            fileIcon.Width = Width;
            fileIcon.Height = Height;
        }

        public void setFile(string fileName)
        {
            fileIcon.SetIcon(null, fileName);
            // A null or empty name means no background, so the remove button hides and the drag
            // hint shows; any other name gives the reverse.
            btnRemoveBackground.Visibility = fileName == null || fileName.Length == 0 ? Visibility.Hidden : Visibility.Visible;
            txtDrag.Visibility = fileName != null && fileName.Length > 0 ? Visibility.Hidden : Visibility.Visible;
        }

        public string getFile()
        {
            return fileIcon.fileName;
        }
    }
}
