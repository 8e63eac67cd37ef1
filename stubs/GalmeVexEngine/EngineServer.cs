// Stand-in for the GalmeVex Engine database server (see Program.cs): accepts clients, logs each one in
// to MariaDB with the user and password it sends, then answers its queries with GalmeVex result codes.

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace GalmeVexEngine
{
    public class EngineServer
    {
        // Status and result codes of the GalmeVex protocol.
        private const ushort LOGIN_FAILURE = 900, LOGIN_OK = 901;
        private const ushort BEGIN = 1000, END = 1001, NEWROW = 1002, ROWCELL = 1003, COLNAME = 1004, AUTOINC = 1005,
            LASTCHANGE = 1006, ROWS = 1007, COLS = 1008, CODE = 1009, MESSAGE = 1010, FINISHED = 1011;

        private const string DATABASE = "acquire";

        private readonly TcpListener m_listener;
        private readonly string m_dbHost;
        private readonly int m_dbPort;

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        public EngineServer(IPAddress address, int port, string dbHost, int dbPort)
        {
            m_listener = new TcpListener(address, port);
            m_dbHost = dbHost;
            m_dbPort = dbPort;
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    Write(stream, Encoding.ASCII.GetBytes("GalmeVex Engine 1.0 (stand-in)\nLogin: "));
                    string user = ReadLogin(stream);
                    string password = ReadString(stream);

                    var builder = new MySqlConnectionStringBuilder { Server = m_dbHost, Port = (uint)m_dbPort, UserID = user, Password = password };
                    using var connection = new MySqlConnection(builder.ConnectionString);
                    try
                    {
                        connection.Open();
                        EnsureDatabase(connection);
                    }
                    catch (MySqlException)
                    {
                        WriteCode(stream, LOGIN_FAILURE);
                        return;
                    }
                    WriteCode(stream, LOGIN_OK);

                    string query;
                    while ((query = ReadString(stream)) != null)
                    {
                        RunQuery(stream, connection, query);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        // Applies the schema shipped beside this program when the acquire database or its tables are missing.
        private static void EnsureDatabase(MySqlConnection connection)
        {
            using var check = new MySqlCommand("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = @name", connection);
            check.Parameters.AddWithValue("@name", DATABASE);
            if (Convert.ToInt32(check.ExecuteScalar()) == 0)
            {
                string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "acquire.sql"));
                using var create = new MySqlCommand(schema, connection);
                create.ExecuteNonQuery();
            }
        }

        private static void RunQuery(Stream stream, MySqlConnection connection, string query)
        {
            WriteCode(stream, BEGIN);
            // The engine's escapes, as the client's escapeString writes them, in MariaDB's terms: \s is ", \q is ',
            // \b a tab, \z Ctrl+Z; \% and \_ are the characters themselves.
            query = Regex.Replace(query, "\\\\(.)", m => m.Groups[1].Value switch
            {
                "s" => "\\\"", "q" => "\\'", "b" => "\\t", "z" => "\\Z", "%" => "%", "_" => "_", _ => m.Value
            });
            try
            {
                // The engine's own dialect names the database as a string: use "name".
                Match use = Regex.Match(query, "^\\s*use\\s+\"([^\"]*)\"\\s*$", RegexOptions.IgnoreCase);
                if (use.Success)
                {
                    connection.ChangeDatabase(use.Groups[1].Value);
                }
                else
                {
                    WriteResults(stream, connection, query);
                }
                WriteCode(stream, END);
                WriteCode(stream, CODE, 0u);
            }
            catch (MySqlException e)
            {
                WriteCode(stream, CODE, (uint)e.Number);
                WriteCode(stream, MESSAGE, e.Message);
            }
            WriteCode(stream, FINISHED);
        }

        // A result set as its columns, row count and rows; otherwise the insert id and the rows changed.
        private static void WriteResults(Stream stream, MySqlConnection connection, string query)
        {
            using var command = new MySqlCommand(query, connection);
            using var reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                reader.Close();
                WriteCode(stream, AUTOINC, (uint)command.LastInsertedId);
                WriteCode(stream, LASTCHANGE, (uint)Math.Max(0, reader.RecordsAffected));
                return;
            }
            WriteCode(stream, COLS, (uint)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                WriteCode(stream, COLNAME, reader.GetName(i));
            }
            var rows = new List<string[]>();
            while (reader.Read())
            {
                var row = new string[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[i] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                }
                rows.Add(row);
            }
            WriteCode(stream, ROWS, (uint)rows.Count);
            foreach (string[] row in rows)
            {
                WriteCode(stream, NEWROW);
                foreach (string cell in row)
                {
                    WriteCode(stream, ROWCELL, cell);
                }
            }
        }

        // The login line: a 0x05 byte, then the user name up to a new line.
        private static string ReadLogin(Stream stream)
        {
            var user = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    throw new IOException("closed during login");
                }
                if (b != 5)
                {
                    user.Append((char)b);
                }
            }
            return user.ToString();
        }

        // A length-prefixed string (int32 little-endian length, then ASCII); null at the end of the stream.
        private static string ReadString(Stream stream)
        {
            byte[] length = new byte[4];
            if (stream.ReadAtLeast(length, 4, false) < 4)
            {
                return null;
            }
            byte[] data = new byte[BitConverter.ToInt32(length, 0)];
            stream.ReadExactly(data);
            return Encoding.ASCII.GetString(data);
        }

        private static void WriteCode(Stream stream, ushort code)
        {
            Write(stream, BitConverter.GetBytes(code));
        }

        private static void WriteCode(Stream stream, ushort code, uint value)
        {
            WriteCode(stream, code);
            Write(stream, BitConverter.GetBytes(value));
        }

        private static void WriteCode(Stream stream, ushort code, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            WriteCode(stream, code, (uint)data.Length);
            Write(stream, data);
        }

        private static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }
    }
}
