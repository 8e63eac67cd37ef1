/*
 * Enumerates context menu targets and menu item kinds; MenuItemType starts at 1, so zero matches
 * no member.
 */
namespace ZenmeLio
{
    public enum ContextMenuType { cmtGroupCell, cmtPlayerCell, cmtOutput, cmtMonitor, cmtSliceSource, cmtSliceGroup, cmtOverlayCell, cmtOverlayMedia }
    public enum MenuItemType { mitNew = 1, mitEdit, mitCopy, mitPaste, mitDelete, mitBringToFront, mitResize }
}
