// Part of the SQL Server stand-in (NOT SQL Server): one client's session on SQLite. Each database is a
// SQLite file in WAL mode, so a transaction is seen by its own connection only until it commits; the
// others are attached under their own names for three-part names (Database.dbo.Table).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class Session : IDisposable
{
    readonly string dir, loginDatabase;
    SqliteConnection connection;
    string database;

    public Session(string dir, string database)
    {
        this.dir = dir;
        loginDatabase = database;
        Use(database);
    }

    static string FileOf(string dir, string database) => Path.Combine(dir, database.ToLowerInvariant() + ".db");
    public static bool Exists(string dir, string database) => File.Exists(FileOf(dir, database));

    void Use(string name)
    {
        connection?.Dispose();
        connection = new SqliteConnection("Pooling=False;Data Source=" + FileOf(dir, name));
        connection.Open();
        database = name;
        Run("PRAGMA journal_mode=WAL");
        foreach (string file in Directory.GetFiles(dir, "*.db"))
            if (file != FileOf(dir, name)) Attach(file);
    }

    void Attach(string file)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "ATTACH DATABASE $file AS \"" + Path.GetFileNameWithoutExtension(file) + "\"";
        command.Parameters.AddWithValue("$file", file);
        command.ExecuteNonQuery();
    }

    void Run(string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    bool InTransaction => SQLitePCL.raw.sqlite3_get_autocommit(connection.Handle) == 0;
    public void Begin() => Run("BEGIN");
    public void Commit() => Run("COMMIT");
    public void Rollback() { if (InTransaction) Run("ROLLBACK"); }

    /// <summary>What SQL Server does for a reused pooled connection: open work is rolled back.</summary>
    public void Reset()
    {
        // SQL Server's reset also drops the session's temporary tables and restores its SET
        // options; here only open work is rolled back and the login database restored.
        Rollback();
        if (database != loginDatabase) Use(loginDatabase);
    }

    /// <summary>Runs a T-SQL script whose batches are separated by GO lines.</summary>
    public void RunScript(string script)
    {
        foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            if (batch.Trim().Length > 0) Execute(batch, new Dictionary<string, object>(), null, 0);
    }

    /// <summary>
    /// Runs a statement, writing each result set as COLMETADATA, ROWs and a DONE of the given token, and
    /// returns the number of rows changed.
    /// </summary>
    public long Execute(string sql, Dictionary<string, object> parameters, Tokens w, int doneToken)
    {
        string statement = Regex.Replace(sql, "--[^\n]*", "");
        var create = Regex.Match(statement, @"^\s*CREATE\s+DATABASE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        var use = Regex.Match(statement, @"^\s*USE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        if (create.Success)
        {
            using (var file = new SqliteConnection("Pooling=False;Data Source=" + FileOf(dir, create.Groups[1].Value)))
            {
                file.Open();
                new SqliteCommand("PRAGMA journal_mode=WAL", file).ExecuteNonQuery();
            }
            Attach(FileOf(dir, create.Groups[1].Value));
            return 0;
        }
        if (use.Success)
        {
            if (!Exists(dir, use.Groups[1].Value)) throw new InvalidOperationException("Database '" + use.Groups[1].Value + "' does not exist.");
            Use(use.Groups[1].Value);
            return 0;
        }
        using var command = connection.CreateCommand();
        command.CommandText = Translate(sql);
        // A decimal with a fraction is bound as a double, so it loses the exactness that SQL
        // Server's decimal keeps.
        foreach (var parameter in parameters)
            command.Parameters.AddWithValue(parameter.Key, parameter.Value switch
            {
                null => DBNull.Value,
                DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                decimal number => number == decimal.Truncate(number) ? (object)(long)number : (double)number, // compares as SQL Server's numbers do
                var value => value
            });
        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0) continue;
            var declared = Enumerable.Range(0, reader.FieldCount)
                .Select(i => SQLitePCL.raw.sqlite3_column_decltype(reader.Handle, i).utf8_to_string()).ToArray();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            if (w == null) continue;
            var columns = Enumerable.Range(0, reader.FieldCount)
                .Select(i => Column.Of(reader.GetName(i), declared[i], rows.Select(row => row[i]).FirstOrDefault(v => v is not DBNull))).ToArray();
            w.Byte(0x81);
            w.UInt16(columns.Length);
            foreach (var column in columns) column.WriteMetadata(w);
            foreach (var row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < columns.Length; i++) columns[i].WriteValue(w, row[i]);
            }
            w.Done(doneToken, 0x11, 0xC1, rows.Count);
        } while (reader.NextResult());
        return Math.Max(reader.RecordsAffected, 0);
    }

    /// <summary>Rewrites the T-SQL that the project's statements use into SQLite's.</summary>
    string Translate(string sql)
    {
        // Only these rewrites are made, and TOP only at the start of a statement; any other T-SQL
        // reaches SQLite as written and may fail where SQL Server would accept it.
        sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bTOP\s+100\s+PERCENT\b", "", RegexOptions.IgnoreCase);
        var top = Regex.Match(sql, @"^(\s*SELECT\s+)TOP\s+(\d+)\s*", RegexOptions.IgnoreCase);
        if (top.Success) sql = top.Groups[1].Value + sql.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
        sql = Regex.Replace(sql, @"\b(\w+)\.dbo\.", m => m.Groups[1].Value.Equals(database, StringComparison.OrdinalIgnoreCase) ? "main." : m.Groups[1].Value + ".", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"(@\w+)\s*\+\s*'", "$1 || '");
        return Regex.Replace(sql, @"\b\w*INT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
    }

    public void Dispose() => connection.Dispose();
}

/// <summary>A result column: its TDS type follows the declared SQL type, or the value's when none is declared.</summary>
class Column
{
    string name;
    byte type, size, precision, scale;

    public static Column Of(string name, string declared, object sample)
    {
        string t = (declared ?? (sample is long ? "bigint" : sample is double ? "float" : "nvarchar")).ToLowerInvariant();
        var c = new Column { name = name, type = 0xE7 };
        // tinyint and smallint columns go out as 4-byte int, and date or datetime2 columns as
        // datetime, unlike SQL Server, which sends each in its own type.
        if (t.StartsWith("bigint")) (c.type, c.size) = ((byte)0x26, (byte)8);
        else if (t.Contains("int")) (c.type, c.size) = ((byte)0x26, (byte)4);
        else if (t.StartsWith("float") || t.StartsWith("real") || t.StartsWith("double")) (c.type, c.size) = ((byte)0x6D, (byte)8);
        else if (t.StartsWith("date")) (c.type, c.size) = ((byte)0x6F, (byte)8);
        else if (t.StartsWith("decimal") || t.StartsWith("numeric"))
        {
            var digits = Regex.Match(t, @"\(\s*(\d+)\s*(?:,\s*(\d+))?");
            c.type = 0x6A;
            c.size = 17;
            c.precision = digits.Success ? byte.Parse(digits.Groups[1].Value) : (byte)18;
            c.scale = digits.Groups[2].Success ? byte.Parse(digits.Groups[2].Value) : (byte)0;
        }
        return c;
    }

    public void WriteMetadata(Tokens w)
    {
        w.Int32(0); // user type
        // Every column is reported nullable, whatever its declaration, unlike SQL Server.
        w.UInt16(1); // nullable
        w.Byte(type);
        if (type == 0xE7)
        {
            // Every text column is declared as nvarchar of 8000 bytes whatever its declared
            // length, unlike SQL Server.
            w.UInt16(8000);
            w.Bytes(TdsConnection.Collation);
        }
        else w.Byte(size);
        if (type == 0x6A) { w.Byte(precision); w.Byte(scale); }
        w.Bytes(w.BVarchar(name));
    }

    public void WriteValue(Tokens w, object value)
    {
        var culture = CultureInfo.InvariantCulture;
        if (value is DBNull)
        {
            if (type == 0xE7) w.UInt16(0xFFFF); else w.Byte(0);
            return;
        }
        switch (type)
        {
            case 0xE7:
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, culture));
                w.UInt16(text.Length);
                w.Bytes(text);
                break;
            case 0x26:
                w.Byte(size);
                long number = Convert.ToInt64(value, culture);
                w.Bytes(size == 8 ? BitConverter.GetBytes(number) : BitConverter.GetBytes(checked((int)number)));
                break;
            case 0x6D:
                w.Byte(8);
                w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value, culture)));
                break;
            case 0x6F:
                var date = DateTime.Parse(Convert.ToString(value, culture), culture);
                w.Byte(8);
                w.Int32((date.Date - new DateTime(1900, 1, 1)).Days);
                w.Int32((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            case 0x6A:
                decimal d = Math.Round(Convert.ToDecimal(value, culture), scale);
                int[] bits = decimal.GetBits(Math.Round(d * (decimal)Math.Pow(10, scale)));
                w.Byte(17);
                w.Byte(d < 0 ? 0 : 1);
                w.Int32(bits[0]);
                w.Int32(bits[1]);
                w.Int32(bits[2]);
                w.Int32(0);
                break;
        }
    }
}
