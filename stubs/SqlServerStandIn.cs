// Stand-in for SQL Server: an ADO.NET provider that runs the application's T-SQL on SQLite
// (Mono.Data.Sqlite). It rewrites the T-SQL forms that the application uses, gives back
// SQL Server's CLR types, and compares text case-insensitively as SQL Server does.
// The database file is created from schema.sql, beside it, when it is missing.
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();

        static StandInFactory()
        {
            SqliteFunction.RegisterFunction(typeof(ConvertFunction));
            SqliteFunction.RegisterFunction(typeof(DatePartFunction));
            SqliteFunction.RegisterFunction(typeof(RightFunction));
            SqliteFunction.RegisterFunction(typeof(StuffFunction));
        }

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new StandInAdapter();
        }
    }

    // Fills without keys, so that join rows that repeat a key all stay.
    public class StandInAdapter : DbDataAdapter
    {
    }

    public class StandInConnection : DbConnection
    {
        internal readonly SqliteConnection inner = new SqliteConnection();

        public override string ConnectionString { get; set; }
        public override string Database { get { return inner.Database; } }
        public override string DataSource { get { return inner.DataSource; } }
        public override string ServerVersion { get { return inner.ServerVersion; } }
        public override ConnectionState State { get { return inner.State; } }

        public override void ChangeDatabase(string databaseName)
        {
            inner.ChangeDatabase(databaseName);
        }

        public override void Close()
        {
            inner.Close();
        }

        public override void Open()
        {
            string folder = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
            string file = new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Data Source"].ToString().Replace("|DataDirectory|", folder + "/");
            bool missing = !File.Exists(file);
            inner.ConnectionString = "Data Source=" + file;
            inner.Open();
            if (missing)
            {
                using (DbCommand command = CreateCommand())
                {
                    command.CommandText = File.ReadAllText(Path.Combine(Path.GetDirectoryName(file), "schema.sql"));
                    command.ExecuteNonQuery();
                }
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return inner.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class StandInCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private DbConnection connection;

        public override string CommandText { get { return inner.CommandText; } set { inner.CommandText = Rewrite(value); } }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return inner.Transaction; } set { inner.Transaction = (SqliteTransaction)value; } }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = value; inner.Connection = ((StandInConnection)value).inner; }
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return inner.ExecuteScalar();
        }

        public override void Prepare()
        {
            inner.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return inner.ExecuteReader(behavior);
        }

        protected override void Dispose(bool disposing)
        {
            inner.Dispose();
            base.Dispose(disposing);
        }

        internal static string Rewrite(string sql)
        {
            const RegexOptions ignoreCase = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"\(SELECT (.*?) \[text\(\)\](.*?)FOR XML PATH\(''\), TYPE\)\.value\('\.','NVARCHAR\(MAX\)'\)", "(SELECT group_concat(x, '') FROM (SELECT $1 AS x $2))", ignoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"\b(CONVERT|DATEPART)\(\s*(\w+)\s*,", "$1('$2',", ignoreCase);
            sql = Regex.Replace(sql, @"\bRIGHT\(", "\"RIGHT\"(", ignoreCase);
            sql = Regex.Replace(sql, @"\bisnull\(", "ifnull(", ignoreCase);
            sql = Regex.Replace(sql, @"'\s*\+|\+\s*'", m => m.Value.Replace("+", "||"));
            sql = Regex.Replace(sql, @"^(\s*delete\s+)(?!from\b)(?=\w)", "$1FROM ", ignoreCase);
            sql = Regex.Replace(sql, @"CREATE TABLE[^;]*", m => Regex.Replace(m.Value, @"N?VARCHAR(\(\w+\))?", "$0 COLLATE NOCASE", ignoreCase), ignoreCase);
            sql = Regex.Replace(sql, @"\(MAX\)", "", ignoreCase);
            return Typed(sql);
        }

        // SQL Server types COUNT as int and CAST(... AS bit) as bit; SQLite leaves computed
        // columns untyped, so a TYPES prefix names them by position in the select list.
        private static string Typed(string sql)
        {
            Match select = Regex.Match(sql, @"^\s*select\s", RegexOptions.IgnoreCase);
            if (!select.Success)
            {
                return sql;
            }
            List<string> types = new List<string>();
            string column = "";
            int depth = 0;
            foreach (Match token in Regex.Matches(sql.Substring(select.Length), @"'[^']*'|[(),]|\w+|[^\w'(),]+"))
            {
                if (depth == 0 && (token.Value == "," || token.Value.Equals("from", StringComparison.OrdinalIgnoreCase)))
                {
                    types.Add(Regex.IsMatch(column, @"^\s*count\(", RegexOptions.IgnoreCase) ? "int" : Regex.IsMatch(column, @"as\s+bit\s*\)", RegexOptions.IgnoreCase) ? "bit" : "");
                    column = "";
                    if (token.Value == ",")
                    {
                        continue;
                    }
                    break;
                }
                depth += token.Value == "(" ? 1 : token.Value == ")" ? -1 : 0;
                column += token.Value;
            }
            return types.Any(t => t != "") ? "TYPES " + string.Join(",", types) + "; " + sql : sql;
        }
    }

    [SqliteFunction(Name = "CONVERT", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class ConvertFunction : SqliteFunction
    {
        // CONVERT(type, value) and CONVERT(type, date, 103), style 103 being dd/mm/yyyy.
        public override object Invoke(object[] args)
        {
            // The target type in args[0] is ignored and the result is always text, and any third
            // argument formats the value as dd/MM/yyyy. SQL Server converts to the named type and
            // formats according to the given style.
            if (args.Length > 2)
            {
                return DateTime.Parse(args[1].ToString(), CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            }
            return System.Convert.ToString(args[1], CultureInfo.InvariantCulture);
        }
    }

    [SqliteFunction(Name = "DATEPART", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class DatePartFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            DateTime date = DateTime.Parse(args[1].ToString(), CultureInfo.InvariantCulture);
            // Only 'mi' gives minutes, and every other part name gives the hour. SQL Server's
            // DATEPART also returns the year, month, day and its other parts.
            return args[0].ToString().ToLowerInvariant() == "mi" ? date.Minute : date.Hour;
        }
    }

    [SqliteFunction(Name = "RIGHT", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class RightFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // A NULL first argument does not come back as NULL here, as it does from SQL Server's
            // RIGHT.
            string text = args[0].ToString();
            int length = System.Convert.ToInt32(args[1]);
            return text.Length <= length ? text : text.Substring(text.Length - length);
        }
    }

    [SqliteFunction(Name = "STUFF", Arguments = 4, FuncType = FunctionType.Scalar)]
    public class StuffFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] is DBNull)
            {
                return null;
            }
            // A start of zero or less, or well past the end of the text, makes Remove throw, where
            // SQL Server's STUFF returns NULL. A length running past the end is cut to the end, as
            // in SQL Server.
            int start = System.Convert.ToInt32(args[1]) - 1;
            string text = args[0].ToString();
            int length = Math.Min(System.Convert.ToInt32(args[2]), text.Length - start);
            return text.Remove(start, length).Insert(start, args[3].ToString());
        }
    }
}
