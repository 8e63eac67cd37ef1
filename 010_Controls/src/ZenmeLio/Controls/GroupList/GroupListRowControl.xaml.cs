/*
 * A group list row that only loads its XAML and applies the height it is given.
 */
using System.Windows.Controls;
using BraraRia;

namespace ZenmeLio.Controls
{
    /// <summary>
    /// Interaction logic for GroupListRowControl.xaml
    /// </summary>
    public partial class GrouplistRowControl : UserControl
    {
        public GrouplistRowControl(float height)
        {
            this.InitializeComponent();
            this.Height = height;
        }
    }
}
