// =====================================================================================================
// Name: DeploySelector.xaml.cs
// Desc: Asks how to deploy the project: Point2Point, the PLUS! Network scheduler or a manual deployment,
//       and whether the players then switch to the default playlist (the last choice is kept).
// =====================================================================================================

using BraraRia;
using BraraRia.Configuration;
using System.Windows;

namespace TorriTro.Dialogues
{
    public partial class DeploySelector : Window
    {
        public enum DeployType { P2P, PlusNetwork, Manual }

        public DeployType deployType = DeployType.P2P;

        public DeploySelector()
        {
            InitializeComponent();
            CThemes.setTheme(this);
            cbSwitchToDefault.IsChecked = CConfigs.switchToDefaultPlaylistOnDeploy;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            deployType = rbManual.IsChecked == true ? DeployType.Manual : rbPlusNetwork.IsChecked == true ? DeployType.PlusNetwork : DeployType.P2P;
            DialogResult = true;
        }
    }
}
