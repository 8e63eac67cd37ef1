/*
 * Lists three canvas kinds; ctOutputs is the default zero value.
 */
namespace ZenmeLio.Controls.WorkCanvas
{
	public enum CanvasType { ctOutputs, ctMonitors, ctOverlay };
}
