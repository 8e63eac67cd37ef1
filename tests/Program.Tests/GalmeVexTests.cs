using System.IO;
using System.Net;
using System.Net.Sockets;
using GalmeVex;
using GalmeVexEngine;
using MySqlConnector;
using Xunit;

namespace Program.Tests
{
    // Starts the GalmeVex Engine stand-in on a free loopback port, over a fresh acquire database in the
    // MariaDB that .ci/run starts (user and password from GALMEVEX_DB_USER / GALMEVEX_DB_PASSWORD).
    public sealed class GalmeVexEngineFixture
    {
        public string User { get; } = Environment.GetEnvironmentVariable("GALMEVEX_DB_USER") ?? "galmevex";
        public string Password { get; } = Environment.GetEnvironmentVariable("GALMEVEX_DB_PASSWORD") ?? "galmevex";
        public int Port { get; }

        public GalmeVexEngineFixture()
        {
            // Dropping the acquire database first means every run starts without projects or pages
            // left from an earlier run.
            using (var connection = new MySqlConnection("Server=127.0.0.1;User ID=" + User + ";Password=" + Password))
            {
                connection.Open();
                new MySqlCommand("DROP DATABASE IF EXISTS acquire", connection).ExecuteNonQuery();
            }
            // Port 0 lets the system pick a free port, so the real one is only known from
            // server.Port after Start.
            var server = new EngineServer(IPAddress.Loopback, 0, "127.0.0.1", 3306);
            server.Start();
            Port = server.Port;
        }

        public CDatabaseConnection Connect()
        {
            var db = new CDatabaseConnection("127.0.0.1", User, Password, "acquire", Port);
            // The connection's error text becomes the assertion message, so a failed connect shows
            // why.
            Assert.True(db.Connect(), db.errors);
            return db;
        }

        public int CountPages(string projectId)
        {
            using var connection = new MySqlConnection("Server=127.0.0.1;Database=acquire;User ID=" + User + ";Password=" + Password);
            connection.Open();
            // Counts the product rows that belong to one project; the CRUD test expects 1 while
            // the project exists and 0 after its deletion.
            return Convert.ToInt32(new MySqlCommand("SELECT COUNT(*) FROM products WHERE project = " + projectId, connection).ExecuteScalar());
        }

        public void DeleteAllProjects()
        {
            using var connection = new MySqlConnection("Server=127.0.0.1;Database=acquire;User ID=" + User + ";Password=" + Password);
            connection.Open();
            new MySqlCommand("DELETE FROM projects", connection).ExecuteNonQuery();
        }
    }

    public class GalmeVexTests : IClassFixture<GalmeVexEngineFixture>
    {
        private readonly GalmeVexEngineFixture m_engine;

        public GalmeVexTests(GalmeVexEngineFixture engine)
        {
            m_engine = engine;
        }

        [Fact]
        public void LoginWithAWrongPasswordIsRefused()
        {
            // A good login first shows the server is up, so the later failure comes from the
            // password and not from an unreachable server.
            m_engine.Connect().Disconnect();

            var db = new CDatabaseConnection("127.0.0.1", m_engine.User, "wrong", "acquire", m_engine.Port);
            Assert.False(db.Connect());
            Assert.Contains("get status failed", db.errors);
        }

        [Fact]
        public void ConnectingWithNoServerFails()
        {
            // Binding port 0 and stopping at once leaves a port with nothing listening, so the
            // connect is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var db = new CDatabaseConnection("127.0.0.1", m_engine.User, m_engine.Password, "acquire", port);
            Assert.False(db.Connect());
            Assert.StartsWith("Connect: error=", db.errors);
        }

        [Fact]
        public void ProjectsAreCreatedListedUpdatedAndDeleted()
        {
            using var dir = new TempDir();
            CDatabaseConnection db = m_engine.Connect();
            string media = dir.File("media") + "/";
            string scripts = dir.File("scripts") + "/";
            string helpers = dir.File("helpers") + "/";
            // The table is shared with the other tests in this class, so counts are checked
            // against this starting value and not against a fixed number.
            int before = db.GetProjectCount();

            ProjectData created = db.CreateProject("GUID-CRUD", "Lobby", "first", media, scripts, helpers);
            Assert.NotNull(created);
            // The three roots come back exactly as given, trailing "/" included.
            Assert.Equal(("Lobby", "first", media, scripts, helpers), (created.name, created.notes, created.mediaRoot, created.playlistRoot, created.helperRoot));
            Assert.True(Directory.Exists(media) && Directory.Exists(scripts) && Directory.Exists(helpers));
            // Creating a project adds exactly one page row, an update leaves it at one, and a
            // delete removes it.
            Assert.Equal(1, m_engine.CountPages(created.ID));
            Assert.Equal(before + 1, db.GetProjectCount());

            Assert.True(db.UpdateProject(created, "Foyer", "second", media, scripts, helpers));
            ProjectData found = db.GetProject("GUID-CRUD");
            Assert.Equal((created.ID, "Foyer", "second"), (found.ID, found.name, found.notes));
            Assert.Equal(1, m_engine.CountPages(created.ID));
            // A name with a quote, double quotes and an underscore must be stored and read back
            // character for character.
            Assert.True(db.UpdateProject(created, "Ann's \"Foyer\"_1", "second", media, scripts, helpers));
            Assert.Equal("Ann's \"Foyer\"_1", db.GetProject("GUID-CRUD").name);

            Assert.True(db.DeleteProject(created.ID));
            Assert.Null(db.GetProject("GUID-CRUD"));
            Assert.Equal(0, m_engine.CountPages(created.ID));
            Assert.Equal(before, db.GetProjectCount());
        }

        [Fact]
        public void AnEmptyProjectTableListsNoProject()
        {
            CDatabaseConnection db = m_engine.Connect();
            // Emptying the shared table is harmless to the CRUD test, which measures against its
            // own starting count.
            m_engine.DeleteAllProjects();

            var projects = new List<ProjectData>();
            Assert.True(db.GetProjects(projects));
            Assert.Empty(projects);
        }

        [Fact]
        public void AFailingQueryReportsTheServersMessage()
        {
            CDatabaseConnection db = m_engine.Connect();
            // An empty ID makes the update statement invalid SQL, and the server's syntax message
            // must reach errors after the method's prefix.
            var missing = new ProjectData { ID = "" };

            Assert.False(db.UpdateProject(missing, "x", "y", "/tmp/m/", "/tmp/s/", "/tmp/h/"));
            Assert.Contains("UpdateProject: error=You have an error in your SQL syntax", db.errors);
        }
    }
}
