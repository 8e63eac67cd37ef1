/*
 * Lets the user pick one or more Project Apps from the repository list returned by
 * GetRepoList(false). The caller reads cbProjectApps.SelectedItems once ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

using BraraRia;

namespace ZenmeLio.Dialogues
{
    /// <summary>
    /// Interaction logic for ProjectAppSelector.xaml
    /// </summary>
    public partial class ProjectAppSelector : Window
    {
        private ProjectAppsManager m_projectAppsManager;


        public ProjectAppSelector(ProjectAppsManager _projectAppsManager)
        {
            InitializeComponent();
            CThemes.setTheme(this);

            m_projectAppsManager = _projectAppsManager;

            cbProjectApps.SelectionMode = SelectionMode.Multiple;
            cbProjectApps.ItemsSource = null;
            cbProjectApps.ItemsSource = m_projectAppsManager.GetRepoList(false);

            // OK starts disabled and is enabled by cbProjectApps_SelectionChanged only while at
            // least one item is selected.
            btnOK.IsEnabled = false;
        }

        private void cbProjectApps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnOK.IsEnabled = (cbProjectApps.SelectedItems.Count > 0);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
