/*
 * Fills a stack panel with one check item for each project app from the manager, followed by a
 * spacer label, and shows or hides the control by whether the panel has children. setPlayer passes
 * a player id to every check item.
 */
using ZenmeLio.Controls.General;
using System.Windows;
using System.Windows.Controls;

namespace ZenmeLio.Controls
{
	/// <summary>
	/// Interaction logic for ProjectAppsCheckList.xaml
	/// </summary>
	public partial class ProjectAppsCheckListControl : UserControl
	{
		public ProjectAppsCheckListControl()
		{
			InitializeComponent();
		}

		public void populate(BraraRia.ProjectAppsManager projectAppsManager)
		{
			if(projectAppsManager!=null)
			{
				spProjectAppsList.Children.Clear();

				foreach (BraraRia.ProjectApp item in projectAppsManager.GetProjectList(false))
				{
					ProjectAppsCheckListItem projectAppsCheckListItem = new ProjectAppsCheckListItem(item);
					spProjectAppsList.Children.Add(projectAppsCheckListItem);
				}

				var spacer = new Label();
				spacer.Height = 10;

				spProjectAppsList.Children.Add(spacer);

				// The spacer is always added, so the count is at least 1 and the control is always
				// visible after populate runs with a manager.
				Visibility = spProjectAppsList.Children.Count>0? Visibility.Visible: Visibility.Collapsed;
			}
		}

		public void setPlayer(string playerId)
		{
			// The type check skips the spacer label, which is not a check item.
			foreach(object child in spProjectAppsList.Children)
			{
				if(child is ProjectAppsCheckListItem)
				{
					(child as ProjectAppsCheckListItem).setPlayer(playerId);
				}
			}
		}

		public void showProFlags(bool isPro)
		{
			lblTitlePro.Visibility = isPro? Visibility.Collapsed: Visibility.Visible;
		}
	}
}
