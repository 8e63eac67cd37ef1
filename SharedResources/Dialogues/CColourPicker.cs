// =====================================================================================================
// Name: CColourPicker.cs
// Desc: Picks a colour with the system colour dialog; colours are kept as "#RRGGBB" strings.
// =====================================================================================================

using System.Text.RegularExpressions;

namespace BraraRia
{
    namespace Dialogues
    {
        public static class CColourPicker
        {
            // =============================================================================================
            //! Shows the colour dialog starting at the given colour. Returns true, with the colour set to
            //! the one picked as "#RRGGBB", when the user picks one.
            // =============================================================================================
            public static bool Show(string title, ref string colour)
            {
                using (var dialog = new System.Windows.Forms.ColorDialog())
                {
                    dialog.FullOpen = true;
                    if (IsValidColour(colour))
                    {
                        dialog.Color = System.Drawing.ColorTranslator.FromHtml(colour);
                    }
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return false;
                    }
                    colour = string.Format("#{0:X2}{1:X2}{2:X2}", dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    return true;
                }
            }

            // =============================================================================================
            //! True when the colour is in the RGB format "#RRGGBB".
            // =============================================================================================
            public static bool IsValidColour(string colour)
            {
                return colour != null && Regex.IsMatch(colour, "^#[0-9A-Fa-f]{6}$");
            }
        }
    }
}
