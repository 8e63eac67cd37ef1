// =====================================================================================================
// Name: CUser.cs
// Desc: A user of the editors: name, e-mail, password hash, level and rights, and the names of the
//       groups the user may use (the list itself).
// =====================================================================================================

using System.Security.Cryptography;
using System.Xml;

namespace BraraRia
{
    namespace Classes
    {
        public class CUser : List<string>
        {
            /// <summary>
            /// The values' positions, 0 to 2, index TUserLevelNames and TUserLevelIcons and are the
            /// integer that the level attribute stores, so reordering them changes how existing
            /// users files read and which name and icon a level shows.
            /// </summary>
            public enum TUserLevel { ulViewer, ulEditor, ulAdmin }

            /// <summary>
            /// Each array holds one entry per TUserLevel value, in the enum's order; levelName and
            /// levelIcon index them by that position.
            /// </summary>
            public static string[] TUserLevelNames = { "Viewer", "Editor", "Administrator" };
            public static string[] TUserLevelIcons = { "\uE890", "\uE70F", "\uE8D7" };

            public string name = "";
            public string email = "";
            public string passwordHash = "";
            /// <summary>
            /// A user built from a null node keeps these defaults: a viewer with neither right and
            /// no groups.
            /// </summary>
            public TUserLevel level = TUserLevel.ulViewer;
            public bool configurationAllowed = false;
            public bool projectManagementAllowed = false;

            // =============================================================================================
            //! A user read from its <user> node of the users file, or a blank one.
            // =============================================================================================
            public CUser(XmlNode node)
            {
                // A null node gives a blank user; CUsers builds its default user and the holder it
                // reads from a sync file this way.
                if (node == null)
                {
                    return;
                }
                name = Acquire.XmlHelper.GetValue(node, "name", "");
                email = Acquire.XmlHelper.GetValue(node, "email", "");
                passwordHash = Acquire.XmlHelper.GetValue(node, "passwordHash", "");
                // The stored integer is cast straight to the enum, so it is the level's position
                // in TUserLevel; a missing attribute falls back to viewer.
                level = (TUserLevel)Acquire.XmlHelper.GetValue(node, "level", (int)TUserLevel.ulViewer);
                configurationAllowed = Acquire.XmlHelper.GetValue(node, "configuration", false);
                projectManagementAllowed = Acquire.XmlHelper.GetValue(node, "projectManagement", false);
                // Each group child adds its name attribute to the list, in document order, with ""
                // as the default given for a missing name.
                foreach (XmlNode group in node.SelectNodes("group"))
                {
                    Add(Acquire.XmlHelper.GetValue(group, "name", ""));
                }
            }

            /// <summary>
            /// Writes the same attribute and child names that the constructor reads, so a saved
            /// user reads back the same; node must belong to a document, since its OwnerDocument
            /// creates the group children, and they are appended, not replaced.
            /// </summary>
            public void Save(XmlElement node)
            {
                node.SetAttribute("name", name);
                node.SetAttribute("email", email);
                node.SetAttribute("passwordHash", passwordHash);
                // XmlConvert writes the level as a plain integer and the rights as "true" or
                // "false", whatever the current culture.
                node.SetAttribute("level", XmlConvert.ToString((int)level));
                node.SetAttribute("configuration", XmlConvert.ToString(configurationAllowed));
                node.SetAttribute("projectManagement", XmlConvert.ToString(projectManagementAllowed));
                foreach (string group in this)
                {
                    XmlElement groupNode = node.OwnerDocument.CreateElement("group");
                    groupNode.SetAttribute("name", group);
                    node.AppendChild(groupNode);
                }
            }

            // =============================================================================================
            //! A password's stored form, "salt$hash": a random salt and the PBKDF2 (SHA-256) hash, in base 64.
            //! Given a stored form, hashes with its salt, to compare; one without '$' is a plain SHA-256 hash
            //! from an earlier users file, and is compared as such.
            // =============================================================================================
            public static string HashPassword(string password, string stored = null)
            {
                // A stored form without '$' takes the unsalted branch: the result is the base-64
                // SHA-256 of the password, which equals the stored form only for the same
                // password.
                if (stored != null && !stored.Contains('$'))
                {
                    return Acquire.Crypto.Base64(Acquire.Crypto.SHA256Bytes(password));
                }
                // To check a password, the salt is decoded from the part before '$', so the result
                // starts with the stored salt; for a stored form "S$H" it is "S$" plus a fresh
                // hash, equal to "S$H" only when the password matches. Without a stored form, 16
                // new random bytes make each call's result differ.
                byte[] salt = stored == null ? RandomNumberGenerator.GetBytes(16) : Convert.FromBase64String(stored.Split('$')[0]);
                // The iteration count (600000), the SHA-256 choice and the 32-byte length must
                // stay as they are, or no stored salted hash would match again.
                return Acquire.Crypto.Base64(salt) + "$" + Acquire.Crypto.Base64(Rfc2898DeriveBytes.Pbkdf2(password, salt, 600000, HashAlgorithmName.SHA256, 32));
            }

            public string displayName()
            {
                // With an e-mail the result is the name followed by the e-mail in angle brackets;
                // with an empty one it is just the name.
                return string.IsNullOrEmpty(email) ? name : name + " <" + email + ">";
            }

            public string levelName()
            {
                // Indexed by the level's enum position.
                return TUserLevelNames[(int)level];
            }

            public string levelIcon()
            {
                return TUserLevelIcons[(int)level];
            }

            public bool isAdmin()
            {
                return level == TUserLevel.ulAdmin;
            }

            public bool isViewer()
            {
                return level == TUserLevel.ulViewer;
            }

            public bool getConfigurationAllowed()
            {
                return configurationAllowed;
            }

            public bool getProjectManagementAllowed()
            {
                return projectManagementAllowed;
            }

            // =============================================================================================
            //! An administrator may use every group; anyone else only the groups listed for them.
            // =============================================================================================
            public bool groupAllowed(string groupName)
            {
                // List.Contains compares group names exactly, so a differently cased name is not
                // allowed to a non-administrator.
                return isAdmin() || Contains(groupName);
            }

            public string allowedGroupsStr()
            {
                // The names are joined in list order with ", ", e.g. "Lobby, Foyer"; no groups
                // gives "".
                return string.Join(", ", this);
            }

            // =============================================================================================
            //! Gives an administrator the project's groups as theirs.
            // =============================================================================================
            public void addProjectGroupNames(List<string> groupNames)
            {
                if (isAdmin())
                {
                    // ToList filters groupNames against the list as it stood before anything is
                    // added, so a name repeated within groupNames is added once for each time it
                    // appears.
                    AddRange(groupNames.Where(g => !Contains(g)).ToList());
                }
            }

            // =============================================================================================
            //! Records who saved the project last, and when.
            // =============================================================================================
            public void SaveLastSave(string fileName)
            {
                var doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
                XmlElement root = doc.CreateElement("lastsave");
                doc.AppendChild(root);
                root.SetAttribute("name", name);
                // The time is written in UTC in XmlConvert's round-trip form, whatever the
                // machine's time zone.
                root.SetAttribute("time", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));
                // An existing file of that name is overwritten.
                doc.Save(fileName);
            }
        }
    }
}
