/*
 * A cell in a transition-presets row that highlights itself on mouse or drag hover and records
 * itself as its row owner's owner's highlighted control. Once armed by a press, it starts a
 * drag-and-drop of itself when the mouse moves with the left button held. A row-index cell instead
 * asks that owner to start dragging the whole row.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;


namespace BraraRia
{
    /// <summary>
    /// Interaction logic for TransitionPresetsCellControl.xaml
    /// </summary>
    public partial class CTransitionPresetsCellControl : UserControl
    {
        public bool canDrag			    = true;
        public CTransitionPresetsPlayer tpPlayer;
        bool _startDragOnMove;
        public CTransitionPresetsRowControl owner;
        public bool isRowIndexCell;

        public CTransitionPresetsCellControl(CTransitionPresetsRowControl _owner)
        {
            owner	= _owner;
            tpPlayer = null;
            Initialize();
        }

        public CTransitionPresetsCellControl(CTransitionPresetsRowControl _owner, CTransitionPresetsPlayer _tpPlayer)
        {
            owner = _owner;
            tpPlayer = _tpPlayer;
            Initialize();
        }

        void Initialize()
        {
            InitializeComponent();

            Visibility = System.Windows.Visibility.Visible;
            border.Background			= new SolidColorBrush(Colors.Transparent);
            border.BorderBrush 			= CThemes.getLineColour();
            border.AllowDrop = true;
        }

        public void deselect()
        {
            // Reuses the leave handler with null args, which clears the background and the
            // highlighted control.
            UserControl_MouseLeave(this, null);
        }

        void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Requires a non-null owner, because lineNumber is read before the null check below.
            Background = CThemes.getRowColourHover(owner.lineNumber); ;
            if (owner != null && owner.owner != null)
            {
                owner.owner.highlightedControl = this;


                // Making the cell focusable and focusing it lets keyboard input reach the hovered
                // cell.
                this.Focusable = true;
                this.Focus();
            }
        }


        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            Background = null;
            if (owner != null && owner.owner != null)
            {
                owner.owner.highlightedControl = null;
            }
        }

        void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            // Drag hover gets the same highlight as mouse hover, and the hover handlers never read
            // their args, so null is passed.
            UserControl_MouseEnter(sender, null);
        }

        void UserControl_DragLeave(object sender, DragEventArgs e)
        {
            UserControl_MouseLeave(sender, null);
        }


        void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            owner.owner.ClearAllSelected(null);
            // A press only arms the drag: it starts on the next move with the left button held,
            // and mouse up disarms it.
            _startDragOnMove = true;
        }

        void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _startDragOnMove = false;
        }

        void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (_startDragOnMove && e.LeftButton == MouseButtonState.Pressed)
            {
                if(canDrag)
                    DragDrop.DoDragDrop(this, this, DragDropEffects.Move); 
                // Disarmed whether or not canDrag allowed the drag, so one press starts at most
                // one drag.
                _startDragOnMove = false;
            }
        }

        private void border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the row-index cell starts a row drag, and only on a left press with both owner
            // levels present.
            if (isRowIndexCell && e.LeftButton == MouseButtonState.Pressed && owner != null && owner.owner != null)
            {
                owner.owner.startDragRow(owner);
            }
        }

        public void debugDisable()
        {
            IsEnabled = false;
            Background = CThemes.getWarningColour(); 
        }
    }
}
