/*
 * Covers the users list and its users: a users file written and read back with hashed passwords,
 * sign-in by name and password, the default administrator that signs in when no file exists,
 * rights by level and group, the sync file that shows who edits a project, and the last-save
 * record. Each test works in its own TempDir, so no real users file is read or written.
 */
using System.IO;
using System.Xml;
using BraraRia.Classes;
using Xunit;

namespace Program.Tests
{
    public class UsersTests
    {
        /// <summary>
        /// load must come first: it sets the file name that save writes to. A file that is missing
        /// there yields only the default user, which Clear removes before the two test users are
        /// added.
        /// </summary>
        private static CUsers TwoUsers(TempDir dir)
        {
            var users = new CUsers();
            users.load(dir.File("users.xml"));
            users.Clear();
            users.Add(new CUser(null) { name = "Ann", email = "ann@example.com", passwordHash = CUser.HashPassword("secret"), level = CUser.TUserLevel.ulAdmin, configurationAllowed = true });
            var bob = new CUser(null) { name = "Bob", passwordHash = CUser.HashPassword("hunter2"), level = CUser.TUserLevel.ulEditor };
            bob.AddRange(new[] { "Lobby", "Foyer" });
            users.Add(bob);
            users.save();
            return users;
        }

        [Fact]
        public void UsersFileKeepsTwoUsersWithHashedPasswords()
        {
            using var dir = new TempDir();
            TwoUsers(dir);
            string text = File.ReadAllText(dir.File("users.xml"));
            // Only the salted hash reaches the file, never the plain password.
            Assert.DoesNotContain("secret", text);

            var users = new CUsers();
            users.load(dir.File("users.xml"));
            Assert.Equal(dir.File("users.xml"), users.fileName());
            Assert.Equal(new[] { "Ann", "Bob" }, users.Select(u => u.name));
            CUser bob = users[1];
            Assert.Equal((CUser.TUserLevel.ulEditor, false, "Lobby, Foyer"), (bob.level, bob.configurationAllowed, bob.allowedGroupsStr()));
            Assert.Equal("Ann <ann@example.com>", users[0].displayName());
            // With two users, or any user with a password, sign-in is always asked for.
            Assert.Null(users.defaultUserOnly());
        }

        [Fact]
        public void SignInTakesTheRightPasswordOnly()
        {
            using var dir = new TempDir();
            CUsers users = TwoUsers(dir);

            // The name matches in any case, but the password must match exactly, and an empty
            // password does not sign in a user who has a hash.
            Assert.Same(users[1], users.getUser("bob", "hunter2", false));
            Assert.Null(users.getUser("Bob", "Hunter2", false));
            Assert.Null(users.getUser("Bob", "", false));
            // With passwordIsHash set, the stored hash string itself is accepted as-is.
            Assert.Same(users[0], users.getUser("Ann", users[0].passwordHash, true));

            // Each new hash draws a fresh salt, so hashing the same password twice gives different
            // stored forms.
            Assert.NotEqual(users[1].passwordHash, CUser.HashPassword("hunter2"));
            // A stored form without '$', the unsalted SHA-256 in base 64, is still accepted.
            var cy = new CUser(null) { name = "Cy", passwordHash = Acquire.Crypto.Base64(Acquire.Crypto.SHA256Bytes("pass")) };
            users.Add(cy);
            Assert.Same(cy, users.getUser("Cy", "pass", false));
        }

        [Fact]
        public void WithoutAUsersFileTheDefaultUserSignsInWithoutAsking()
        {
            using var dir = new TempDir();
            var users = new CUsers();
            users.load(dir.File("missing.xml"));

            CUser user = users.defaultUserOnly();
            Assert.NotNull(user);
            Assert.True(user.isAdmin() && user.getConfigurationAllowed() && user.getProjectManagementAllowed());

            // A users file that exists but cannot be parsed yields no users: no default user, and
            // the default name with no password finds nobody.
            File.WriteAllText(dir.File("users.xml"), "<users><user name=\"Ann\"");
            users.load(dir.File("users.xml"));
            Assert.Null(users.defaultUserOnly() ?? users.getUser(CUsers.DEFAULT_USER_NAME, "", false));
        }

        [Fact]
        public void RightsFollowTheLevelAndTheGroups()
        {
            using var dir = new TempDir();
            CUsers users = TwoUsers(dir);
            CUser ann = users[0], bob = users[1];
            var viewer = new CUser(null) { name = "Vic" };

            Assert.Equal(("Administrator", true, false), (ann.levelName(), ann.isAdmin(), ann.isViewer()));
            Assert.Equal(("Editor", false, false), (bob.levelName(), bob.isAdmin(), bob.isViewer()));
            Assert.Equal(("Viewer", false, true), (viewer.levelName(), viewer.isAdmin(), viewer.isViewer()));
            Assert.True(ann.groupAllowed("Stage"));
            Assert.True(bob.groupAllowed("Lobby"));
            Assert.False(bob.groupAllowed("Stage"));

            var projectGroups = new List<string> { "Lobby", "Stage" };
            // The administrator gains the project's groups; the editor's list is unchanged, so
            // Stage stays closed to them.
            ann.addProjectGroupNames(projectGroups);
            bob.addProjectGroupNames(projectGroups);
            Assert.Equal("Lobby, Stage", ann.allowedGroupsStr());
            Assert.False(bob.groupAllowed("Stage"));
        }

        [Fact]
        public void TheSyncFileShowsWhoIsEditingUntilTheyRelease()
        {
            using var dir = new TempDir();
            CUsers users = TwoUsers(dir);
            string syncFile = dir.File("sync.xml");

            CUsers.SetSyncUser(syncFile, users[0]);
            var seen = new CUser(null);
            Assert.True(CUsers.GetSyncUser(syncFile, seen));
            Assert.Equal("Ann <ann@example.com>", seen.displayName());

            // A user who does not hold the project cannot release it; the file stays until its
            // holder releases it.
            CUsers.DeleteSyncUser(syncFile, users[1]);
            Assert.True(CUsers.GetSyncUser(syncFile, new CUser(null)));
            CUsers.DeleteSyncUser(syncFile, users[0]);
            Assert.False(CUsers.GetSyncUser(syncFile, new CUser(null)));
        }

        [Fact]
        public void LastSaveRecordsTheUser()
        {
            using var dir = new TempDir();
            new CUser(null) { name = "Ann" }.SaveLastSave(dir.File("lastsave.xml"));

            var doc = new XmlDocument();
            doc.Load(dir.File("lastsave.xml"));
            Assert.Equal("Ann", doc.DocumentElement.GetAttribute("name"));
        }
    }
}
