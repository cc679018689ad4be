// Part of the SQL Server Express stand-in: each database is one SQLite file in the data folder.
// A stored procedure is kept as its CREATE PROCEDURE text; a backup is a script of the tables,
// their rows and the procedures, with GO between the batches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlExpress
{
    /// <summary>
    /// One result set: column names, their kinds (b bit, i bigint, f float, s nvarchar) and rows.
    /// </summary>
    class Result
    {
        public List<string> Names = new List<string>();
        public List<char> Kinds = new List<char>();
        public List<object[]> Rows = new List<object[]>();
        public int RowCount;
    }

    class Storage
    {
        public readonly string Folder;

        public Storage(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(Path.Combine(Folder, "Backup"));
            Open("master", true).Dispose();
        }

        string FileOf(string name)
        {
            return Path.Combine(Folder, name + ".sqlite");
        }

        public IEnumerable<string> Names()
        {
            return Directory.GetFiles(Folder, "*.sqlite").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n != "master");
        }

        public Database Open(string name, bool create = false)
        {
            if (!create && !File.Exists(FileOf(name)))
                throw new Exception("Cannot open database \"" + name + "\" requested by the login. The login failed.");
            return new Database(this, FileOf(name));
        }

        // the server names files by Windows paths; a relative one is in the backup folder, as SQL
        // Server's are
        string LocalPath(string path)
        {
            // On a host using '/', a drive-rooted Windows path is not rooted either, so it too
            // lands under the backup folder, whereas SQL Server writes to that path itself.
            return Path.Combine(Folder, "Backup", Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path);
        }

        public void Backup(string name, string path)
        {
            using (Database source = Open(name))
                File.WriteAllText(LocalPath(path), source.Script());
        }

        public void Restore(string name, string path)
        {
            string script = File.ReadAllText(LocalPath(path));
            lock (this)
            {
                using (Database target = Open(name, true))
                    target.Load(script);
            }
        }
    }

    class Database : IDisposable
    {
        static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+\[?(?<name>\w+)\]?(?<params>.*?)\bAS\b(?<body>.*)$", Options);
        /// <summary>
        /// Only a disk path given as a parameter is recognised. A quoted literal path, which SQL
        /// Server accepts, does not match, so the statement goes on to SQLite, which rejects it.
        /// </summary>
        static readonly Regex Backup = new Regex(@"^\s*BACKUP\s+DATABASE\s+\[?(?<db>\w+)\]?\s+TO\s+DISK\s*=\s*(?<path>@\w+)", Options);
        static readonly Regex Restore = new Regex(@"^\s*RESTORE\s+DATABASE\s+\[?(?<db>\w+)\]?\s+FROM\s+DISK\s*=\s*(?<path>@\w+)", Options);
        static readonly Regex SysDatabases = new Regex(@"\b(?:master\.\.sysdatabases|master\.sys\.databases|sys\.databases|sysdatabases)\b", Options);
        static readonly Regex Go = new Regex(@"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        readonly Storage storage;
        readonly SqliteConnection connection;

        public Database(Storage storage, string file)
        {
            this.storage = storage;
            connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            Run("PRAGMA busy_timeout = 5000; CREATE TABLE IF NOT EXISTS __procedures (name NVARCHAR(128) PRIMARY KEY, text NVARCHAR)", null);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        /// <summary>
        /// Runs a batch: CREATE PROCEDURE, BACKUP and RESTORE DATABASE are the server's own, the rest
        /// is SQLite's, with sys.databases and master..sysdatabases listing the data folder.
        /// </summary>
        public List<Result> Execute(string sql, Dictionary<string, object> parameters)
        {
            Match m = CreateProcedure.Match(sql);
            if (m.Success)
                return Run("INSERT INTO __procedures (name, text) VALUES (@name, @text)", Pairs("@name", m.Groups["name"].Value, "@text", sql.Trim()));

            m = Backup.Match(sql);
            if (m.Success)
            {
                storage.Backup(m.Groups["db"].Value, (string)parameters[m.Groups["path"].Value]);
                return new List<Result>();
            }
            m = Restore.Match(sql);
            if (m.Success)
            {
                storage.Restore(m.Groups["db"].Value, (string)parameters[m.Groups["path"].Value]);
                return new List<Result>();
            }

            if (SysDatabases.IsMatch(sql))
            {
                Run("CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name NVARCHAR(128), dbid INT, database_id INT, crdate NVARCHAR(30)); DELETE FROM temp.sysdatabases", null);
                int id = 0;
                foreach (string name in storage.Names())
                {
                    id++;
                    // crdate is the time of this query, and the ids follow the file order with
                    // master first. SQL Server instead reports each database's real creation date
                    // and stored id.
                    Run("INSERT INTO temp.sysdatabases VALUES (@name, @id, @id, @crdate)",
                        Pairs("@name", name, "@id", id, "@crdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                }
                sql = SysDatabases.Replace(sql, "temp.sysdatabases");
            }
            return Run(sql, parameters);
        }

        /// <summary>
        /// Runs a stored procedure's body with its declared parameters bound by name.
        /// </summary>
        public List<Result> Call(string procedure, Dictionary<string, object> parameters)
        {
            Result found = Run("SELECT text FROM __procedures WHERE name = @name", Pairs("@name", procedure)).Single();
            if (found.Rows.Count == 0)
                throw new Exception("Could not find stored procedure '" + procedure + "'.");

            Match m = CreateProcedure.Match((string)found.Rows[0][0]);
            Dictionary<string, object> bound = new Dictionary<string, object>();
            foreach (Match p in Regex.Matches(m.Groups["params"].Value, @"@\w+"))
            {
                // Arguments are matched to the procedure's declared parameters ignoring case. A
                // declared parameter that was not sent is bound as null and an extra one is
                // dropped, whereas SQL Server raises an error for both unless the missing
                // parameter has a default.
                object value = parameters.FirstOrDefault(kv => string.Equals(kv.Key, p.Value, StringComparison.OrdinalIgnoreCase)).Value;
                bound[p.Value] = value;
            }
            return Run(m.Groups["body"].Value, bound);
        }

        static Dictionary<string, object> Pairs(params object[] pairs)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                result[(string)pairs[i]] = pairs[i + 1];
            return result;
        }

        List<Result> Run(string sql, Dictionary<string, object> parameters)
        {
            List<Result> results = new List<Result>();
            using (SqliteCommand cmd = new SqliteCommand(sql, connection))
            {
                if (parameters != null)
                    foreach (KeyValuePair<string, object> p in parameters)
                        cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            results.Add(Read(reader));
                    } while (reader.NextResult());
                    if (results.Count == 0)
                        results.Add(new Result { RowCount = Math.Max(reader.RecordsAffected, 0) });
                }
            }
            return results;
        }

        static Result Read(SqliteDataReader reader)
        {
            Result result = new Result();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                result.Rows.Add(row);
            }
            for (int i = 0; i < reader.FieldCount; i++)
            {
                result.Names.Add(reader.GetName(i));
                string declared = (reader.GetDataTypeName(i) ?? "").ToUpperInvariant();
                object first = result.Rows.Count > 0 ? result.Rows[0][i] : null;
                result.Kinds.Add(KindOf(declared, first));
            }
            result.RowCount = result.Rows.Count;
            return result;
        }

        // the declared type decides; a computed column takes the kind of its value
        static char KindOf(string declared, object value)
        {
            if (declared.Contains("BIT")) return 'b';
            if (declared.Contains("INT")) return 'i';
            if (declared.Contains("FLOA") || declared.Contains("REAL") || declared.Contains("DOUB")) return 'f';
            if (declared != "") return 's';
            if (value is long || value is int) return 'i';
            if (value is double) return 'f';
            if (value is bool) return 'b';
            return 's';
        }

        /// <summary>
        /// The backup script: each table's CREATE and its rows, then the procedures.
        /// </summary>
        public string Script()
        {
            StringBuilder script = new StringBuilder();
            Result tables = Run("SELECT name, sql FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name <> '__procedures' ORDER BY rowid", null)[0];
            foreach (object[] table in tables.Rows)
            {
                script.Append(table[1]).Append("\nGO\n");
                Result rows = Run("SELECT * FROM [" + table[0] + "]", null)[0];
                foreach (object[] row in rows.Rows)
                    script.Append("INSERT INTO [" + table[0] + "] VALUES (" + string.Join(", ", row.Select(Literal)) + ");\n");
                if (rows.Rows.Count > 0)
                    script.Append("GO\n");
            }
            foreach (object[] procedure in Run("SELECT text FROM __procedures ORDER BY rowid", null)[0].Rows)
                script.Append(procedure[0]).Append("\nGO\n");
            return script.ToString();
        }

        static string Literal(object value)
        {
            if (value == null || value is DBNull) return "NULL";
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
            if (value is byte[]) return "X'" + BitConverter.ToString((byte[])value).Replace("-", "") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Empties the database and runs a backup script in one transaction.
        /// </summary>
        public void Load(string script)
        {
            Run("BEGIN", null);
            try
            {
                foreach (object[] table in Run("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name <> '__procedures'", null)[0].Rows)
                    Run("DROP TABLE [" + table[0] + "]", null);
                Run("DELETE FROM __procedures", null);
                foreach (string batch in Go.Split(script))
                    if (batch.Trim() != "")
                        Execute(batch, null);
                Run("COMMIT", null);
            }
            catch
            {
                Run("ROLLBACK", null);
                throw;
            }
        }
    }
}
