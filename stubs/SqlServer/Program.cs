// Sustituto de SQL Server (stubs/SqlServer): no es SQL Server. Atiende el protocolo TDS en 127.0.0.1 y ejecuta lo que
// recibe sobre una base SQLite cargada con el esquema src/Database/cynovo.sql, reescribiendo sólo el T-SQL que
// SQLite no tiene y que este código envía. Uso: SqlServer <puerto> [archivo.sqlite]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Database database = new Database(args.Length > 1 ? args[1] : ":memory:");
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsConnection(client, database).Run()) { IsBackground = true }.Start();
            }
        }
    }

    // Un resultado de la ejecución: filas (Columns != null) o filas afectadas
    public class Result
    {
        public string[] Columns;
        public string[] DeclaredTypes;
        public List<object[]> Rows = new List<object[]>();
        public int RecordsAffected;
    }

    public class Database
    {
        private readonly SqliteConnection connection;

        public Database(string file)
        {
            connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            // SQL Server convierte el texto que se guarda en una columna datetime; aquí lo hace tsql_datetime
            connection.CreateFunction("tsql_datetime", (object value) => value == null ? null : ToDateTime(value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            using (SqliteCommand count = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table'", connection))
            {
                if ((long)count.ExecuteScalar() == 0)
                {
                    LoadSchema(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cynovo.sql")));
                }
            }
        }

        private void LoadSchema(string script)
        {
            Execute(script, new Dictionary<string, object>());
            List<string[]> dateColumns = new List<string[]>();
            foreach (object[] row in Execute("SELECT m.name, c.name FROM sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table' AND lower(c.type) = 'datetime'", new Dictionary<string, object>())[0].Rows)
            {
                dateColumns.Add(new[] { (string)row[0], (string)row[1] });
            }
            foreach (string[] column in dateColumns)
            {
                string update = "UPDATE " + column[0] + " SET " + column[1] + " = tsql_datetime(" + column[1] + ") WHERE rowid = NEW.rowid; END;";
                Execute("CREATE TRIGGER tsql_ins_" + column[0] + "_" + column[1] + " AFTER INSERT ON " + column[0] + " BEGIN " + update
                      + "CREATE TRIGGER tsql_upd_" + column[0] + "_" + column[1] + " AFTER UPDATE OF " + column[1] + " ON " + column[0] + " BEGIN " + update,
                      new Dictionary<string, object>());
            }
        }

        public static DateTime ToDateTime(object value)
        {
            string[] formats = { "yyyy-MM-dd HH:mm:ss.fff", "yyyyMMdd", "yyyyMMdd H:m", "yyyyMMdd H:m:s", "yyyy-MM-dd", "yyyy-MM-dd H:m", "yyyy-MM-dd H:m:s", "yyyy-MM-ddTH:m:s", "yyyy-MM-ddTH:m:s.FFF" };
            DateTime result;
            if (!DateTime.TryParseExact(value.ToString().Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                throw new FormatException("Conversion failed when converting date and/or time from character string.");
            }
            return result;
        }

        // Lo que SQLite no entiende del T-SQL que envía este código
        public static string ToSqlite(string sql)
        {
            Match catalog = Regex.Match(sql, @"FROM\s+sys\.columns.*OBJECT_NAME\(c\.object_id\)\s*=\s*(@\w+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (catalog.Success)
            {
                string table = catalog.Groups[1].Value;
                return "SELECT " + table + " AS [Table Name], name AS [Column Name], NULL AS [Description], "
                     + "CASE lower(CASE WHEN instr(type, '(') > 0 THEN trim(substr(type, 1, instr(type, '(') - 1)) ELSE type END) "
                     + "WHEN 'int' THEN 56 WHEN 'datetime' THEN 61 WHEN 'bit' THEN 104 WHEN 'numeric' THEN 108 "
                     + "WHEN 'varchar' THEN 167 WHEN 'char' THEN 175 WHEN 'nvarchar' THEN 231 END AS [tipoDato] "
                     + "FROM pragma_table_info(" + table + ") ORDER BY cid";
            }
            sql = Regex.Replace(sql, @"(^\s*|;\s*)INSERT\s+(?!INTO\b)", "$1INSERT INTO ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(^\s*|;\s*)DELETE\s+(?!FROM\b)", "$1DELETE FROM ", RegexOptions.IgnoreCase);
            string previous;
            do
            {
                previous = sql;
                sql = Regex.Replace(sql, @"\{\s*fn\s+([^{}]*)\}", "$1", RegexOptions.IgnoreCase);
            } while (sql != previous);
            return sql;
        }

        public List<Result> Execute(string sql, Dictionary<string, object> parameters)
        {
            List<Result> results = new List<Result>();
            lock (connection)
            {
                using (SqliteCommand command = new SqliteCommand(ToSqlite(sql), connection))
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, ToSqliteValue(parameter.Value));
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                            {
                                continue;
                            }
                            Result result = new Result { Columns = new string[reader.FieldCount], DeclaredTypes = new string[reader.FieldCount] };
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                result.Columns[i] = reader.GetName(i);
                                result.DeclaredTypes[i] = reader.GetDataTypeName(i).ToLowerInvariant();
                            }
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Rows.Add(row);
                            }
                            results.Add(result);
                        } while (reader.NextResult());
                        if (reader.RecordsAffected >= 0)
                        {
                            results.Add(new Result { RecordsAffected = reader.RecordsAffected });
                        }
                    }
                }
            }
            return results;
        }

        private static object ToSqliteValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            if (value is decimal)
            {
                decimal number = (decimal)value;
                return number == decimal.Truncate(number) ? (object)(long)number : (double)number;
            }
            return value;
        }
    }
}
