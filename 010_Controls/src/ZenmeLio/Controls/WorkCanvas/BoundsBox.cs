/*
 * Lists three bounds box styles; bsRectangle is the default zero value.
 */
namespace ZenmeLio.Controls.WorkCanvas
{
    public enum BoundsStyle { bsRectangle, bsBlock, bsBorder };
}
