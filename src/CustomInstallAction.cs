/*
 * Runs as a setup-time installer action. Install either asks the user through a dialog for a SQL
 * Server login and database name, or uses a fixed local named instance. It then builds the
 * database from a script beside the installed files and rewrites the installed Web.config with an
 * encrypted connection string and encrypted install and expiry dates. Install records the target
 * directories, the database name and a protected connection string in the installer state
 * dictionary, which Commit reads later, so Install must run first with the INSTALLDIR and
 * installationType context parameters set. Commit grants a service account full control on those
 * directories, then writes and starts a batch file that registers ASP.NET and launches two more
 * packages. If any step of Commit throws, it drops the database recorded in state when a
 * connection string was saved, then rethrows.
 */
using System;
using System.IO;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.Xml;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Configuration;
using System.Security.Principal;
using System.ComponentModel;
using System.Windows.Forms;

namespace CustomInstallAction
{
    /// <summary>
    /// The attribute lets installer tooling such as InstallUtil or a setup project's custom actions
    /// find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class CustomInstallAction : System.Configuration.Install.Installer
    {
        #region Variables

        /// <summary>
        /// Holds the connection string built from the dialog values. DBExists opens its connection
        /// from this field, so the field must be set before that call.
        /// </summary>
        private string existingConnectionString;
        /// <summary>
        /// This property and the path properties below are recomputed from the INSTALLDIR context
        /// parameter on every read, so they are only usable while Context carries that parameter;
        /// Path.Combine throws if it is missing.
        /// </summary>
        protected string WebConfigFilename
        {
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], "Web.config"); }
        }
        protected string DatabaseScriptFilename
        {
            // SQL script read by CreateCustomDB after the database is created; it is split into
            // batches on lines that contain only GO.
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], "dbScript.sql"); }
        }
        private string virtualDirectory = string.Empty;
        /// <summary>
        /// Filled from the dialog in Install. On the fixed-instance path these fields stay empty,
        /// and the values are passed to the methods as arguments instead.
        /// </summary>
        private string serverName = string.Empty;
        /// <summary>
        /// DBExists sends this value as its query parameter.
        /// </summary>
        private string dbName = string.Empty;
        private string userId = string.Empty;
        /// <summary>
        /// Expected to be "New" or "Existing". Any other value makes Install skip both DBExists and
        /// CreateCustomDB and only rewrite Web.config.
        /// </summary>
        private string dbCreationType = string.Empty;
        protected string InsDirMasters
        {
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], "Masters"); }
        }
        protected string InsDirLicenseFile
        {
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], "LicenseFile"); }
        }
        protected string InsDirUploads
        {
            // The second segment contains a backslash, so the result is a subfolder two levels
            // below INSTALLDIR.
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], "System Settings\\Uploads"); }
        }
        protected string InsManualEntryUploads
        {
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], "Transactions\\Uploads"); }
        }
        protected string InsDirRawDataFile
        {
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], "TimecheckCollectRawDataSetup"); }
        }
        protected string InsDirDataProcessFile
        {
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], "TimecheckDataProcessSetup"); }
        }
        protected string InsApp
        {
            // Combining with an empty string returns INSTALLDIR unchanged, so this is the
            // application root folder.
            get { return System.IO.Path.Combine(Context.Parameters["INSTALLDIR"], ""); }
        }   
        private string password = string.Empty;
        #endregion

        #region Install
        /// <summary>
        /// Gathers the database settings, records in stateSaver the keys Commit needs, creates or
        /// checks the database, and rewrites Web.config. Any InstallException thrown here fails the
        /// install step.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            // The base installers run before any dialog or database work.
            base.Install(stateSaver);
            var installationType = Context.Parameters["installationType"];
            // Only the value "1" takes the dialog path. Any other value, including a missing
            // parameter, takes the fixed local-instance path below.
            if (installationType == "1")
            {
                Form1 dlg = new Form1();
                // Closing the dialog with any result other than OK cancels the whole install
                // through the exception below.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // The dialog reports a failed server connection through this flag, so nothing
                    // is created or written in that case.
                    if (dlg.CustomException == "1")
                    {
                        throw new InstallException("Installation cancelled as the server not connected successfully");
                    }
                    else
                    {
                        serverName = dlg.ServerName;
                        dbName = dlg.DatabaseName;
                        userId = dlg.UserName;
                        password = dlg.Password;
                        dbCreationType = dlg.DBCreationType;
                        // Hashtable-style Add throws on a duplicate key; each key is added once
                        // per Install. The key names must match exactly the keys Commit reads
                        // back.
                        stateSaver.Add("dbName", dbName);
                        stateSaver.Add("Targetdir", InsDirMasters);
                        stateSaver.Add("Targetdir1", InsDirLicenseFile);
                        stateSaver.Add("TargetdirUploads", InsDirUploads);
                        stateSaver.Add("TargetdirManualUploads", InsManualEntryUploads);
                        stateSaver.Add("TargetdirRawDataFile", InsDirRawDataFile);
                        stateSaver.Add("TargetdirDataProcessFile", InsDirDataProcessFile);
                        stateSaver.Add("TargetApp", InsApp);
                        // This string has no Initial Catalog, so DBExists queries sys.databases
                        // from the login's default database.
                        this.existingConnectionString = @"Data Source=" + serverName + ";user id=" + userId + ";password=" + password + ";";

                        if (dbCreationType == "New")
                        {
                            // Fails early when the name already exists, before CreateCustomDB adds
                            // connStr to state or touches the server.
                            DBExists(this.existingConnectionString);
                            CreateCustomDB(serverName, userId, password, dbName, stateSaver);
                        }
                        else if (dbCreationType == "Existing")
                        {
                            DBExists(this.existingConnectionString);
                            this.existingConnectionString = @"Data Source=" + serverName + ";user id=" + userId + ";password=" + password + ";Initial Catalog=" + dbName;
                        }
                        // Runs for "New", "Existing" and any other creation type. For "Existing"
                        // the database is only checked for presence, never created or changed.
                        OverwriteConnectionString(serverName, dbName, userId, password);
                    }
                }
                else
                {
                    throw new InstallException("Installation cancelled");
                }
            }
            else
            {
                // The fixed path always uses the same database name, and that name goes unchanged
                // to both CreateCustomDB and OverwriteConnectionString.
                stateSaver.Add("dbName", "Timecheck");
                stateSaver.Add("Targetdir", InsDirMasters);
                stateSaver.Add("Targetdir1", InsDirLicenseFile);
                stateSaver.Add("TargetdirUploads", InsDirUploads);
                stateSaver.Add("TargetdirManualUploads", InsManualEntryUploads);
                stateSaver.Add("TargetdirRawDataFile", InsDirRawDataFile);
                stateSaver.Add("TargetdirDataProcessFile", InsDirDataProcessFile);
                stateSaver.Add("TargetApp", InsApp);
                // The host name plus the instance name addresses a named SQL Server instance on
                // this machine.
                string hostName = System.Net.Dns.GetHostName();
                // The sa password is the setting saPassword in CustomInstallAction.dll.config,
                // beside this DLL.
                string saPassword = ConfigurationManager.OpenExeConfiguration(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath).AppSettings.Settings["saPassword"].Value;
                // If that database already exists, CreateCustomDB throws and the install stops
                // without changing Web.config.
                CreateCustomDB(hostName + "\\TimeCheckSQL", "sa", saPassword, "Timecheck", stateSaver);
                OverwriteConnectionString(hostName + "\\TimeCheckSQL", "Timecheck", "sa", saPassword);

            }
        }

        #endregion
        /// <summary>
        /// Looks the name up in sys.databases. ExecuteScalar returns null when no row matches, and
        /// Convert.ToInt32(null) gives 0, so 0 means the database is absent; real database ids
        /// start at 1.
        /// </summary>
        private void DBExists(string connectionString)
        {
            try
            {

                SqlConnection sqlConn = new SqlConnection(existingConnectionString);

                string sqlStatement = string.Empty;
                sqlStatement += "SELECT database_id FROM sys.databases WHERE Name = @dbName";

                SqlCommand sqlCmd = sqlConn.CreateCommand();
                sqlConn.Open();
                sqlCmd.CommandText = sqlStatement;
                // A null name is sent as DBNull, which matches no row and so reads as absent.
                sqlCmd.Parameters.AddWithValue("@dbName", (object)dbName ?? DBNull.Value);
                int databaseId = Convert.ToInt32(sqlCmd.ExecuteScalar());
                // Only "New" and "Existing" are checked. For "New" an existing name throws; for
                // "Existing" a missing name throws; any other value passes.
                switch (dbCreationType)
                {
                    case "New":
                        if (databaseId != 0)
                        {
                            if (sqlConn.State == ConnectionState.Open)
                                sqlConn.Close();
                            throw new InstallException("Database name already exists");
                        }
                        break;
                    case "Existing":
                        if (databaseId == 0)
                        {
                            if (sqlConn.State == ConnectionState.Open)
                                sqlConn.Close();
                            throw new InstallException("Database name does not exists");
                        }
                        break;
                }
                sqlConn.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #region CreateCustomDatabase
        /// <summary>
        /// Checks that no file of that name is registered, runs a generated CREATE DATABASE and
        /// option batch, then runs the script file in the new database. A failure after creation
        /// drops the database again; every failure ends in an InstallException.
        /// </summary>
        private void CreateCustomDB(string serverName, string userName, string password, string databaseName, IDictionary stateSaver)
        {
            string connectionString = @"Data Source=" + serverName + ";user id=" + userName + ";password=" + password + ";";
            // connStr is stored only here, before any database work, so Commit's cleanup can find
            // a database it may need to drop; a database chosen as Existing never gets this key.
            // The state is written to disk, so the login and password go in protected for the
            // current user.
            stateSaver.Add("connStr", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(connectionString), null, DataProtectionScope.CurrentUser)));
            // The reader is opened before the existence check, so each exit path below closes it.
            // A missing script file throws here, after connStr is already in state but before any
            // connection is opened.
            StreamReader stream = new StreamReader(this.DatabaseScriptFilename);


            var installationType = Context.Parameters["installationType"];
            // Timeout in seconds for each batch, so a single batch may run up to ten minutes.
            int commandTimeout = 600;
            string sqlStatement = string.Empty;
            string fileCountStatement = string.Empty;
            // Counts files in sys.master_files whose logical name equals the database name. CREATE
            // DATABASE with default settings names its data file after the database, so an
            // existing database made that way gives a count of at least 1.
            fileCountStatement += "SELECT count(*) FROM sys.master_files where name= @databaseName";

            SqlConnection sqlConn = new SqlConnection(connectionString);

            SqlCommand sqlCmd = sqlConn.CreateCommand();
            sqlConn.Open();
            sqlCmd.CommandText = fileCountStatement;
            sqlCmd.Parameters.AddWithValue("@databaseName", (object)databaseName ?? DBNull.Value);
            int fileCount = Convert.ToInt32(sqlCmd.ExecuteScalar());
            // The later batches take no parameters, so the leftover @databaseName is removed
            // before they run.
            sqlCmd.Parameters.Clear();
            if (fileCount == 0)
            {
                // The two forms differ. For a name a]b'c, the bracketed identifier becomes
                // [a]]b'c] and the string literal becomes N'a]]b''c'… no: N'a]b''c'. Only ] is
                // doubled inside brackets, and only ' is doubled inside quotes.
                string quotedName = QuoteIdentifier(databaseName);
                string literalName = QuoteLiteral(databaseName);
                sqlStatement += " CREATE DATABASE [" + quotedName + "] ";
                // " GO " is not sent to the server. It is only the split token used below, so each
                // piece becomes a separate command.
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'autoclose', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'bulkcopy', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'trunc. log', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'torn page detection', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'read only', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'dbo use', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'single', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'autoshrink', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'ANSI null default', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'recursive triggers', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'ANSI nulls', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'concat null yields null', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'cursor close on commit', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'default to local cursor', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'quoted identifier', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'ANSI warnings', N'false' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'auto create statistics', N'true' ";
                sqlStatement += " GO ";
                sqlStatement += " exec sp_dboption N'" + literalName + "', N'auto update statistics', N'true' ";
                sqlStatement += " GO ";
                // @@microsoftversion divided by 2 to the 24th gives the major version, and its low
                // 16 bits give the build. The option is set only when the major version is 8 and
                // the build is at least 724.
                sqlStatement += " if( (@@microsoftversion / power(2, 24) = 8) and (@@microsoftversion & 0xffff >= 724) ) exec sp_dboption N'" + literalName + "', N'db chaining', N'false' ";
                sqlStatement += " GO ";
                // This last piece switches the open connection's database, so the script batches
                // below run inside the new database on the same connection.
                sqlStatement += " use [" + quotedName + "] ";
                // Declared outside the try so the catch can tell which piece failed.
                int index = 0;
                try
                {
                    string[] splitter = { " GO " };
                    // The generated text splits into 21 pieces: index 0 is CREATE DATABASE,
                    // indexes 1 to 19 set options, and index 20 is the use statement.
                    string[] commands = sqlStatement.Split(splitter, StringSplitOptions.None);
                    for (; index < commands.Length; index++)
                    {
                        sqlCmd.CommandText = commands[index];
                        sqlCmd.CommandTimeout = commandTimeout;
                        sqlCmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                    stream.Close();
                    // Only the first batch, CREATE DATABASE, failing means the name is taken; a
                    // later one failing leaves a new database, which is dropped again.
                    if (index > 0)
                    {
                        // DropDatabase closes and reopens the connection itself before dropping.
                        DropDatabase(sqlConn, databaseName);
                        throw new InstallException("Installation cancelled as the Database not created successfully");
                    }
                    sqlConn.Close();
                    throw new InstallException("Installation cancelled as the Database already exist,Kindly choose custom option and give some other Database Name ");
                }
                try
                {
                    // The using block disposes the same reader as stream, so the file is closed
                    // even when a batch throws.
                    using (StreamReader reader = stream)
                    {
                        // Each pass of the outer loop collects lines up to one that, trimmed and
                        // upper-cased, equals GO. For example, "CREATE TABLE t (x int)", then
                        // "go", then "INSERT ..." gives two batches. A line such as "GO 2" or "GO
                        // -- note" is not a separator and stays in the batch.
                        while (!stream.EndOfStream)
                        {
                            StringBuilder commandBuilder = new StringBuilder();
                            while (!stream.EndOfStream)
                            {
                                string line = stream.ReadLine();
                                if (line != null && line.ToUpper().Trim().Equals("GO"))
                                {
                                    // The GO line itself is dropped. A GO on the last line ends
                                    // the file, so no empty batch follows it.
                                    break;
                                }
                                commandBuilder.AppendLine(line);
                            }
                            //Execute the database script
                            sqlCmd.CommandText = commandBuilder.ToString();
                            sqlCmd.CommandTimeout = commandTimeout;
                            sqlCmd.ExecuteNonQuery();

                        }
                    }
                    // The connection is closed here only when all batches succeed; on failure,
                    // DropDatabase closes it first.
                    sqlConn.Close();
                }
                catch
                {
                    // Any failing script batch drops the whole new database, so no partly built
                    // schema is left behind.
                    DropDatabase(sqlConn, databaseName);
                    throw new InstallException("Installation cancelled as the Database not created successfully");
                }
            }
            else
            {
                stream.Close();
                sqlConn.Close();
                // The message differs by path, because only the dialog path lets the user enter
                // another name.
                if (installationType == "1")
                {
                    throw new InstallException("Installation cancelled as the Database already exist,Kindly choose custom option and give some other Database Name ");
                }
                else
                {
                    throw new InstallException("Installation cancelled as the Database already exist, kindly choose the custom option");
                }
            }
        }

        /// <summary>
        /// Doubling each ] lets the name sit inside [...] without a bracket in it ending the
        /// identifier early; for example, x]y becomes x]]y. A null name stays null.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Doubling each ' lets the name sit inside N'...' without a quote in it ending the literal
        /// early; for example, o'k becomes o''k.
        /// </summary>
        private static string QuoteLiteral(string name)
        {
            return name == null ? null : name.Replace("'", "''");
        }
        #endregion
        #region drop database if script failed
        /// <summary>
        /// Accepts the connection in any state, because it closes it and then reopens it from its
        /// own connection string. That string carries no Initial Catalog.
        /// </summary>
        private void DropDatabase(SqlConnection sqlConn, string dbName)
        {
            if (sqlConn.State != ConnectionState.Closed)
                sqlConn.Close();

            string sqlStatement = string.Empty;
            // The existence test takes the name as a parameter, but DROP DATABASE cannot take a
            // parameter, so there the name is inserted bracket-quoted. IF EXISTS makes the call do
            // nothing when the database was never created.
            sqlStatement += " IF EXISTS (SELECT name FROM master.dbo.sysdatabases WHERE name = @dbName) DROP DATABASE [" + QuoteIdentifier(dbName) + "] ";
            sqlConn.Open();
            SqlCommand cmd = sqlConn.CreateCommand();
            cmd.CommandText = sqlStatement;
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@dbName", (object)dbName ?? DBNull.Value);
            cmd.ExecuteNonQuery();
            sqlConn.Close();
        }
        #endregion
        #region File Editing

        /// <summary>
        /// Writes the encrypted connection string into the DBConnection entry of Web.config, then
        /// stores the encrypted install date and expiry date. The expiry date is 30 days after the
        /// current local date.
        /// </summary>
        private void OverwriteConnectionString(string serverName, string dbName, string userId, string pw)
        {

            StringBuilder sb = new StringBuilder();
            // The same key value is passed to all three Encrypt calls in this method.
            string key = "<encryption-key>";
            // In a custom format the "/" stands for the current culture's date separator, so a
            // culture that uses "." produces dots here, not slashes.
            string installedDate = DateTime.Now.ToString("MM/dd/yyyy");
            string expiryDate = DateTime.Now.AddDays(30).ToString("MM/dd/yyyy");
            installedDate = Cryptographys.Cryptography.Encrypt(installedDate, key);
            expiryDate = Cryptographys.Cryptography.Encrypt(expiryDate, key);

            XmlDocument doc = new XmlDocument();
            doc.Load(this.WebConfigFilename);

            // Only add elements directly under configuration/connectionStrings are visited.
            XmlNodeList oNodeList = doc.SelectNodes("configuration/connectionStrings/add");

            //Loop to read and write values

            for (int i = 0; i < oNodeList.Count; i++)
            {
                // An add element without a name attribute leaves attrName null, and the comparison
                // below then throws.
                XmlAttribute attrName = oNodeList[i].Attributes["name"];
                XmlAttribute attrValue = oNodeList[i].Attributes["connectionString"];

                if (attrName.Value == "DBConnection")
                {
                    sb.Append("Data Source=");
                    sb.Append(serverName);
                    sb.Append(";Initial Catalog=");
                    sb.Append(dbName);
                    sb.Append(";User ID=");
                    sb.Append(userId);
                    sb.Append(";pwd=");
                    sb.Append(pw);
                    sb.Append(";");
                    // The whole plain string, including the password, is encrypted, so the
                    // attribute ends up holding ciphertext rather than a readable connection
                    // string.
                    string cvalue = Cryptographys.Cryptography.Encrypt(sb.ToString(), key);
                    attrValue.Value = cvalue;
                }

            }

            // Saved before the two date methods run, because each of them reloads Web.config from
            // disk and saves it again. Without this save, their writes would discard the
            // connection string change.
            doc.Save(this.WebConfigFilename);
            // These run in turn, and each loads the file as the previous one saved it. Both
            // receive both dates but each writes only one.
            OverwriteDemoValueinstalledDate(installedDate, expiryDate);
            OverwriteDemoValueexpiryDate(installedDate, expiryDate);

        }
        #region DemoValue overwriting for Installed Date
        /// <summary>
        /// Sets the value of the Validate1 key among the appSettings nested in location elements;
        /// top-level appSettings are not searched.
        /// </summary>
        private void OverwriteDemoValueinstalledDate(string installedDate, string expiryDate)
        {

            XmlDocument doc = new XmlDocument();
            doc.Load(this.WebConfigFilename);

            XmlNodeList oNodeList = doc.SelectNodes("configuration/location/appSettings/add");

            //Loop to read and write values

            for (int i = 0; i < oNodeList.Count; i++)
            {
                XmlAttribute attrName = oNodeList[i].Attributes["key"];
                XmlAttribute attrValue = oNodeList[i].Attributes["value"];

                if (attrName.Value == "Validate1")
                {
                    attrValue.Value = installedDate;
                }
            }
            doc.Save(this.WebConfigFilename);
        }
        #endregion

        #region DemoValue overwriting for Expiry
        /// <summary>
        /// Same load, edit and save pattern as the method above, but it sets the Validate2 key to
        /// the encrypted expiry date.
        /// </summary>
        private void OverwriteDemoValueexpiryDate(string installedDate, string expiryDate)
        {

            XmlDocument doc = new XmlDocument();
            doc.Load(this.WebConfigFilename);

            XmlNodeList oNodeList = doc.SelectNodes("configuration/location/appSettings/add");

            //Loop to read and write values

            for (int i = 0; i < oNodeList.Count; i++)
            {
                XmlAttribute attrName = oNodeList[i].Attributes["key"];
                XmlAttribute attrValue = oNodeList[i].Attributes["value"];

                if (attrName.Value == "Validate2")
                {
                    attrValue.Value = expiryDate;
                }
            }
            doc.Save(this.WebConfigFilename);
        }
        #endregion
        #endregion
        #region Commit
        /// <summary>
        /// Grants full control on the seven recorded directories, then writes and starts the batch
        /// file. Any exception drops the database created in Install, when one was recorded, and is
        /// then rethrown.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {

            base.Commit(savedState);
            try
            {
                // Each path comes from the state Install saved. A missing key or directory throws
                // here, and the catch below handles it.
                DirectorySecurity sec = Directory.GetAccessControl(savedState["Targetdir"].ToString());
                DirectorySecurity sec1 = Directory.GetAccessControl(savedState["Targetdir1"].ToString());
                DirectorySecurity sec2 = Directory.GetAccessControl(savedState["TargetdirUploads"].ToString());
                DirectorySecurity sec3 = Directory.GetAccessControl(savedState["TargetdirManualUploads"].ToString());
                DirectorySecurity sec4 = Directory.GetAccessControl(savedState["TargetdirRawDataFile"].ToString());
                DirectorySecurity sec5 = Directory.GetAccessControl(savedState["TargetdirDataProcessFile"].ToString());
                DirectorySecurity sec6 = Directory.GetAccessControl(savedState["TargetApp"].ToString());
            
                // The comparisons must match GetOSName's strings exactly. Any other name,
                // including UNKNOWN, adds no rule, and the SetAccessControl calls below then write
                // back the unchanged security read above.
                string osname = GetOSName();
                if (osname == "Windows XP")
                {
                    // Container and object inheritance with NoPropagateInherit makes each rule
                    // apply to the folder and its direct files and subfolders, but not to anything
                    // deeper.
                    NTAccount account1 = new NTAccount("ASPNET");
                    FileSystemAccessRule rule1 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule2 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule3 = new FileSystemAccessRule(account1, FileSystemRights.FullControl,InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule4 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule5 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule6 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule7 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    sec.AddAccessRule(rule1);
                    sec1.AddAccessRule(rule2);
                    sec2.AddAccessRule(rule3);
                    sec3.AddAccessRule(rule4);
                    sec4.AddAccessRule(rule5);
                    sec5.AddAccessRule(rule6);
                    sec6.AddAccessRule(rule7);
                }
                else if (osname == "Windows Server 2003")
                {
                    NTAccount account1 = new NTAccount("NETWORK SERVICE");
                    // This first rule has no inheritance flags, so on the Masters folder it covers
                    // only the folder itself, not its contents. The other six rules are
                    // inheritable as in the branch above.
                    FileSystemAccessRule rule1 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, AccessControlType.Allow);
                    FileSystemAccessRule rule2 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule3 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule4 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule5 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule6 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule7 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    sec.AddAccessRule(rule1);
                    sec1.AddAccessRule(rule2);
                    sec2.AddAccessRule(rule3);
                    sec3.AddAccessRule(rule4);
                    sec4.AddAccessRule(rule5);
                    sec5.AddAccessRule(rule6);
                    sec6.AddAccessRule(rule7);
                }
                else if (osname == "Windows Vista")
                {
                    NTAccount account1 = new NTAccount("NETWORK SERVICE");
                    // As in the branch above, this first rule has no inheritance flags and covers
                    // only the Masters folder itself.
                    FileSystemAccessRule rule1 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, AccessControlType.Allow);
                    FileSystemAccessRule rule2 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule3 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule4 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule5 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule6 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule7 = new FileSystemAccessRule(account1, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    sec.AddAccessRule(rule1);
                    sec1.AddAccessRule(rule2);
                    sec2.AddAccessRule(rule3);
                    sec3.AddAccessRule(rule4);
                    sec4.AddAccessRule(rule5);
                    sec5.AddAccessRule(rule6);
                    sec6.AddAccessRule(rule7);
                    // This branch also grants IIS_IUSRS. Rules 12 to 17 are identical, so it makes
                    // no difference which rule object is added to which directory.
                    NTAccount account11 = new NTAccount("IIS_IUSRS");
                    FileSystemAccessRule rule11 = new FileSystemAccessRule(account11, FileSystemRights.FullControl, AccessControlType.Allow);
                    FileSystemAccessRule rule12 = new FileSystemAccessRule(account11, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule13 = new FileSystemAccessRule(account11, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule14 = new FileSystemAccessRule(account11, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule15 = new FileSystemAccessRule(account11, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule16 = new FileSystemAccessRule(account11, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    FileSystemAccessRule rule17 = new FileSystemAccessRule(account11, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                    sec.AddAccessRule(rule11);
                    sec1.AddAccessRule(rule12);
                    sec3.AddAccessRule(rule13);
                    sec2.AddAccessRule(rule16);
                    sec4.AddAccessRule(rule14);
                    sec5.AddAccessRule(rule15);
                    sec6.AddAccessRule(rule17);
                }
                // The rules take effect only here. Each security object is written back to the
                // same path it was read from, even though the order differs from the reads.
                Directory.SetAccessControl(savedState["Targetdir"].ToString(), sec);
                Directory.SetAccessControl(savedState["Targetdir1"].ToString(), sec1);
                Directory.SetAccessControl(savedState["TargetdirRawDataFile"].ToString(), sec4);
                Directory.SetAccessControl(savedState["TargetdirDataProcessFile"].ToString(), sec5);
                Directory.SetAccessControl(savedState["TargetdirUploads"].ToString(), sec2);
                Directory.SetAccessControl(savedState["TargetdirManualUploads"].ToString(), sec3);
                Directory.SetAccessControl(savedState["TargetApp"].ToString(), sec6);

                // CodeBase is a file URI. Removing the DLL file name leaves the folder URI, and
                // LocalPath turns it into a local folder path ending in a separator, so the names
                // appended below land in that folder.
                string CurrentAssemblyPath = Assembly.GetAssembly(GetType()).CodeBase;
                CurrentAssemblyPath = CurrentAssemblyPath.Replace("CustomInstallAction.dll", "");
                CurrentAssemblyPath = new Uri(CurrentAssemblyPath).LocalPath;
                string batchFilePath = CurrentAssemblyPath + "WindowsService.bat";
                savedState.Add("Batch", batchFilePath);
                // CreateText overwrites a batch file left from an earlier run.
                StreamWriter batchWriter = File.CreateText(batchFilePath);
                batchWriter.WriteLine("@echo off");
                // SystemRoot is the Windows directory. aspnet_regiis -i registers that framework's
                // ASP.NET with IIS.
                string aspnetRegiisCommand = Environment.GetEnvironmentVariable("SystemRoot");
                aspnetRegiisCommand = Path.Combine(aspnetRegiisCommand, @"Microsoft.NET\Framework\v2.0.50727\aspnet_regiis -i");
                batchWriter.WriteLine(aspnetRegiisCommand);
                batchWriter.WriteLine("echo Start installing Data process windows service......");
                string dataProcessCommand = CurrentAssemblyPath + "TimecheckDataProcessSetup/TC_DataProcess_Service_1.5.0.msi";
                // The package paths are written with forward slashes, while msiexec and cmd expect
                // backslashes; the quotes keep a path with spaces in one piece.
                dataProcessCommand = dataProcessCommand.Replace("/", @"\");
                dataProcessCommand = "msiexec /i \"" + dataProcessCommand + "\"";
                batchWriter.WriteLine(dataProcessCommand);
                batchWriter.WriteLine("echo finished");
                batchWriter.WriteLine("echo Start Installing Collect raw data windows service......");
                string collectRawDataCommand = CurrentAssemblyPath + "TimecheckCollectRawDataSetup/TC_Collect_RawData_Service_1.5.0.msi";
                collectRawDataCommand = collectRawDataCommand.Replace("/", @"\");
                collectRawDataCommand = "msiexec /i \"" + collectRawDataCommand + "\"";
                batchWriter.WriteLine(collectRawDataCommand);
                batchWriter.WriteLine("echo finished");
                batchWriter.Flush();
                batchWriter.Close();
                // Starting a .bat file hands it to the shell without waiting. Commit returns while
                // the packages may still be installing, and their failures never reach the catch
                // below.
                Process.Start(batchFilePath);
            }
            catch
            {
                // ProtectedData.Unprotect with CurrentUser scope succeeds only for the same
                // Windows user that protected the string in Install.
                if (savedState.Contains("connStr") && savedState.Contains("dbName"))
                {
                    string connectionString = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(savedState["connStr"].ToString()), null, DataProtectionScope.CurrentUser));
                    string dbName = savedState["dbName"].ToString();
                    SqlConnection sqlConn = new SqlConnection(connectionString);
                    DropDatabase(sqlConn, dbName);
                }
                // A bare throw rethrows the original exception, so the installer still sees the
                // Commit failure after the database is dropped.
                throw;
            }
        }
        #endregion
        #region Get operating system
        /// <summary>
        /// Maps Environment.OSVersion to a display name. Every major version 6 becomes "Windows
        /// Vista" whatever the minor version, so 6.1 takes Commit's Vista branch; a major version
        /// above 6 gives UNKNOWN.
        /// </summary>
        public static string GetOSName()
        {
            OperatingSystem os = Environment.OSVersion;
            string osName = "UNKNOWN";
            switch (os.Platform)
            {
                case PlatformID.Win32Windows:
                    {
                        // On the Win32Windows platform the minor version picks the name; a minor
                        // version other than 0, 10 or 90 leaves UNKNOWN.
                        switch (os.Version.Minor)
                        {
                            case 0:
                                {
                                    osName = "Windows 95";
                                    break;
                                }
                            case 10:
                                {
                                    if (os.Version.Revision.ToString() == "2222A")
                                        osName = "Windows 98 Second Edition";
                                    else
                                        osName = "Windows 98";
                                    break;
                                }
                            case 90:
                                {
                                    osName = "Windows Me";
                                    break;
                                }
                        }
                        break;
                    }
                case PlatformID.Win32NT:
                    {
                        switch (os.Version.Major)
                        {
                            case 3:
                                {
                                    osName = "Windows NT 3.51";
                                    break;
                                }
                            case 4:
                                {
                                    osName = "Windows NT 4.0";
                                    break;
                                }
                            case 5:
                                {
                                    // A major version of 5 with a minor version other than 0, 1 or
                                    // 2 leaves UNKNOWN.
                                    if (os.Version.Minor == 0)
                                        osName = "Windows 2000";
                                    else if (os.Version.Minor == 1)
                                        osName = "Windows XP";
                                    else if (os.Version.Minor == 2)
                                        osName = "Windows Server 2003";

                                    break;
                                }
                            case 6:
                                {
                                    osName = "Windows Vista";

                                    break;
                                }
                        }
                        break;
                    }
            }
            return osName;
        }
        #endregion
    }
}
