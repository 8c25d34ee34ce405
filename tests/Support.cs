/*
 * Shared fixtures for the tests. TestDatabase rebuilds the database from the AccessTrack.sql
 * script and seeds device rows. LinePeer is a line-based TCP connection with a five-second read
 * timeout, and Terminal is a loopback listener that the program dials as if it were a device.
 * ManagerHost builds the program's form on one long-lived STA thread running a message loop, runs
 * every form call through Invoke and reads private fields by reflection. Parallel test runs are
 * switched off for the assembly, because all tests share one configured database and one UI
 * thread.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AccessLogic;
using AccessLogic.AccessCore;
using AccessTrackControlManager;
using Npgsql;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The test database, made afresh from AccessTrack.sql through the SQL Server stand-in.</summary>
    public static class TestDatabase
    {
        public static void Reset()
        {
            // The database to rebuild is named by the configured AccessTrack connection string. A
            // second builder points the same server at the postgres database, because a connection
            // cannot be opened to a database that does not exist yet.
            string connectionString = ConfigurationManager.ConnectionStrings["AccessTrack"].ConnectionString;
            NpgsqlConnectionStringBuilder server = new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres" };
            string name = new NpgsqlConnectionStringBuilder(connectionString).Database;
            using (NpgsqlConnection connection = new NpgsqlConnection(server.ConnectionString))
            {
                connection.Open();
                // ExecuteScalar returns a boxed count, so it is compared as text; "0" means the
                // database has to be created first.
                if (new NpgsqlCommand("SELECT COUNT(*) FROM pg_database WHERE datname = '" + name + "'", connection).ExecuteScalar().ToString() == "0")
                    new NpgsqlCommand("CREATE DATABASE " + name, connection).ExecuteNonQuery();
            }
            // Dropping the public schema with CASCADE removes every table and object left by the
            // previous test before the script runs again.
            DataBase.Execute("DROP SCHEMA public CASCADE; CREATE SCHEMA public;");
            // SqlServerFactory.Main takes the connection string first and then the path of
            // AccessTrack.sql, which sits under AccessLogic in the test output folder.
            SqlServerFactory.Main(new[] { connectionString, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccessLogic", "AccessTrack.sql") });
        }

        public static void AddDevice(string idDevice, int port, bool enable = true, string devicesType = "F18", string timeTrackDevicesType = "U16")
        {
            DataBase.Execute("INSERT INTO Devices (idDevices, name, ip, port, enable, devicesType, timeTrackDevicesType) VALUES (@id, @name, '127.0.0.1', @port, @enable, @type, @timeTrack)",
                             "@id", idDevice, "@name", "Terminal " + idDevice, "@port", port, "@enable", enable, "@type", devicesType, "@timeTrack", timeTrackDevicesType);
        }
    }

    /// <summary>One end of a line-based TCP connection.</summary>
    public class LinePeer : IDisposable
    {
        private readonly TcpClient _client;
        private readonly StreamReader _reader;

        public LinePeer(TcpClient client)
        {
            _client = client;
            // The five-second receive timeout makes a read that gets nothing fail with an
            // IOException, so a test does not hang.
            _client.ReceiveTimeout = 5000;
            // One reader is kept for the life of the peer because StreamReader buffers ahead; a
            // new reader would lose lines already buffered.
            _reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        }

        /// <summary>Connects to the program's TCP server, retrying while it restarts.</summary>
        public static LinePeer ConnectTo(int port)
        {
            // The exception filter catches SocketException only while attempt is below 20, so
            // there are up to 21 tries 100 ms apart. A port that never opens therefore throws
            // after about two seconds.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new LinePeer(new TcpClient("127.0.0.1", port));
                }
                catch (SocketException) when (attempt < 20)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Send(string line)
        {
            // The newline is added here, so callers pass bare lines that the other side's line
            // reader splits correctly.
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            _client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>The next line, null when the other end closed or nothing came within 5 s.</summary>
        public string ReadLine()
        {
            try
            {
                // A read timeout surfaces as IOException and is mapped to null, which is also what
                // end of stream gives.
                return _reader.ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>Reads until a line starts with the prefix; null when none comes.</summary>
        public string ReadLineStartingWith(string prefix)
        {
            string line;
            // Lines that do not match are dropped; the loop stops at the first match or at the
            // first null.
            while ((line = ReadLine()) != null && !line.StartsWith(prefix))
            {
            }
            return line;
        }

        /// <summary>
        /// Drains any pending lines and returns true at end of stream. A timeout, meaning the other
        /// end is still open but silent for five seconds, returns false.
        /// </summary>
        public bool IsClosed()
        {
            try
            {
                while (_reader.ReadLine() != null)
                {
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _client.Close();
        }
    }

    /// <summary>A terminal: listens on 127.0.0.1 for the program's connection.</summary>
    public sealed class Terminal : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public Terminal()
        {
            _listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public LinePeer Connection { get; private set; }

        /// <summary>Waits for the program to connect; false when it does not within the time.</summary>
        public bool Accept(int milliseconds = 3000)
        {
            // The asynchronous accept lets the wait be bounded. Connection is replaced only on
            // success, so connections a test kept from earlier Accept calls stay usable.
            var accept = _listener.AcceptTcpClientAsync();
            if (!accept.Wait(milliseconds))
                return false;
            Connection = new LinePeer(accept.Result);
            return true;
        }

        public void Dispose()
        {
            _listener.Stop();
            if (Connection != null)
                Connection.Dispose();
        }
    }

    /// <summary>
    /// The program's form, built over the test database on the one thread that runs the tests'
    /// message loop.
    /// </summary>
    public sealed class ManagerHost : IDisposable
    {
        /// <summary>
        /// Created once by the static initialiser, so every ManagerHost in the run shares the same
        /// UI thread and message loop.
        /// </summary>
        private static readonly Control UserInterface = StartUserInterface();

        public AccessControlManager Form { get; private set; }
        public int TcpPort { get; private set; }

        public ManagerHost()
        {
            TcpPort = FreePort();
            // The form is constructed on the UI thread so its window belongs to that message loop;
            // Invoke blocks until construction has finished.
            UserInterface.Invoke((MethodInvoker)(() =>
            {
                Form = new AccessControlManager(TcpPort, new AccessTrack());
                // Reading Handle creates the window now, which the later Invoke calls on the form
                // need.
                IntPtr handle = Form.Handle;
            }));
        }

        private static Control StartUserInterface()
        {
            Control control = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                // The handle is created before signalling, so the caller can Invoke on the control
                // as soon as it receives it.
                control = new Control();
                IntPtr handle = control.Handle;
                ready.Set();
                // With no main form, Application.Run keeps the message loop going for the rest of
                // the process.
                Application.Run();
            });
            // Windows Forms requires a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the test process alive once the tests
            // finish.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return control;
        }

        /// <summary>
        /// Binding port 0 and releasing it gives a loopback port that was free at that moment.
        /// Tests use it for the program's TCP server and for device rows that nobody listens on.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs an operation of the form on the form's thread, as the program does.</summary>
        public void Run(Action<AccessControlManager> operation)
        {
            // Invoke runs synchronously on the UI thread, so the operation's effects are visible
            // when Run returns, and its exceptions are rethrown to the test.
            Form.Invoke((MethodInvoker)(() => operation(Form)));
        }

        public T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name. A name with no matching field makes GetField
            // return null, and the call then throws NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public DeviceManager DeviceManager
        {
            get { return Field<DeviceManager>(Form, "_deviceManager"); }
        }

        public void Dispose()
        {
            // The TCP server is stopped, every device is disconnected and the form is disposed,
            // all in one call on the UI thread, before the next test builds its host.
            Run(form =>
            {
                Field<TCP_MessagesManager>(form, "_tcpManager").StopTCPServer();
                DeviceManager.DisconnectAllDevices();
                form.Dispose();
            });
        }
    }
}
