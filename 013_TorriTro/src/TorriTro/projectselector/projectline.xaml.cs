/*
 * One clickable row in the project list, which adds itself to the given StackPanel and reports
 * actions upward through three callbacks keyed by projectID. Press, move and release are combined
 * so that dragging with the left button scrolls the owning ScrollViewer. A release counts as a
 * selection only if the scroll offset did not change since the press. Hover swaps the background
 * to a hover colour and, in manage mode only, shows the edit and delete buttons.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraraRia;
using System.Windows.Threading;
using GalmeVex;
using System.Security.Cryptography;



namespace ProjectManagement
{
    /// <summary>
    /// Interaction logic for ProjectLine.xaml
    /// </summary>
    public partial class ProjectLine : UserControl
    {
        private ScrollViewer owner;
        private bool manageMode;
        private Point scrollMousePoint;
        public Action<string> selectedCallback { get; set; }
        public Action<string> editCallback { get; set; }
        public Action<string> deleteCallback { get; set; }

        public Brush originalColour;
        /// <summary>
        /// Vertical offset of the owner at mouse-down, used both as the drag origin and to detect
        /// whether any scrolling happened.
        /// </summary>
        private double vOff = 1;

        /// <summary>
        /// Non-empty only between a mouse-down on this row and the next mouse-up, which arms drag
        /// scrolling.
        /// </summary>
        private string projectIDDown = "";
        public string projectID = "";
        private int lineNumber;

        public ProjectLine(ScrollViewer _owner, StackPanel parent, string _projectID, Brush _originalColour, bool _manageMode, int _lineNumber)
        {
            this.InitializeComponent();
            this.owner = _owner;
            this.manageMode = _manageMode;
            this.originalColour = _originalColour;
            this.projectID = _projectID;
            this.lineNumber = _lineNumber;
            this.grid.Background = this.originalColour;
            this.btnEdit.Visibility = Visibility.Hidden;
            this.btnDelete.Visibility = Visibility.Hidden;
            parent.Children.Add(this);

        }


        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            this.grid.Background = CThemes.getRowColourHover(this.lineNumber);
            this.btnEdit.Visibility = this.manageMode ? Visibility.Visible : Visibility.Hidden;
            this.btnDelete.Visibility = this.manageMode ? Visibility.Visible : Visibility.Hidden;
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            this.grid.Background = this.originalColour;
            this.btnEdit.Visibility = Visibility.Hidden;
            this.btnDelete.Visibility = Visibility.Hidden;
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The point is taken relative to the ScrollViewer, not this row, so the drag delta
            // stays correct while the row itself moves under the pointer.
            this.scrollMousePoint = e.GetPosition(this.owner);
            this.vOff = this.owner.VerticalOffset;
            this.projectIDDown = this.projectID;
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Scrolls by the pointer's travel, inverted. For example, pressing at Y=300 with
            // offset 100 and moving to Y=250 scrolls to 100 + 50 = 150.
            if(e.LeftButton == MouseButtonState.Pressed && this.projectIDDown.Length > 0)
                this.owner.ScrollToVerticalOffset(this.vOff + (this.scrollMousePoint.Y - e.GetPosition(this.owner).Y));
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Exact equality with the stored offset means any drag, even a small one, suppresses
            // selection. A release without a press on this row fails the ID check because
            // projectIDDown is "".
            if (this.projectID == this.projectIDDown && this.vOff == this.owner.VerticalOffset)
            {
                if (this.selectedCallback != null)
                    this.selectedCallback(this.projectID);
            }

            // Cleared on every release so a later move without a fresh press on this row does not
            // scroll.
            this.projectIDDown = "";
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (this.deleteCallback != null)
                this.deleteCallback(this.projectID);
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (this.editCallback != null)
                this.editCallback(this.projectID);
        }
    }
}
