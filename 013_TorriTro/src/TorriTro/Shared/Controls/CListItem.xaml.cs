/*
 * Sets up a fixed-size list row that shows a title label and a text block, with the title column
 * given a fixed pixel width.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraraRia.Controls.General
{
    /// <summary>
    /// Interaction logic for ListItem.xaml
    /// </summary>
    public partial class CListItem : UserControl
    {
        public CListItem(string title, string text, int width, int height, int titleWidth)
        {
            InitializeComponent();
            lblTitle.Content = title;
            lblText.Text = text;
            Width = width;
            Height = height;
            TitleColumn.Width = new GridLength(titleWidth);
        }
    }
}
