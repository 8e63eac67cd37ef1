// =====================================================================================================
// Name: CUsers.cs
// Desc: The users of the editors, kept in users.xml in the shared folder (else the Acquire folder):
//         <users><user name email passwordHash level configuration projectManagement><group name/>...
//       and the sync file of a project, which says who is editing it.
// =====================================================================================================

using System.IO;
using System.Xml;

namespace BraraRia
{
    namespace Classes
    {
        public class CUsers : List<CUser>
        {
            public const string DEFAULT_USER_NAME = "Administrator";

            private string m_fileName = "";

            public string fileName()
            {
                return m_fileName;
            }

            // =============================================================================================
            //! Loads the users file (null: users.xml in the shared folder). Without a file there is only the
            //! default user: an administrator with no password. A file that can't be read gives no user.
            // =============================================================================================
            public void load(string _fileName)
            {
                m_fileName = _fileName ?? DefaultFileName();
                Clear();
                var doc = new XmlDocument();
                try
                {
                    doc.Load(m_fileName);
                    foreach (XmlNode node in doc.DocumentElement.SelectNodes("user"))
                    {
                        Add(new CUser(node));
                    }
                }
                catch when (File.Exists(m_fileName))
                {
                    Clear();
                    return;
                }
                catch
                {
                }
                if (Count == 0)
                {
                    Add(new CUser(null) { name = DEFAULT_USER_NAME, level = CUser.TUserLevel.ulAdmin, configurationAllowed = true, projectManagementAllowed = true });
                }
            }

            public void save()
            {
                var doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
                XmlElement root = doc.CreateElement("users");
                doc.AppendChild(root);
                foreach (CUser user in this)
                {
                    XmlElement node = doc.CreateElement("user");
                    root.AppendChild(node);
                    user.Save(node);
                }
                doc.Save(m_fileName);
            }

            private static string DefaultFileName()
            {
                string folder = Acquire.ExternalEvents.findAdvancedSharedFolder();
                return (string.IsNullOrEmpty(folder) ? Acquire.Utils.FindAcquireFolder(true) : folder) + "users.xml";
            }

            // =============================================================================================
            //! The only user, when there is just one and it has no password: no sign-in is needed.
            // =============================================================================================
            public CUser defaultUserOnly()
            {
                return (Count == 1 && string.IsNullOrEmpty(this[0].passwordHash)) ? this[0] : null;
            }

            // =============================================================================================
            //! The user with this name (any case) and password (or password hash), or null.
            // =============================================================================================
            public CUser getUser(string userName, string password, bool passwordIsHash)
            {
                return this.FirstOrDefault(u => string.Equals(u.name, userName, StringComparison.OrdinalIgnoreCase)
                    && (u.passwordHash == (passwordIsHash ? password : CUser.HashPassword(password, u.passwordHash)) || (string.IsNullOrEmpty(u.passwordHash) && string.IsNullOrEmpty(password))));
            }

            // =============================================================================================
            //! Who is editing the project, from its sync file: true, with their name and e-mail in into.
            // =============================================================================================
            public static bool GetSyncUser(string syncFile, CUser into)
            {
                var doc = new XmlDocument();
                try
                {
                    doc.Load(syncFile);
                    into.name = Acquire.XmlHelper.GetValue(doc.DocumentElement, "name", "");
                    into.email = Acquire.XmlHelper.GetValue(doc.DocumentElement, "email", "");
                    return !string.IsNullOrEmpty(into.name);
                }
                catch
                {
                    return false;
                }
            }

            public static void SetSyncUser(string syncFile, CUser user)
            {
                try
                {
                    var doc = new XmlDocument();
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
                    XmlElement root = doc.CreateElement("sync");
                    doc.AppendChild(root);
                    root.SetAttribute("name", user.name);
                    root.SetAttribute("email", user.email);
                    doc.Save(syncFile);
                }
                catch
                {
                }
            }

            // =============================================================================================
            //! Releases the project, when this user holds it.
            // =============================================================================================
            public static void DeleteSyncUser(string syncFile, CUser user)
            {
                var holder = new CUser(null);
                if (GetSyncUser(syncFile, holder) && holder.name == user.name)
                {
                    try
                    {
                        File.Delete(syncFile);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
