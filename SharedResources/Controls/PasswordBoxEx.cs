// =====================================================================================================
// Name: PasswordBoxEx.cs
// Desc: A password box whose Password can be set and read like a property.
// =====================================================================================================

using System.Windows.Controls;

namespace TorriTro.Controls
{
    public class PasswordBoxEx : UserControl
    {
        private readonly PasswordBox m_box = new PasswordBox();

        public PasswordBoxEx()
        {
            Content = m_box;
        }

        public string Password
        {
            get { return m_box.Password; }
            set { m_box.Password = value; }
        }
    }
}
