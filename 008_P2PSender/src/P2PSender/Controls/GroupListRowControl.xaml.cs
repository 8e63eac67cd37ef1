/*
 * Creates a list row control from its XAML and sets its height to the given value.
 */
using System.Windows;
using System.Windows.Controls;

namespace P2P
{
    /// <summary>
    /// Interaction logic for GrouplistRowControl.xaml
    /// </summary>
    public partial class GrouplistRowControl : UserControl
    {
        public GrouplistRowControl(float height)
        {
            InitializeComponent();
            this.Height = height;
        }
    }
}
