using System;
using System.Collections;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomInstallAction.Tests
{
    /// <summary>
    /// The SQL Server stand-in from stubs/, started on a free port and UDP 1434 with the login that
    /// the default install uses, and stopped after the tests; as SQL Server 2005 unless a version
    /// is given.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Login = "sa";
        public const string Password = "<sa-password>";
        /// <summary>tests/bin/&lt;configuration&gt;/net48, where the tests run from.</summary>
        public static readonly DirectoryInfo Output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        /// <summary>
        /// Four parents up from tests/bin/&lt;configuration&gt;/net48 is the folder that holds
        /// tests, stubs and app.
        /// </summary>
        public static readonly string Root = Output.Parent.Parent.Parent.Parent.FullName;
        public readonly string Server;
        private readonly Process process;
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public StandIn() : this(null)
        {
        }

        internal StandIn(string version)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string dll = Path.Combine(Root, "stubs", "SqlServer", "bin", Output.Parent.Name, "net10.0", "SqlServer.dll");
            // The arguments are the data folder, port, instance name, login, password and an
            // optional version; with a null version the last argument is empty.
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + dataFolder + "\" " + port + " TimeCheckSQL " + Login + " \"" + Password + "\" " + version)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            if (process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("the SQL Server stand-in did not start");
            // host,port makes SqlClient connect to that TCP port directly, without looking up an
            // instance by name.
            Server = "localhost," + port;
        }

        /// <summary>Runs sql in database with @name set to name; the connection is not kept.</summary>
        public object Scalar(string database, string sql, string name = null)
        {
            using (var connection = new SqlConnection("Data Source=" + Server + ";user id=" + Login + ";password=" + Password + ";Initial Catalog=" + database))
            {
                connection.Open();
                var command = new SqlCommand(sql, connection);
                // @name is always added, as DBNull when name is null, so sql may use it or not.
                command.Parameters.AddWithValue("@name", (object)name ?? DBNull.Value);
                object result = command.ExecuteScalar();
                // Closes the pooled connection for real, so no session stays in the database after
                // the call.
                SqlConnection.ClearPool(connection);
                return result;
            }
        }

        public bool Exists(string database)
        {
            return Convert.ToInt32(Scalar("master", "SELECT COUNT(*) FROM sys.databases WHERE name = @name", database)) == 1;
        }

        public void Dispose()
        {
            // Waits after Kill so that the data folder is deleted only once the process has ended.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(dataFolder, true);
        }
    }

    /// <summary>
    /// xUnit builds a new InstallerTests for each test, so the constructor runs before every test,
    /// while the StandIn is built once for the class.
    /// </summary>
    public class InstallerTests : IClassFixture<StandIn>
    {
        private const string Key = "<encryption-key>";
        private readonly StandIn sql;

        public InstallerTests(StandIn sql)
        {
            this.sql = sql;
            // Pooled connections left in a database would keep it from being dropped.
            SqlConnection.ClearAllPools();
        }

        /// <summary>A fresh copy of app/ as INSTALLDIR.</summary>
        private static string InstallDir()
        {
            // A new GUID-named folder for each call keeps each test's Web.config and dbScript.sql
            // apart from the others.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string app = Path.Combine(StandIn.Root, "app");
            foreach (string file in Directory.GetFiles(app))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }

        private CustomInstallAction Custom(IDictionary state, string dir, string database, bool existing = false, StandIn server = null)
        {
            // Fills in the server, login, password and database name, then checks rdbNew or
            // rdbExisting, whose paired empty value is ignored, and clicks OK.
            return DialogTests.InstallWithDialog(state, dir, "btnOK", "txtServerName", (server ?? sql).Server, "txtUserName", StandIn.Login,
                "txtPassword", StandIn.Password, "txtDatabaseName", database, existing ? "rdbExisting" : "rdbNew", "");
        }

        private static CustomInstallAction Default(IDictionary state, string dir)
        {
            // Without installationType the install takes the default path, which the tests show
            // going to the TimeCheckSQL instance and the database Timecheck.
            var installer = new CustomInstallAction { Context = new InstallContext() };
            installer.Context.Parameters["INSTALLDIR"] = dir;
            installer.Install(state);
            return installer;
        }

        private static void AssertWebConfig(string dir, string server, string database)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(dir, "Web.config"));
            // The expected connection string, in the exact form and order the installer must
            // write. Encrypt gives the same output for the same input, so equal ciphertexts mean
            // equal strings.
            string connection = "Data Source=" + server + ";Initial Catalog=" + database + ";User ID=" + StandIn.Login + ";pwd=" + StandIn.Password + ";";
            Assert.Equal(Cryptographys.Cryptography.Encrypt(connection, Key),
                doc.SelectSingleNode("configuration/connectionStrings/add[@name='DBConnection']/@connectionString").Value);
            // Validate1 is today and Validate2 is thirty days later, both as MM/dd/yyyy, read from
            // the clock when the check runs.
            Assert.Equal(Cryptographys.Cryptography.Encrypt(DateTime.Now.ToString("MM/dd/yyyy"), Key),
                doc.SelectSingleNode("configuration/location/appSettings/add[@key='Validate1']/@value").Value);
            Assert.Equal(Cryptographys.Cryptography.Encrypt(DateTime.Now.AddDays(30).ToString("MM/dd/yyyy"), Key),
                doc.SelectSingleNode("configuration/location/appSettings/add[@key='Validate2']/@value").Value);
        }

        [Fact]
        public void NewDatabaseIsCreatedWithTheScriptAndWebConfigPointsAtIt()
        {
            string dir = InstallDir();
            Custom(new Hashtable(), dir, "TestNew");

            // A COUNT(*) of 0 shows that the script created the Attendance table, empty, in the
            // new database.
            Assert.Equal(0, Convert.ToInt32(sql.Scalar("TestNew", "SELECT COUNT(*) FROM Attendance")));
            AssertWebConfig(dir, sql.Server, "TestNew");
        }

        [Fact]
        public void NewDatabaseIsRefusedWhenTakenAndDroppedWhenTheScriptFails()
        {
            // master always exists, so asking for it as a new database is refused.
            var taken = Assert.Throws<InstallException>(() => Custom(new Hashtable(), InstallDir(), "master"));
            Assert.Equal("Database name already exists", taken.Message);

            string dir = InstallDir();
            // The first batch succeeds and the second is invalid, so the script fails after it has
            // already created a table; the new database must still be dropped.
            File.WriteAllText(Path.Combine(dir, "dbScript.sql"), "CREATE TABLE Good (ID int)\nGO\nCREATE TABLE WITH NO NAME\nGO\n");
            var failed = Assert.Throws<InstallException>(() => Custom(new Hashtable(), dir, "TestBadScript"));
            Assert.Equal("Installation cancelled as the Database not created successfully", failed.Message);
            Assert.False(sql.Exists("TestBadScript"));

            // From SQL Server 2012 on, sp_dboption is gone: the database is created, then its
            // options fail.
            using (var newer = new StandIn("11.00.2100.60"))
            {
                failed = Assert.Throws<InstallException>(() => Custom(new Hashtable(), InstallDir(), "TestNoOptions", server: newer));
                Assert.Equal("Installation cancelled as the Database not created successfully", failed.Message);
                Assert.False(newer.Exists("TestNoOptions"));
            }
        }

        [Fact]
        public void ExistingDatabaseIsUsedAsItIsAndAnAbsentOneIsRefused()
        {
            // Counting the databases before the install lets the test show that choosing an
            // existing database creates none.
            sql.Scalar("master", "CREATE DATABASE [TestExisting]");
            object databases = sql.Scalar("master", "SELECT COUNT(*) FROM sys.databases");
            string dir = InstallDir();
            Custom(new Hashtable(), dir, "TestExisting", existing: true);

            AssertWebConfig(dir, sql.Server, "TestExisting");
            Assert.Equal(databases, sql.Scalar("master", "SELECT COUNT(*) FROM sys.databases"));

            var absent = Assert.Throws<InstallException>(() => Custom(new Hashtable(), InstallDir(), "TestAbsent", existing: true));
            Assert.Equal("Database name does not exists", absent.Message);
        }

        [Fact]
        public void DefaultInstallUsesTheLocalInstanceOnceOnly()
        {
            string dir = InstallDir();
            Default(new Hashtable(), dir);

            Assert.True(sql.Exists("Timecheck"));
            AssertWebConfig(dir, Dns.GetHostName() + "\\TimeCheckSQL", "Timecheck");
            var again = Assert.Throws<InstallException>(() => Default(new Hashtable(), InstallDir()));
            Assert.Equal("Installation cancelled as the Database already exist, kindly choose the custom option", again.Message);

            // Dropping Timecheck lets the commit test's default install create it again.
            sql.Scalar("master", "DROP DATABASE [Timecheck]");
            // The password is a setting beside the DLL, not a string in it.
            Assert.DoesNotContain(BitConverter.ToString(Encoding.Unicode.GetBytes(StandIn.Password)),
                BitConverter.ToString(File.ReadAllBytes(Path.Combine(StandIn.Output.FullName, "CustomInstallAction.dll"))));
        }

        [Fact]
        public void CommitFailureDropsOnlyTheDatabaseThatInstallCreated()
        {
            var state = new Hashtable();
            var installer = Custom(state, InstallDir(), "TestCommitNew");
            // The setup host writes the state to disk: no password in it.
            foreach (DictionaryEntry entry in state)
                Assert.DoesNotContain(StandIn.Password, entry.Value.ToString());
            // Commit fails here, and the database that Install created with this state must be
            // gone afterwards.
            Assert.ThrowsAny<Exception>(() => installer.Commit(state));
            Assert.False(sql.Exists("TestCommitNew"));

            state = new Hashtable();
            installer = Default(state, InstallDir());
            Assert.ThrowsAny<Exception>(() => installer.Commit(state));
            Assert.False(sql.Exists("Timecheck"));

            sql.Scalar("master", "CREATE DATABASE [TestCommitExisting]");
            state = new Hashtable();
            installer = Custom(state, InstallDir(), "TestCommitExisting", existing: true);
            Assert.ThrowsAny<Exception>(() => installer.Commit(state));
            // A database chosen as existing is kept even when Commit fails.
            Assert.True(sql.Exists("TestCommitExisting"));
        }
    }
}
