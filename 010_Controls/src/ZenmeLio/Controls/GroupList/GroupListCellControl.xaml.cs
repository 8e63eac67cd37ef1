/*
 * Draws and handles one tile in a grouped player list: a group, a player, an add-group or
 * add-player placeholder, or an empty cell. The constructor fixes the tile's style, row number and
 * data and sets its tooltip and button visibility. SetStyle then draws the text from the stored
 * style and the background from the style it is given, which lets the hover look be applied and
 * undone. Mouse handlers work with the parent screen: pressing a group or player starts a drag,
 * entering another tile during a drag registers it as the drop target and shows insert markers,
 * and a press and release inside an add tile adds a group or player. A double-click or the edit
 * button opens the editor, and the live preview button opens a connection dialogue when the
 * licence is Pro.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BraraRia;
using BraraRia.Configuration;
using static BraraRia.Configuration.CConfigs;
using ZenmeLio.Controls.Polygons;
using ZenmeLio.Data;
using ZenmeLio.Editors;
using Microsoft.Win32;

namespace ZenmeLio.Controls
{
    /// <summary>
    /// Interaction logic for GroupListCellControl.xaml
    /// </summary>
    public partial class ListCellControl : UserControl
    {
        public ListScreen? parentScreen;
        public CellSource source = new CellSource();        
        private CellStyle style = CellStyle.sEmpty;
        /// <summary>
        /// Row index handed to the CThemes colour functions, so each row gets its own background
        /// shade.
        /// </summary>
        private int lineNumber;
        /// <summary>
        /// Set on a left press and cleared on mouse up and on mouse leave, so an add action fires
        /// only when both press and release happen inside this tile.
        /// </summary>
        private bool mouseDowned;
        
        public ListCellControl()
        {
            this.InitializeComponent();
        }
        public ListCellControl(ListScreen _parentScreen, CellStyle _style, int _lineNumber, CGroupData _group, CPlayerData _player, float width, float height)
        {
            this.InitializeComponent();
            this.style = _style;
            this.parentScreen = _parentScreen;
            this.source.player = _player;
            this.source.group = _group;
            // Both insert markers start hidden; they appear only while a drag hovers over this
            // tile.
            this.showRowInsertLine(false);
            this.showCellInsertLine(false);

            this.ToolTip = null;
            if (this.style == CellStyle.sAddGroup)
            {
                this.ToolTip = "Add Group";
            }
            if (this.style == CellStyle.sAddPlayer)
            {
                this.ToolTip = "Add Player";
            }
            
            this.Width = width;
            this.Height = height;
            this.lineNumber = _lineNumber;
            // Hidden rather than Collapsed, so the button keeps its layout space on add and empty
            // tiles.
            this.btnEdit.Visibility = (style == CellStyle.sGroup || style == CellStyle.sPlayer) ? Visibility.Visible : Visibility.Hidden;
            this.btnEdit.ToolTip = style == CellStyle.sGroup ? "Edit Group" : "Edit Player";
            this.btnLivePreview.Visibility = (style == CellStyle.sGroup) ? Visibility.Visible : Visibility.Hidden;
            // The "Pro" badge on the live preview button shows only when the licence is not Pro.
            this.btnLivePreview.lblPro.Visibility = parentScreen.owner.m_licence.IsPro() ? Visibility.Hidden : Visibility.Visible;
            this.lblLivePreviewError.Visibility = Visibility.Hidden;
            this.SetStyle(this.style);
        }

        /// <summary>
        /// Redraws with the stored style, for example after hover or after the group or player data
        /// changed.
        /// </summary>
        public void refresh() 
        {
            this.SetStyle(this.style);
        }

        /// <summary>
        /// True when the stored style equals any argument; with no arguments it returns false.
        /// </summary>
        public bool isStyle(params CellStyle[] styles)
        {
            foreach(CellStyle s in styles)
            {
                if (this.style == s) return true;
            }
            return false;
        }

        /// <summary>
        /// Assigning Text replaces all earlier inlines, so repeated calls do not pile up subtitles;
        /// a non-empty subtitle is then added as a second line in its own size and weight.
        /// </summary>
        public void SetLabels(string text, Brush colour, double textFontSize, FontWeight testFontWeight, string subtitle, double subtitleFontSize, FontWeight subtitleFontWeight)
        {
            this.lblText.Text = text;            
            this.lblText.FontSize = textFontSize;
            this.lblText.FontWeight = testFontWeight;
            if (!String.IsNullOrEmpty(subtitle))
            {
                this.lblText.Inlines.Add(new Run("\n" + subtitle) { FontWeight = subtitleFontWeight, FontSize = subtitleFontSize });
            }
        }
        /// <summary>
        /// Text and fonts always follow the stored style, while _style only picks the background.
        /// For example, a hovered player tile in row 3 keeps "name\n(id)" and its subtitle but gets
        /// getRowColourHover(3) as its background.
        /// </summary>
        public void SetStyle(CellStyle _style)
        {
            string textString = "";
            double textFontSize = 12;
            FontWeight textFontWeight = System.Windows.FontWeights.Normal;
            switch (this.style)
            {
                case CellStyle.sPlayer:
                    // A player shows its name with its id in brackets on the next line, such as
                    // "Stage\n(4)".
                    textString = this.source.player.settings.name + "\n(" + this.source.player.settings.id + ")";
                    textFontSize = 12;
                    textFontWeight = System.Windows.FontWeights.Normal;
                    break;
                case CellStyle.sGroup:
                    textString = this.source.group.name;
                    textFontSize = 18;
                    textFontWeight = System.Windows.FontWeights.Normal;
                    break;
                case CellStyle.sAddPlayer:
                case CellStyle.sAddGroup:
                    textString = "+";
                    textFontSize = 14;
                    textFontWeight = System.Windows.FontWeights.Bold;
                    break;
            }

            string subtitleString = "";
            double subtitleFontSize = 12;
            FontWeight subtitleFontWeight = System.Windows.FontWeights.Normal;
            if (style == CellStyle.sPlayer)
            {
                // A sync value of 1 marks the player as sync master. Any other value gives a
                // single space, which is non-empty, so SetLabels still adds a blank second line.
                subtitleString += this.source.player.settings.sync == 1 ? "Sync Master" : " ";;
                subtitleFontSize = 12;
                subtitleFontWeight = FontWeights.Bold;
            }

            switch (_style)
            {
                case CellStyle.sPlayer:
                    // Player, add-player and empty tiles use the normal row colour; group and
                    // add-group tiles use the darker shade.
                    SetLabels(textString, CThemes.getRowColour(this.lineNumber), textFontSize, textFontWeight, subtitleString, subtitleFontSize, subtitleFontWeight);
                    this.border.Background = CThemes.getRowColour(this.lineNumber);
                    break;
                case CellStyle.sGroup:
                    SetLabels(textString, CThemes.getRowColourDk(this.lineNumber), textFontSize, textFontWeight, subtitleString, subtitleFontSize, subtitleFontWeight);
                    this.border.Background = CThemes.getRowColourDk(this.lineNumber);
                    break;
                case CellStyle.sAddPlayer:
                    SetLabels(textString, CThemes.getRowColour(this.lineNumber), textFontSize, textFontWeight, subtitleString, subtitleFontSize, subtitleFontWeight);
                    this.border.Background = CThemes.getRowColour(this.lineNumber);
                    break;
                case CellStyle.sAddGroup:
                    SetLabels(textString, CThemes.getRowColourDk(this.lineNumber), textFontSize, textFontWeight, subtitleString, subtitleFontSize, subtitleFontWeight);
                    this.border.Background = CThemes.getRowColourDk(this.lineNumber);
                    break;
                case CellStyle.sEmpty:
                    SetLabels(textString, CThemes.getRowColour(this.lineNumber), textFontSize, textFontWeight, subtitleString, subtitleFontSize, subtitleFontWeight);
                    this.border.Background = CThemes.getRowColour(this.lineNumber);
                    break;
                case CellStyle.sHover:
                    SetLabels(textString, CThemes.getRowColourHover(this.lineNumber), textFontSize, textFontWeight, subtitleString, subtitleFontSize, subtitleFontWeight);
                    this.border.Background = CThemes.getRowColourHover(this.lineNumber);
                    break;
                default:
                    // Any other style value gets blank text on the normal row colour.
                    SetLabels("", CThemes.getRowColour(this.lineNumber), 12, textFontWeight, "", 12, subtitleFontWeight);
                    this.border.Background = CThemes.getRowColour(this.lineNumber);
                    break;
            }
        }

        /// <summary>
        /// Only the left button counts. A press on a group or player tile begins a drag on the
        /// parent screen.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.mouseDowned = true;
                if (this.parentScreen != null)
                {
                    if (this.style == CellStyle.sGroup)
                    {
                        this.parentScreen.startDragGroup(this);
                    }
                    if (this.style == CellStyle.sPlayer)
                    {
                        this.parentScreen.startDragPlayer(this);
                    }
                }
                
            }
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Scrolls this tile into view. The add action needs the control to be enabled and the
            // press to have started here, and the flag is cleared in every case.
            this.BringIntoView();
            if (this.IsEnabled && this.mouseDowned)
            {
                if (this.style == CellStyle.sAddGroup)
                {
                    this.parentScreen.addGroup();
                }
                if (this.style == CellStyle.sAddPlayer)
                {
                    this.parentScreen.addPlayer(this.source.group);
                }
            }
            this.mouseDowned = false;
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            if(this.parentScreen != null)
            {
                // While a group is dragged, any group tile becomes the drop target and shows the
                // row insert lines for its group.
                if(this.style == CellStyle.sGroup && this.parentScreen.draggedGroupSrc != null)
                {
                    this.parentScreen.setDraggedGroupDst(this);
                    this.parentScreen.showRowInsertLines(this.source.group, true);
                }

                // While a player is dragged, only tiles in the dragged player's group can become
                // the target, so players can be reordered only within their own group.
                if(this.parentScreen.draggedPlayerSrc != null && this.source.group == this.parentScreen.draggedPlayerSrc.source.group)
                {
                    this.parentScreen.setDraggedPlayerDst(this);
                    this.showCellInsertLine(true);
                }
            }
            
            if (this.IsEnabled)
            {
                // Only interactive styles get the hover look; empty tiles keep their colour.
                if (this.style == CellStyle.sPlayer || this.style == CellStyle.sGroup || this.style == CellStyle.sAddPlayer || this.style == CellStyle.sAddGroup)
                {
                    this.SetStyle(CellStyle.sHover);
                }
            }            
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // Clearing the flag here means pressing in this tile and releasing elsewhere does not
            // trigger an add.
            this.mouseDowned = false;
            if(this.parentScreen != null)
            {
                if (this.style == CellStyle.sGroup && this.parentScreen.draggedGroupSrc != null)
                {
                    this.parentScreen.setDraggedGroupDst(null);
                    this.parentScreen.showRowInsertLines(this.source.group, false);
                }

                // Any player drag target is cleared on leave, whichever group this tile belongs
                // to.
                if (this.parentScreen.draggedPlayerSrc != null)
                {
                    this.parentScreen.setDraggedPlayerDst(null);
                    this.showCellInsertLine(false);
                }
            }
            
            if (this.IsEnabled)
            {
                if (this.style == CellStyle.sPlayer || this.style == CellStyle.sGroup || this.style == CellStyle.sAddPlayer || this.style == CellStyle.sAddGroup)
                {
                    // Restores the tile's own look after hover.
                    this.SetStyle(this.style);
                }
            }           
        }

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.style == CellStyle.sGroup && this.source.group != null)
            {
                // The screen is rebuilt only when group editing returns true; the result of player
                // editing is not used.
                if(this.parentScreen.owner.edit(null, this.source.group, null)) this.parentScreen.Populate(true);
            }
            if (this.style == CellStyle.sPlayer && this.source.player != null)
            {
                this.parentScreen.owner.edit(this.source.player, null, null);                
            }
        }

        public void showRowInsertLine(bool visible)
        {            
            // Collapsed, so the hidden marker takes no layout space.
            this.rctInsert.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void showCellInsertLine(bool visible)
        {
            // The insert cue is shown by switching the border to the insert colour and back to the
            // normal line colour.
            this.border.BorderBrush = visible ? CThemes.getInsertColour() : CThemes.getLineColour();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the double-click path; that handler never reads its event arguments, so
            // passing null is fine there.
            this.UserControl_MouseDoubleClick(sender, null);
        }

        private void btnLivePreview_Click(object sender, RoutedEventArgs e)
        {
            // Needs a Pro licence and a group. It passes the group name and the owner's tcp data
            // with an empty third argument.
            if(this.parentScreen.owner.m_licence.IsPro() && this.source.group != null)
            {
                this.parentScreen.owner.livePreviewManager.openConnectionDialogue(this.source.group.name, this.parentScreen.owner.data.tcp, "");
            }
        }
    }
}
