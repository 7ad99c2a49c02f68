// Part of the SQL Server stand-in (see Program.cs): the databases and the SQL. The catalog (a
// SQLite file, attached to every session as the schema sys) lists the databases; each database is
// a SQLite file of its own. CREATE/DROP DATABASE, USE, sp_dboption and IF are carried out here;
// any other batch runs in SQLite in the session's current database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Result
    {
        public readonly List<string> Names = new List<string>();
        public readonly List<object[]> Rows = new List<object[]>();
    }

    public class Catalog
    {
        public readonly object Lock = new object();
        public readonly List<Session> Sessions = new List<Session>();
        public readonly string Folder;
        public readonly string FilePath;
        private readonly SqliteConnection connection;

        public Catalog(string folder)
        {
            Folder = Directory.CreateDirectory(folder).FullName;
            FilePath = Path.Combine(Folder, "catalog.sqlite");
            connection = new SqliteConnection("Data Source=" + FilePath + ";Pooling=False");
            connection.Open();
            Run(@"CREATE TABLE IF NOT EXISTS databases (database_id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE);
                CREATE TABLE IF NOT EXISTS options (database_id INTEGER, option TEXT COLLATE NOCASE, value TEXT, PRIMARY KEY (database_id, option));
                CREATE VIEW IF NOT EXISTS master_files AS SELECT database_id, name FROM databases UNION ALL SELECT database_id, name || '_log' FROM databases;
                CREATE VIEW IF NOT EXISTS sysdatabases AS SELECT name, database_id AS dbid FROM databases;
                INSERT OR IGNORE INTO databases VALUES (1, 'master'), (2, 'tempdb'), (3, 'model'), (4, 'msdb');");
        }

        public string FileOf(long id)
        {
            return Path.Combine(Folder, "db" + id + ".sqlite");
        }

        /// <summary>The id and the name as created, or null when there is no such database.</summary>
        public Tuple<long, string> Find(string name)
        {
            using (var command = new SqliteCommand("SELECT database_id, name FROM databases WHERE name = $name", connection))
            {
                command.Parameters.AddWithValue("$name", name);
                using (var reader = command.ExecuteReader())
                    return reader.Read() ? Tuple.Create(reader.GetInt64(0), reader.GetString(1)) : null;
            }
        }

        public void Create(string name)
        {
            if (Find(name) != null)
                throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
            // No file is made here and nothing is copied from model, unlike SQL Server, which
            // builds a new database from model; any old file left under the new id is deleted, and
            // SQLite creates an empty file when Use first opens it.
            Run("INSERT INTO databases (name) VALUES ($name)", ("$name", name));
            File.Delete(FileOf(Find(name).Item1));
        }

        public void Drop(string name)
        {
            var database = Find(name);
            if (database == null)
                throw new SqlError(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
            if (Sessions.Any(session => session.DatabaseId == database.Item1))
                throw new SqlError(3702, "Cannot drop database \"" + database.Item2 + "\" because it is currently in use.");
            Run("DELETE FROM options WHERE database_id = $id; DELETE FROM databases WHERE database_id = $id", ("$id", database.Item1));
            File.Delete(FileOf(database.Item1));
        }

        public void SetOption(string name, string option, string value)
        {
            var database = Find(name);
            if (database == null)
                throw new SqlError(15010, "The database '" + name + "' does not exist. Supply a valid database name. To see available databases, use sys.databases.");
            Run("INSERT OR REPLACE INTO options VALUES ($id, $option, $value)", ("$id", database.Item1), ("$option", option), ("$value", value));
        }

        private void Run(string sql, params (string Name, object Value)[] values)
        {
            using (var command = new SqliteCommand(sql, connection))
            {
                foreach (var value in values)
                    command.Parameters.AddWithValue(value.Name, value.Value);
                command.ExecuteNonQuery();
            }
        }
    }

    public class Session : IDisposable
    {
        /// <summary>@@microsoftversion: major version in the top byte, build in the low 16 bits.</summary>
        private static readonly long MicrosoftVersion = (long.Parse(Program.Version.Split('.')[0]) << 24) | long.Parse(Program.Version.Split('.')[2]);
        private const string Name = @"(\[(?:[^\]]|\]\])*\]|[\w@#$]+)";
        private const string Literal = @"N?'((?:[^']|'')*)'";
        private static readonly Result[] NoResults = new Result[0];

        private readonly Catalog catalog;
        private SqliteConnection connection;
        private string loginDatabase;

        public string Database { get; private set; }
        public long DatabaseId { get; private set; }

        public Session(Catalog catalog)
        {
            this.catalog = catalog;
            lock (catalog.Lock)
                catalog.Sessions.Add(this);
        }

        /// <summary>Enters the login's Initial Catalog, or master when it names none.</summary>
        public void Login(string database)
        {
            lock (catalog.Lock)
            {
                loginDatabase = database.Length == 0 ? "master" : database;
                if (catalog.Find(loginDatabase) == null)
                    throw new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
                Use(loginDatabase);
            }
        }

        /// <summary>A pooled connection reopened: back to the login's database.</summary>
        public void Reset()
        {
            lock (catalog.Lock)
            {
                if (loginDatabase != null)
                    Use(catalog.Find(loginDatabase) != null ? loginDatabase : "master");
            }
        }

        public IList<Result> Execute(string sql, List<KeyValuePair<string, object>> parameters, out int affected)
        {
            lock (catalog.Lock)
                return Statement(sql.Trim(), parameters, out affected);
        }

        private IList<Result> Statement(string sql, List<KeyValuePair<string, object>> parameters, out int affected)
        {
            affected = -1;
            Match match;
            if (sql.Length == 0)
                return NoResults;
            // Only an IF that starts the batch is recognised, and ELSE is not handled. When the
            // condition is false, the whole rest of the batch is skipped, whereas SQL Server skips
            // only the one statement the IF controls.
            if ((match = Regex.Match(sql, @"^if\s*(exists\s*)?\(", RegexOptions.IgnoreCase)).Success)
            {
                int open = match.Length - 1, close = ClosingParenthesis(sql, open);
                string condition = (match.Groups[1].Success ? "EXISTS " : "") + sql.Substring(open, close - open + 1);
                int ignored;
                // The condition is evaluated by SQLite rather than as T-SQL. For example, "IF
                // EXISTS (SELECT 1 FROM t)" becomes "SELECT CASE WHEN EXISTS (SELECT 1 FROM t)
                // THEN 1 ELSE 0 END", and the text after the closing parenthesis runs only when
                // that returns 1.
                var test = Query("SELECT CASE WHEN " + condition + " THEN 1 ELSE 0 END", parameters, out ignored);
                if ((long)test[0].Rows[0][0] == 1)
                    return Statement(sql.Substring(close + 1).Trim(), parameters, out affected);
            }
            else if ((match = Whole(sql, @"create\s+database\s+" + Name)).Success)
                catalog.Create(Unquote(match.Groups[1].Value));
            else if ((match = Whole(sql, @"drop\s+database\s+" + Name)).Success)
                catalog.Drop(Unquote(match.Groups[1].Value));
            else if ((match = Whole(sql, @"use\s+" + Name)).Success)
                Use(Unquote(match.Groups[1].Value));
            else if ((match = Whole(sql, @"exec(?:ute)?\s+sp_dboption\s+" + Literal + @"\s*,\s*" + Literal + @"\s*,\s*" + Literal)).Success)
            {
                if (MicrosoftVersion >> 24 >= 11)
                    throw new SqlError(2812, "Could not find stored procedure 'sp_dboption'.");
                catalog.SetOption(Text(match.Groups[1]), Text(match.Groups[2]), Text(match.Groups[3]));
            }
            else
                return Query(sql, parameters, out affected);
            return NoResults;
        }

        private static Match Whole(string sql, string pattern)
        {
            return Regex.Match(sql, "^" + pattern + @"\s*;?$", RegexOptions.IgnoreCase);
        }

        private static string Unquote(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        private static string Text(Group literal)
        {
            return literal.Value.Replace("''", "'");
        }

        private static int ClosingParenthesis(string sql, int open)
        {
            for (int i = open, depth = 0; i < sql.Length; i++)
            {
                if (sql[i] == '(')
                    depth++;
                else if (sql[i] == ')' && --depth == 0)
                    return i;
            }
            throw new SqlError(102, "Incorrect syntax near '" + sql.Substring(open) + "'.", 15);
        }

        private void Use(string name)
        {
            var database = catalog.Find(name);
            if (database == null)
                throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            connection?.Dispose();
            connection = new SqliteConnection("Data Source=" + catalog.FileOf(database.Item1) + ";Pooling=False");
            connection.Open();
            connection.CreateFunction("power", (long x, long y) => (long)Math.Pow(x, y));
            using (var attach = new SqliteCommand("ATTACH DATABASE $file AS sys", connection))
            {
                attach.Parameters.AddWithValue("$file", catalog.FilePath);
                attach.ExecuteNonQuery();
            }
            Database = database.Item2;
            DatabaseId = database.Item1;
        }

        /// <summary>
        /// Runs T-SQL in SQLite: @@microsoftversion becomes its value, master.dbo. the catalog
        /// schema sys, and dbo. is dropped.
        /// </summary>
        private IList<Result> Query(string sql, List<KeyValuePair<string, object>> parameters, out int affected)
        {
            sql = Regex.Replace(sql, "@@microsoftversion", MicrosoftVersion.ToString(), RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(master\.)?dbo\.", match => match.Groups[1].Success ? "sys." : "", RegexOptions.IgnoreCase);
            var results = new List<Result>();
            try
            {
                using (var command = new SqliteCommand(sql, connection))
                {
                    foreach (var parameter in parameters ?? new List<KeyValuePair<string, object>>())
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                                continue;
                            var result = new Result();
                            for (int i = 0; i < reader.FieldCount; i++)
                                result.Names.Add(reader.GetName(i));
                            while (reader.Read())
                                result.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                            results.Add(result);
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                }
            }
            catch (SqliteException e)
            {
                // Every SQLite failure reaches the client as error number 50000 with SQLite's own
                // message, where SQL Server would give the number and message of the specific
                // error.
                throw new SqlError(50000, e.Message);
            }
            return results;
        }

        public void Dispose()
        {
            lock (catalog.Lock)
            {
                catalog.Sessions.Remove(this);
                connection?.Dispose();
            }
        }
    }
}
