// Stands in for Microsoft SQL Server: one client session's T-SQL, run on a SQLite file. A small
// interpreter takes the batch apart (IF/ELSE, BEGIN…END, DECLARE, SET, EXEC, RETURN, CREATE
// PROCEDURE, SELECT @var = …, MERGE … USING (VALUES …) … INSERT), turns each statement into
// SQLite's dialect ([dbo].[X], TOP n, IDENTITY, N'…', string +, CAST types, OUTPUT INSERTED.x,
// GETDATE() …), answers catalog lookups (sys.*, INFORMATION_SCHEMA.*) from SQLite's own catalog
// and maps maintenance commands to SQLite's own work (ANALYZE, REINDEX, VACUUM, PRAGMA
// integrity_check).
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

internal enum ColType { Int, BigInt, Bit, Float, Decimal, DateTime, DateTime2, NVarChar, VarBinary }

/// <summary>One result set as the TDS layer sends it.</summary>
internal sealed class ResultSet
{
    public List<string> Columns = new();
    public ColType[] Types = Array.Empty<ColType>();
    public byte[] Scales = Array.Empty<byte>();
    public bool[] Long = Array.Empty<bool>();
    public List<object?[]> Rows = new();
}

/// <summary>An ENVCHANGE: 1 database (New/Old), 8 begin, 9 commit, 10 rollback (Descriptor).</summary>
internal sealed record EnvChange(byte Type, string? New = null, string? Old = null, byte[]? Descriptor = null);

/// <summary>A T-SQL error, sent to the client as an ERROR token (SqlException there).</summary>
public sealed class TSqlException : Exception
{
    public int Number { get; }
    public byte Class { get; }
    internal List<object> Output { get; set; } = new();
    public TSqlException(int number, string message, byte severity = 16) : base(message) { Number = number; Class = severity; }
}

internal enum K { Word, Quoted, Str, Num, Var, Op }

internal sealed record Tok(K Kind, string Text)
{
    public bool Is(string word) => (Kind == K.Word || Kind == K.Quoted) && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => Kind == K.Op && Text == op;
}

internal abstract record Node;
internal sealed record Block(List<Node> Body) : Node;
internal sealed record IfNode(List<Tok> Cond, Node Then, Node? Else) : Node;
internal sealed record Stmt(List<Tok> Toks) : Node;

internal sealed class TSqlSession : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    private static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "IF", "BEGIN", "END", "DECLARE", "SET", "EXEC", "EXECUTE", "RETURN", "DBCC", "USE", "COMMIT", "ROLLBACK", "ELSE", "PRINT", "TRUNCATE", "WHILE", "MERGE" };
    private static readonly HashSet<string> StringFunctions = new(StringComparer.OrdinalIgnoreCase)
    { "QUOTENAME", "CHAR", "NCHAR", "DB_NAME", "SCHEMA_NAME", "OBJECT_NAME", "LTRIM", "RTRIM", "UPPER", "LOWER", "SUBSTRING", "REPLACE", "CONCAT", "NEWID" };

    private readonly SqliteConnection _db;
    private readonly string _defaultDb;
    private Dictionary<string, (string Type, object? Value)> _vars = new(StringComparer.OrdinalIgnoreCase);
    private List<object> _out = new();
    private bool _noCount;
    private byte[]? _tx;
    private long _txCounter;

    /// <summary>The session's current database name (the one database the server holds).</summary>
    public string Database { get; private set; }

    /// <summary>Makes the file ready once per server: WAL journal and the table CREATE PROCEDURE writes to.</summary>
    public static void Prepare(string path)
    {
        using var db = new SqliteConnection($"Data Source={path};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode = WAL; CREATE TABLE IF NOT EXISTS __tsql_procs (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)";
        cmd.ExecuteNonQuery();
    }

    public TSqlSession(string path, string database)
    {
        _defaultDb = Database = database;
        _db = new SqliteConnection($"Data Source={path};Pooling=False;Default Timeout=30");
        _db.Open();
        RegisterFunctions();
        foreach (var statement in @"PRAGMA busy_timeout = 30000;
CREATE TEMP VIEW ""sys.tables"" AS SELECT name COLLATE NOCASE AS name, rowid AS object_id, 1 AS schema_id, 'U' AS type, 'USER_TABLE' AS type_desc, 0 AS is_ms_shipped
  FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite^_%' ESCAPE '^' AND name NOT LIKE '^_^_tsql%' ESCAPE '^';
CREATE TEMP VIEW ""sys.objects"" AS SELECT * FROM ""sys.tables""
  UNION ALL SELECT name COLLATE NOCASE, rowid, 1, 'V', 'VIEW', 0 FROM main.sqlite_master WHERE type = 'view'
  UNION ALL SELECT name COLLATE NOCASE, 1000000 + rowid, 1, 'P', 'SQL_STORED_PROCEDURE', 0 FROM main.__tsql_procs;
CREATE TEMP VIEW ""sys.extended_properties"" AS SELECT 1 AS class, 0 AS major_id, 0 AS minor_id, '' AS name, NULL AS value WHERE 0;
CREATE TEMP VIEW ""sys.identity_columns"" AS SELECT t.object_id, c.name COLLATE NOCASE AS name FROM ""sys.tables"" t JOIN pragma_table_info(t.name) c
  WHERE c.pk = 1 AND upper(c.type) = 'INTEGER' AND (SELECT count(*) FROM pragma_table_info(t.name) WHERE pk > 0) = 1;
CREATE TEMP VIEW ""sys.indexes"" AS
  SELECT t.object_id, CASE WHEN (SELECT count(*) FROM pragma_table_info(t.name) WHERE pk > 0) = 1 AND EXISTS (SELECT 1 FROM pragma_table_info(t.name) WHERE pk = 1 AND upper(type) = 'INTEGER') THEN 1 ELSE 0 END AS index_id,
    'PK_' || t.name AS name, 'CLUSTERED' AS type_desc, 1 AS is_primary_key FROM ""sys.tables"" t
  UNION ALL SELECT t.object_id, 1 + row_number() OVER (PARTITION BY t.object_id ORDER BY m.rowid), m.name COLLATE NOCASE, 'NONCLUSTERED', 0
    FROM main.sqlite_master m JOIN ""sys.tables"" t ON t.name = m.tbl_name WHERE m.type = 'index';
CREATE TEMP VIEW ""sys.dm_db_index_physical_stats"" AS
  SELECT i.object_id, i.index_id, 'IN_ROW_DATA' AS alloc_unit_type_desc,
    100.0 * (SELECT freelist_count FROM pragma_freelist_count) / max(1, (SELECT page_count FROM pragma_page_count)) AS avg_fragmentation_in_percent
  FROM ""sys.indexes"" i;
CREATE TEMP VIEW ""sys.databases"" AS SELECT DB_NAME(id) AS name, id AS database_id, 0 AS state, 'ONLINE' AS state_desc,
  DATABASEPROPERTYEX(DB_NAME(id), 'Recovery') AS recovery_model_desc, 'SQL_Latin1_General_CP1_CI_AS' AS collation_name FROM (SELECT 1 AS id UNION ALL SELECT 5);
CREATE TEMP VIEW ""sys.database_files"" AS SELECT 1 AS file_id, 'ROWS' AS type_desc, (SELECT page_count FROM pragma_page_count) * (SELECT page_size FROM pragma_page_size) / 8192 AS size;
CREATE TEMP VIEW ""sys.master_files"" AS SELECT d.database_id, f.file_id, f.type_desc, f.size FROM ""sys.databases"" d, ""sys.database_files"" f;
CREATE TEMP VIEW ""INFORMATION_SCHEMA.TABLES"" AS SELECT DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME,
  CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE
  FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite^_%' ESCAPE '^' AND name NOT LIKE '^_^_tsql%' ESCAPE '^';
CREATE TEMP VIEW ""INFORMATION_SCHEMA.COLUMNS"" AS SELECT t.TABLE_CATALOG, t.TABLE_SCHEMA, t.TABLE_NAME, c.name COLLATE NOCASE AS COLUMN_NAME, c.cid + 1 AS ORDINAL_POSITION,
  c.dflt_value AS COLUMN_DEFAULT, CASE WHEN c.""notnull"" OR c.pk > 0 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE,
  CASE WHEN upper(c.type) = 'INTEGER' THEN 'int' ELSE lower(trim(CASE WHEN instr(c.type, '(') > 0 THEN substr(c.type, 1, instr(c.type, '(') - 1) ELSE c.type END)) END AS DATA_TYPE,
  CASE WHEN c.type LIKE '%char%' THEN coalesce(CAST(nullif(substr(c.type, instr(c.type, '(') + 1), c.type) AS INTEGER), -1) END AS CHARACTER_MAXIMUM_LENGTH
  FROM ""INFORMATION_SCHEMA.TABLES"" t JOIN pragma_table_info(t.TABLE_NAME) c".Split(";\n"))
            Sqlite(statement);
    }

    public void Dispose() => _db.Dispose();

    /// <summary>A pooled connection is being reused: roll back what it left open.</summary>
    public void ResetConnection()
    {
        if (_tx != null) { Sqlite("ROLLBACK"); _tx = null; }
        Database = _defaultDb;
        _noCount = false;
    }

    /// <summary>Switches to a database by name; the server holds one.</summary>
    public void Use(string name)
    {
        if (name.Length > 0 && !name.Equals(_defaultDb, StringComparison.OrdinalIgnoreCase) && !name.Equals("master", StringComparison.OrdinalIgnoreCase))
            throw new TSqlException(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        Database = name.Length == 0 ? _defaultDb : name;
    }

    /// <summary>Runs a batch with the given variables (sp_executesql parameters) and returns what it produced.</summary>
    public List<object> ExecuteBatch(string sql, Dictionary<string, object?> variables)
    {
        _out = new List<object>();
        _vars = variables.ToDictionary(v => v.Key, v => ("", v.Value), StringComparer.OrdinalIgnoreCase);
        try { Exec(Parse(sql)); }
        catch (TSqlException e) { e.Output = _out; throw; }
        catch (SqliteException e) { var error = MapError(e); error.Output = _out; throw error; }
        return _out;
    }

    /// <summary>Runs a procedure made by CREATE PROCEDURE, with its parameters bound by name or position.</summary>
    public List<object> ExecuteProcedure(string name, List<(string Name, object? Value)> args)
    {
        var vars = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var (body, parameters) = LoadProcedure(name);
        for (int i = 0; i < args.Count; i++)
            vars[args[i].Name.Length > 0 ? args[i].Name.TrimStart('@') : parameters[Math.Min(i, parameters.Count - 1)].Name] = args[i].Value;
        foreach (var p in parameters) if (!vars.ContainsKey(p.Name)) throw new TSqlException(201, $"Procedure or function '{name}' expects parameter '@{p.Name}', which was not supplied.");
        _out = new List<object>();
        _vars = parameters.ToDictionary(p => p.Name, p => (p.Type, Coerce(p.Type, vars[p.Name])), StringComparer.OrdinalIgnoreCase);
        try { Exec(Parse(body)); }
        catch (TSqlException e) { e.Output = _out; throw; }
        catch (SqliteException e) { var error = MapError(e); error.Output = _out; throw error; }
        return _out;
    }

    // SQLite's error as the SQL Server error a client would see for it.
    private static TSqlException MapError(SqliteException e)
    {
        var text = e.Message.IndexOf('\'') is var q && q >= 0 ? e.Message[(q + 1)..e.Message.LastIndexOf('\'')] : e.Message;
        string Name(string prefix) => text[(text.IndexOf(prefix) + prefix.Length)..].Trim();
        return text switch
        {
            _ when text.Contains("no such table: ") => new TSqlException(208, $"Invalid object name '{Name("no such table: ")}'."),
            _ when text.Contains("no such column: ") => new TSqlException(207, $"Invalid column name '{Name("no such column: ")}'."),
            _ when text.Contains("UNIQUE constraint failed") => new TSqlException(2627, $"Violation of UNIQUE KEY constraint. Cannot insert duplicate key ({Name("failed:")})."),
            _ when text.Contains("NOT NULL constraint failed") => new TSqlException(515, $"Cannot insert the value NULL into column '{Name("failed:")}'; column does not allow nulls. INSERT fails."),
            _ when text.Contains("already exists") => new TSqlException(2714, $"There is already an object named {Name("table")} in the database."),
            _ when text.Contains("syntax error") => new TSqlException(102, $"Incorrect syntax ({text})."),
            _ => new TSqlException(50000, text),
        };
    }

    // ---------------------------------------------------------------- tokens and statements

    private static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i], n = i + 1 < s.Length ? s[i + 1] : '\0';
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && n == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && n == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; continue; }
            if ((c == 'N' || c == 'n') && n == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                var sb = new System.Text.StringBuilder();
                for (i++; i < s.Length; i++)
                {
                    if (s[i] == close) { if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i++; continue; } break; }
                    sb.Append(s[i]);
                }
                if (i >= s.Length) throw new TSqlException(105, $"Unclosed quotation mark after the character string '{sb}'.");
                i++;
                list.Add(new Tok(c == '\'' ? K.Str : K.Quoted, sb.ToString()));
                continue;
            }
            int start = i;
            if (c == '@') { i++; if (i < s.Length && s[i] == '@') i++; while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$')) i++; list.Add(new Tok(K.Var, s[start..i])); continue; }
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(n)))
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || ((s[i] == '+' || s[i] == '-') && (s[i - 1] is 'e' or 'E') && !s[start..i].StartsWith("0x")))) i++;
                list.Add(new Tok(K.Num, s[start..i]));
                continue;
            }
            if (char.IsLetter(c) || c is '_' or '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$')) i++;
                list.Add(new Tok(K.Word, s[start..i]));
                continue;
            }
            var two = s.Substring(i, Math.Min(2, s.Length - i));
            var op = two is "<=" or ">=" or "<>" or "!=" or "||" or "!<" or "!>" ? two : c.ToString();
            i += op.Length;
            list.Add(new Tok(K.Op, op));
        }
        return list;
    }

    private static string Word(Tok t) => t.Kind == K.Word ? t.Text.ToUpperInvariant() : "";

    // Where the statement starting at `from` ends: at ';' or the next statement's first word.
    private static int Extent(List<Tok> t, int from, string first)
    {
        int depth = 0, cases = 0;
        for (int i = from; i < t.Count; i++)
        {
            var k = t[i];
            if (k.Kind == K.Op)
            {
                if (k.Text == "(") depth++;
                else if (k.Text == ")") depth--;
                else if (k.Text == ";" && depth == 0) return i;
                continue;
            }
            if (k.Kind != K.Word || depth > 0) continue;
            if (k.Is("CASE")) { cases++; continue; }
            if (k.Is("END") && cases > 0) { cases--; continue; }
            // MERGE ends only at its ';', which T-SQL requires; its INSERT is part of it.
            if (i == from || cases > 0 || first == "MERGE" || !Starters.Contains(k.Text)) continue;
            if (k.Is("SELECT") && (first == "INSERT" || t[i - 1].Is("UNION") || t[i - 1].Is("ALL") || t[i - 1].Is("EXCEPT") || t[i - 1].Is("INTERSECT"))) continue;
            if ((k.Is("SET") && first == "UPDATE") || ((k.Is("DROP") || k.Is("SET")) && first == "ALTER")) continue;
            return i;
        }
        return t.Count;
    }

    private static Node Parse(string sql)
    {
        var t = Tokenize(sql);
        var body = new List<Node>();
        for (int i = 0; SkipSemicolons(t, ref i);) body.Add(ParseOne(t, ref i));
        return new Block(body);
    }

    private static bool SkipSemicolons(List<Tok> t, ref int i)
    {
        while (i < t.Count && t[i].IsOp(";")) i++;
        return i < t.Count;
    }

    private static Node ParseOne(List<Tok> t, ref int i)
    {
        var k = t[i];
        int at = i;
        bool next(string w) => at + 1 < t.Count && t[at + 1].Is(w);
        if (k.Is("BEGIN") && !next("TRAN") && !next("TRANSACTION"))
        {
            var body = new List<Node>();
            for (i++; ;)
            {
                if (!SkipSemicolons(t, ref i)) throw new TSqlException(102, "Incorrect syntax near the end of the batch: BEGIN without END.");
                if (t[i].Is("END")) { i++; return new Block(body); }
                body.Add(ParseOne(t, ref i));
            }
        }
        if (k.Is("IF"))
        {
            int end = Extent(t, i + 1, "IF");
            var cond = t.GetRange(i + 1, end - i - 1);
            i = end;
            if (!SkipSemicolons(t, ref i)) throw new TSqlException(102, "Incorrect syntax near the end of the batch after IF.");
            var then = ParseOne(t, ref i);
            int save = i;
            if (SkipSemicolons(t, ref i) && t[i].Is("ELSE")) { i++; SkipSemicolons(t, ref i); return new IfNode(cond, then, ParseOne(t, ref i)); }
            i = save;
            return new IfNode(cond, then, null);
        }
        if (k.Is("CREATE") && (next("PROCEDURE") || next("PROC")))
        {
            var all = t.GetRange(i, t.Count - i);
            i = t.Count;
            return new Stmt(all);
        }
        int e = Extent(t, i, Word(k));
        var stmt = new Stmt(t.GetRange(i, e - i));
        i = e;
        return stmt;
    }

    // Runs a node; false once RETURN is reached.
    private bool Exec(Node node)
    {
        switch (node)
        {
            case Block b:
                foreach (var n in b.Body) if (!Exec(n)) return false;
                return true;
            case IfNode f:
                var cond = new List<Tok> { new(K.Word, "CASE"), new(K.Word, "WHEN"), new(K.Op, "(") };
                cond.AddRange(f.Cond);
                cond.AddRange(new[] { new Tok(K.Op, ")"), new(K.Word, "THEN"), new(K.Num, "1"), new(K.Word, "ELSE"), new(K.Num, "0"), new(K.Word, "END") });
                return Convert.ToInt64(Scalar(cond)) == 1 ? Exec(f.Then) : f.Else == null || Exec(f.Else);
            default:
                return ExecStatement(((Stmt)node).Toks);
        }
    }

    private bool ExecStatement(List<Tok> t)
    {
        string w = Word(t[0]), w1 = t.Count > 1 ? Word(t[1]) : "";
        switch (w)
        {
            case "DECLARE": Declare(t); return true;
            case "SET" when t.Count > 2 && t[1].Kind == K.Var:
                Assign(t[1].Text, Scalar(t.Skip(3).ToList()));
                return true;
            case "SET":
                if (w1 == "NOCOUNT") _noCount = t.Count > 2 && t[2].Is("ON");
                return true;
            case "RETURN": return false;
            case "PRINT": return true;
            case "EXEC" or "EXECUTE": ExecCall(t); return true;
            case "USE":
                var old = Database;
                Use(t[1].Text);
                _out.Add(new EnvChange(1, Database, old));
                return true;
            case "BEGIN" or "COMMIT" or "ROLLBACK": Transaction(w); return true;
            case "DBCC": Dbcc(t); return true;
            case "CREATE" when w1 is "PROCEDURE" or "PROC": CreateProcedure(t); return true;
            case "UPDATE" when w1 == "STATISTICS":
                Sqlite("ANALYZE " + Emit(Translate(t.GetRange(2, NameEnd(t, 2) - 2))));
                return true;
            case "ALTER" when w1 == "INDEX":
                int on = t.FindIndex(x => x.Is("ON")), action = t.FindIndex(x => x.Is("REBUILD") || x.Is("REORGANIZE") || x.Is("DISABLE"));
                bool isIndex = CatalogValue("SELECT 1 FROM main.sqlite_master WHERE type = 'index' AND name = $n COLLATE NOCASE", ("$n", t[2].Text)) != null;
                Sqlite("REINDEX " + Emit(isIndex ? new List<Tok> { t[2] with { Kind = K.Quoted } } : Translate(t.GetRange(on + 1, (action < 0 ? t.Count : action) - on - 1))));
                return true;
            case "SELECT" when AssignmentStart(t) > 0: AssignSelect(t); return true;
            case "MERGE": Merge(t); return true;
            default:
                var rs = RunSql(t, out long count);
                if (rs != null) _out.Add(rs);
                else if (!_noCount && w is "INSERT" or "UPDATE" or "DELETE" or "MERGE") _out.Add(count);
                return true;
        }
    }

    private void Declare(List<Tok> t)
    {
        foreach (var part in SplitTopLevel(t, 1, t.Count, ","))
        {
            int eq = part.FindIndex(x => x.IsOp("="));
            var type = string.Concat((eq < 0 ? part.Skip(1) : part.Skip(1).Take(eq - 1)).Where(x => !x.Is("AS")).Select(x => x.Text)).ToUpperInvariant();
            _vars[part[0].Text.TrimStart('@')] = (type, null);
            if (eq > 0) Assign(part[0].Text, Scalar(part.Skip(eq + 1).ToList()));
        }
    }

    private void Assign(string name, object? value)
    {
        name = name.TrimStart('@');
        if (!_vars.TryGetValue(name, out var v)) throw new TSqlException(137, $"Must declare the scalar variable \"@{name}\".");
        _vars[name] = (v.Type, Coerce(v.Type, value));
    }

    // Value converted to a declared T-SQL type (as SQLite holds it: long, double, string, blob).
    private static object? Coerce(string type, object? value)
    {
        if (value == null || value is DBNull) return null;
        type = type.ToUpperInvariant();
        try
        {
            if (type.Contains("INT") || type.StartsWith("BIT")) return value is string s ? long.Parse(s.Trim(), Inv) : Convert.ToInt64(value is bool b ? (b ? 1 : 0) : value, Inv);
            if (type.Contains("DEC") || type.Contains("NUMERIC") || type.Contains("MONEY")) return Convert.ToDecimal(value, Inv);
            if (type.Contains("FLOAT") || type.Contains("REAL")) return Convert.ToDouble(value, Inv);
            if (type.Contains("CHAR") || type.Contains("TEXT")) return value switch { DateTime d => d.ToString(DateFormat, Inv), IFormattable f => f.ToString(null, Inv), _ => value.ToString() };
        }
        catch (FormatException) { throw new TSqlException(245, $"Conversion failed when converting the value '{value}' to data type {type}."); }
        return value;
    }

    private int AssignmentStart(List<Tok> t)
    {
        int i = 1;
        if (t.Count > 2 && t[i].Is("TOP")) i += t[i + 1].IsOp("(") ? 4 : 2;
        return i + 1 < t.Count && t[i].Kind == K.Var && !t[i].Text.StartsWith("@@") && t[i + 1].IsOp("=") ? i : 0;
    }

    // SELECT @a = x, @b = @b + y FROM …: each row assigns in turn; "@v = @v + …" accumulates.
    private void AssignSelect(List<Tok> t)
    {
        int start = AssignmentStart(t), from = start, depth = 0;
        for (; from < t.Count; from++)
        {
            if (t[from].IsOp("(")) depth++; else if (t[from].IsOp(")")) depth--;
            else if (depth == 0 && t[from].Is("FROM")) break;
        }
        var items = SplitTopLevel(t, start, from, ",");
        var query = t.GetRange(0, start);
        var targets = new List<(string Name, bool Add)>();
        foreach (var item in items)
        {
            bool add = item.Count > 3 && item[2].Kind == K.Var && item[2].Text.Equals(item[0].Text, StringComparison.OrdinalIgnoreCase) && item[3].IsOp("+");
            if (query.Count > start) query.Add(new Tok(K.Op, ","));
            query.AddRange(item.Skip(add ? 4 : 2));
            targets.Add((item[0].Text, add));
        }
        query.AddRange(t.Skip(from));
        var rs = RunSql(query, out _, raw: true)!;
        foreach (var row in rs.Rows)
            for (int i = 0; i < targets.Count; i++)
            {
                var current = _vars.TryGetValue(targets[i].Name.TrimStart('@'), out var v) ? v.Value : throw new TSqlException(137, $"Must declare the scalar variable \"{targets[i].Name}\".");
                var value = row[i];
                if (targets[i].Add)
                    value = current == null || value == null ? null
                        : current is string || value is string ? Convert.ToString(current, Inv) + Convert.ToString(value, Inv)
                        : current is double || value is double ? Convert.ToDouble(current) + Convert.ToDouble(value) : (object)(Convert.ToInt64(current) + Convert.ToInt64(value));
                Assign(targets[i].Name, value);
            }
    }

    // MERGE target USING (VALUES (…), …) AS alias (columns) ON condition WHEN NOT MATCHED THEN
    // INSERT (…) VALUES (…) [OUTPUT …], EF Core's multi-row insert: each source row runs as an
    // INSERT … SELECT with its values in place of alias.column, skipped where a target row meets the
    // condition; the OUTPUT rows come back as one result set, in source order.
    private void Merge(List<Tok> t)
    {
        var unsupported = new TSqlException(102, "Incorrect syntax near 'MERGE': the stand-in runs MERGE … USING (VALUES …) … WHEN NOT MATCHED THEN INSERT … only.");
        int at = t[1].Is("INTO") ? 2 : 1, usingAt = t.FindIndex(x => x.Is("USING"));
        if (usingAt < 0 || usingAt + 2 >= t.Count || !t[usingAt + 2].Is("VALUES")) throw unsupported;
        int close = Match(t, usingAt + 1), aliasAt = t[close + 1].Is("AS") ? close + 2 : close + 1, onAt = Match(t, aliasAt + 1) + 1;
        int when = t.FindIndex(onAt, x => x.Is("WHEN")), insertAt = t.FindIndex(onAt, x => x.Is("INSERT"));
        if (when < 0 || !t[when + 1].Is("NOT") || insertAt < 0 || !t[insertAt - 1].Is("THEN") || t.FindIndex(insertAt, x => x.Is("WHEN")) >= 0) throw unsupported;
        int valuesAt = Match(t, insertAt + 1) + 1, outputAt = t.FindIndex(valuesAt, x => x.Is("OUTPUT"));
        var names = SplitTopLevel(t, aliasAt + 2, onAt - 1, ",").Select(c => c[0].Text).ToList();
        ResultSet? all = null;
        long total = 0;
        foreach (var row in SplitTopLevel(t, usingAt + 3, close, ","))
        {
            var values = SplitTopLevel(row, 1, row.Count - 1, ",");
            // t[from..to) with alias.column replaced by the row's value; in OUTPUT a bare alias.column keeps its name.
            List<Tok> Bind(int from, int to, bool named)
            {
                var o = new List<Tok>();
                for (int i = from; i < to; i++)
                {
                    int k = i + 2 < to && t[i].Is(t[aliasAt].Text) && t[i + 1].IsOp(".") ? names.FindIndex(n => t[i + 2].Is(n)) : -1;
                    if (k < 0) { o.Add(t[i]); continue; }
                    o.Add(new Tok(K.Op, "(")); o.AddRange(values[k]); o.Add(new Tok(K.Op, ")"));
                    if (named && (i + 3 == to || t[i + 3].IsOp(","))) { o.Add(new Tok(K.Word, "AS")); o.Add(new Tok(K.Quoted, names[k])); }
                    i += 2;
                }
                return o;
            }
            var insert = Tokenize("INSERT INTO").Concat(t.GetRange(at, NameEnd(t, at) - at)).Concat(t.GetRange(insertAt + 1, valuesAt - insertAt - 1))
                .Concat(outputAt < 0 ? new() : Bind(outputAt, t.Count, true)).Concat(Tokenize("SELECT")).Concat(Bind(valuesAt + 2, Match(t, valuesAt + 1), false))
                .Concat(Tokenize("WHERE NOT EXISTS (SELECT 1 FROM")).Concat(t.GetRange(at, usingAt - at)).Concat(Tokenize("WHERE")).Concat(Bind(onAt + 1, when, false)).Concat(Tokenize(")")).ToList();
            var rs = RunSql(insert, out long count);
            total += count;
            if (all == null) all = rs; else all.Rows.AddRange(rs!.Rows);
        }
        if (all != null) _out.Add(all);
        else if (!_noCount) _out.Add(total);
    }

    // The index after a dotted name (a, a.b, [a].[b].[c]) that starts at `at`.
    private static int NameEnd(List<Tok> t, int at)
    {
        int end = Math.Min(at + 1, t.Count);
        while (end + 1 < t.Count && t[end].IsOp(".")) end += 2;
        return end;
    }

    private static List<List<Tok>> SplitTopLevel(List<Tok> t, int from, int to, string separator)
    {
        var parts = new List<List<Tok>> { new() };
        int depth = 0, cases = 0;
        for (int i = from; i < to; i++)
        {
            if (t[i].IsOp("(")) depth++; else if (t[i].IsOp(")")) depth--;
            else if (t[i].Is("CASE")) cases++; else if (t[i].Is("END") && cases > 0) cases--;
            else if (depth == 0 && cases == 0 && t[i].IsOp(separator)) { parts.Add(new()); continue; }
            parts[^1].Add(t[i]);
        }
        return parts.Where(p => p.Count > 0).ToList();
    }

    private void ExecCall(List<Tok> t)
    {
        if (t.Count > 1 && t[1].IsOp("("))
        {
            RunNested(Convert.ToString(Scalar(t.Skip(2).Take(t.Count - 3).ToList()), Inv) ?? "", new());
            return;
        }
        int argsAt = NameEnd(t, 1);
        var name = string.Concat(t.Skip(1).Take(argsAt - 1).Select(x => x.Text));
        var args = SplitTopLevel(t, argsAt, t.Count, ",").Select(a => a.Count > 2 && a[0].Kind == K.Var && a[1].IsOp("=")
            ? (a[0].Text, Scalar(a.Skip(2).ToList())) : ("", Scalar(a))).ToList();
        name = name.Replace("[", "").Replace("]", "");
        var bare = name.Split('.')[^1];
        if (bare.Equals("sp_updatestats", StringComparison.OrdinalIgnoreCase)) { Sqlite("ANALYZE"); return; }
        if (bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            RunNested(Convert.ToString(args[0].Item2, Inv) ?? "", args.Skip(2).Where(a => a.Item1.Length > 0).ToDictionary(a => a.Item1.TrimStart('@'), a => a.Item2, StringComparer.OrdinalIgnoreCase));
            return;
        }
        var (outVars, outList, noCount) = (_vars, _out, _noCount);
        try { _out.AddRange(ExecuteProcedure(bare, args)); }
        finally { (_vars, _out, _noCount) = (outVars, outList, noCount); }
    }

    // Dynamic SQL runs in its own variable scope, into the same output.
    private void RunNested(string sql, Dictionary<string, object?> variables)
    {
        var saved = _vars;
        _vars = variables.ToDictionary(v => v.Key, v => ("", v.Value), StringComparer.OrdinalIgnoreCase);
        try { Exec(Parse(sql)); }
        finally { _vars = saved; }
    }

    private (string Body, List<(string Name, string Type)> Parameters) LoadProcedure(string name)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT params, body FROM __tsql_procs WHERE name = $n";
        cmd.Parameters.AddWithValue("$n", name.Split('.')[^1].Trim('[', ']'));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new TSqlException(2812, $"Could not find stored procedure '{name}'.");
        var decl = Tokenize(r.GetString(0));
        var parameters = SplitTopLevel(decl, 0, decl.Count, ",").Select(p => (p[0].Text.TrimStart('@'), string.Concat(p.Skip(1).TakeWhile(x => !x.IsOp("=")).Where(x => !x.Is("AS")).Select(x => x.Text)).ToUpperInvariant())).ToList();
        return (r.GetString(1), parameters);
    }

    private void CreateProcedure(List<Tok> t)
    {
        int asAt = t.FindIndex(x => x.Is("AS"));
        int start = t[3].IsOp("(") ? 4 : 3, end = t[asAt - 1].IsOp(")") && start == 4 ? asAt - 1 : asAt;
        var name = t[2].Text;
        var decl = string.Join(" ", t.Skip(start).Take(end - start).Select(x => x.Kind == K.Str ? $"'{x.Text.Replace("'", "''")}'" : x.Text));
        var body = string.Join(" ", t.Skip(asAt + 1).Select(x => x.Kind switch
        {
            K.Str => $"N'{x.Text.Replace("'", "''")}'", K.Quoted => $"[{x.Text.Replace("]", "]]")}]", _ => x.Text,
        }));
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "INSERT INTO __tsql_procs (name, params, body) VALUES ($n, $p, $b)";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$p", decl);
        cmd.Parameters.AddWithValue("$b", body);
        try { cmd.ExecuteNonQuery(); }
        catch (SqliteException) { throw new TSqlException(2714, $"There is already an object named '{name}' in the database."); }
    }

    private void Transaction(string word)
    {
        if (word == "BEGIN")
        {
            if (_tx != null) return;
            Sqlite("BEGIN IMMEDIATE");
            _tx = BitConverter.GetBytes(++_txCounter);
            _out.Add(new EnvChange(8, Descriptor: _tx));
            return;
        }
        if (_tx == null)
        {
            if (word == "ROLLBACK") throw new TSqlException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            throw new TSqlException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        }
        Sqlite(word);
        _out.Add(new EnvChange(word == "COMMIT" ? (byte)9 : (byte)10, Descriptor: _tx));
        _tx = null;
    }

    private void Dbcc(List<Tok> t)
    {
        var command = Word(t[1]);
        if (t.Count > 3 && t[2].IsOp("(") && t[3].Kind is K.Quoted or K.Str or K.Word && command is "SHRINKDATABASE" or "CHECKDB")
            Use(t[3].Text);
        switch (command)
        {
            case "SHRINKDATABASE" or "SHRINKFILE": Sqlite("VACUUM"); break;
            case "CHECKDB" or "CHECKTABLE":
                using (var cmd = _db.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA integrity_check";
                    var problems = new List<string>();
                    using (var r = cmd.ExecuteReader()) while (r.Read()) if (r.GetString(0) != "ok") problems.Add(r.GetString(0));
                    if (problems.Count > 0) throw new TSqlException(8928, "CHECKDB found consistency errors: " + string.Join("; ", problems));
                }
                break;
            case "FREESYSTEMCACHE" or "FREEPROCCACHE" or "DROPCLEANBUFFERS": Sqlite("PRAGMA shrink_memory"); break;
            default: throw new TSqlException(2526, $"Incorrect DBCC statement. Check the documentation for the correct DBCC syntax and options ({command}).");
        }
    }

    // ---------------------------------------------------------------- running on SQLite

    private void Sqlite(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private object? Scalar(List<Tok> expression)
    {
        var query = new List<Tok> { new(K.Word, "SELECT") };
        query.AddRange(expression);
        var rs = RunSql(query, out _, raw: true)!;
        return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
    }

    // Runs one statement; a result set when it returns rows (raw: SQLite values, no TDS typing).
    private ResultSet? RunSql(List<Tok> t, out long count, bool raw = false)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = Emit(Translate(t));
        foreach (var name in t.Where(x => x.Kind == K.Var && !x.Text.StartsWith("@@")).Select(x => x.Text[1..]).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!_vars.TryGetValue(name, out var v)) throw new TSqlException(137, $"Must declare the scalar variable \"@{name}\".");
            cmd.Parameters.AddWithValue("@" + name, ToSqlite(v.Value));
        }
        using var r = cmd.ExecuteReader();
        count = 0;
        if (r.FieldCount == 0) { count = r.RecordsAffected; return null; }
        var rs = new ResultSet();
        var declared = new string?[r.FieldCount];
        if (!raw)
            foreach (System.Data.DataRow c in r.GetSchemaTable().Rows)
                if (c["BaseTableName"] is string table && c["BaseColumnName"] is string column)
                    declared[(int)c["ColumnOrdinal"]] = CatalogValue("SELECT type FROM pragma_table_info($t) WHERE name = $c COLLATE NOCASE", ("$t", table), ("$c", column)) as string;
        for (int i = 0; i < r.FieldCount; i++) rs.Columns.Add(r.GetName(i) is var c && (c.Contains(' ') || c.Contains('(') || c.StartsWith('\'') || char.IsDigit(c[0])) ? "" : c);
        while (r.Read())
        {
            var row = new object?[r.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                if (rs.Rows.Count == 0) declared[i] ??= r.GetDataTypeName(i);
                row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            }
            rs.Rows.Add(row);
        }
        if (rs.Rows.Count == 0) for (int i = 0; i < declared.Length; i++) try { declared[i] ??= r.GetDataTypeName(i); } catch (InvalidOperationException) { }
        count = rs.Rows.Count;
        if (raw) return rs;
        if (Hints(t) is { } hints && hints.Count == declared.Length) for (int i = 0; i < declared.Length; i++) declared[i] = hints[i] ?? declared[i];
        Type(rs, declared);
        return rs;
    }

    private static object ToSqlite(object? v) => v switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        DateTime d => d.ToString(DateFormat, Inv),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", Inv),
        TimeSpan ts => ts.ToString(@"hh\:mm\:ss\.fffffff", Inv),
        decimal m => (double)m,
        Guid g => g.ToString().ToUpperInvariant(),
        _ => v,
    };

    private static ColType? MapType(string? name)
    {
        var u = (name ?? "").ToUpperInvariant();
        if (u is "" or "INTEGER" or "REAL" or "TEXT" or "BLOB" or "NUMERIC") return null;
        if (u.Contains("BIGINT")) return ColType.BigInt;
        if (u.Contains("INT")) return ColType.Int;
        if (u.StartsWith("BIT")) return ColType.Bit;
        if (u.Contains("DEC") || u.Contains("NUMERIC") || u.Contains("MONEY")) return ColType.Decimal;
        if (u.Contains("FLOAT") || u.Contains("REAL") || u.Contains("DOUBLE")) return ColType.Float;
        if (u.Contains("DATETIME2") || u == "DATE" || u == "TIME") return ColType.DateTime2;
        if (u.Contains("DATE") || u.Contains("TIME")) return ColType.DateTime;
        if (u.Contains("CHAR") || u.Contains("TEXT") || u.Contains("CLOB") || u.Contains("XML") || u.Contains("UNIQUEIDENTIFIER") || u.Contains("SYSNAME")) return ColType.NVarChar;
        if (u.Contains("BINARY") || u.Contains("BLOB") || u.Contains("IMAGE")) return ColType.VarBinary;
        return null;
    }

    // The type SQL Server would give each item of the select list, where the list says it.
    private List<string?>? Hints(List<Tok> t)
    {
        if (t.Count == 0 || !t[0].Is("SELECT")) return null;
        int start = 1, end = start, depth = 0;
        if (t.Count > start && t[start].Is("DISTINCT")) start++;
        if (t.Count > start && t[start].Is("TOP")) start += t[start + 1].IsOp("(") ? 4 : 2;
        for (end = start; end < t.Count; end++)
        {
            if (t[end].IsOp("(")) depth++; else if (t[end].IsOp(")")) depth--;
            else if (depth == 0 && (t[end].Is("FROM") || t[end].Is("UNION"))) break;
            else if (depth == 0 && t[end].IsOp("*") && (end == start || t[end - 1].IsOp(".") || t[end - 1].IsOp(","))) return null;
        }
        string? Hint(List<Tok> item)
        {
            var f = item[0];
            string w = Word(f);
            if (w is "CAST" or "TRY_CAST" && item.Count > 1) return string.Concat(CastType(item, 1).Select(x => x.Text));
            if (w == "SUM" && item.Count > 2) return Hint(item.GetRange(2, Match(item, 1) - 2));
            if (f.IsOp("(") && item.Count > 1 && item[1].Is("SELECT")) return Hints(item.GetRange(1, Match(item, 0) - 1))?.FirstOrDefault();
            if (w == "CONVERT" && item.Count > 2) return string.Concat(SplitTopLevel(item, 2, Match(item, 1), ",")[0].Select(x => x.Text));
            if (w == "CASE" && item.FindIndex(x => x.Is("THEN")) is var then && then > 0 && then + 1 < item.Count) return Hint(item.Skip(then + 1).ToList());
            if (f.Kind == K.Var && item.Count <= 3 && _vars.TryGetValue(f.Text.TrimStart('@'), out var v)) return v.Type;
            if (f.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) return "numeric(38,0)";
            return w switch
            {
                "COUNT" or "DB_ID" or "OBJECT_ID" => "int", "COUNT_BIG" => "bigint", "SCOPE_IDENTITY" => "numeric(38,0)",
                "GETDATE" or "GETUTCDATE" or "CURRENT_TIMESTAMP" => "datetime", "SYSDATETIME" or "SYSUTCDATETIME" => "datetime2",
                _ => null,
            };
        }
        return SplitTopLevel(t, start, end, ",").Select(Hint).ToList();
    }

    // Gives each column its TDS type and converts the values; a column whose values don't fit
    // its type goes out as nvarchar.
    private static void Type(ResultSet rs, string?[] declared)
    {
        int n = rs.Columns.Count;
        rs.Types = new ColType[n]; rs.Scales = new byte[n]; rs.Long = new bool[n];
        for (int i = 0; i < n; i++)
        {
            var values = rs.Rows.Select(r => r[i]).Where(v => v != null).ToList();
            var type = MapType(declared[i]) ?? values.FirstOrDefault() switch
            {
                long => ColType.Int, double => ColType.Float, string => ColType.NVarChar, byte[] => ColType.VarBinary, _ => ColType.Int,
            };
            if (type == ColType.Int && values.All(v => v is long or double) && values.Any(v => Convert.ToDouble(v) is > int.MaxValue or < int.MinValue)) type = ColType.BigInt;
            var converted = new object?[rs.Rows.Count];
            for (int j = 0; j < rs.Rows.Count; j++)
            {
                if (rs.Rows[j][i] is not { } v) continue;
                converted[j] = ConvertValue(type, v);
                if (converted[j] == null) { type = ColType.NVarChar; j = -1; }
            }
            rs.Types[i] = type;
            // Declared decimal(p,s) gives the scale; char(n)/nchar(n) values come back padded to n, as SQL Server keeps them.
            var size = System.Text.RegularExpressions.Regex.Match(declared[i] ?? "", @"^\s*(n?char|dec\w*|numeric)\s*\(\s*(\d+)\s*(?:,\s*(\d+))?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (type == ColType.Decimal)
                rs.Scales[i] = size.Success && size.Groups[3].Success ? byte.Parse(size.Groups[3].Value) : (byte)Math.Min(18, converted.OfType<decimal>().Select(d => (int)d.Scale).DefaultIfEmpty(0).Max());
            if (type == ColType.NVarChar && size.Success && size.Groups[1].Value.EndsWith("char", StringComparison.OrdinalIgnoreCase))
                for (int j = 0; j < converted.Length; j++) if (converted[j] is string text) converted[j] = text.PadRight(int.Parse(size.Groups[2].Value));
            for (int j = 0; j < rs.Rows.Count; j++) rs.Rows[j][i] = converted[j];
            rs.Long[i] = converted.Any(v => v is string s && s.Length > 4000 || v is byte[] b && b.Length > 8000);
        }
    }

    private static object? ConvertValue(ColType type, object v)
    {
        try
        {
            switch (type)
            {
                case ColType.Int: var l = v is string s ? long.Parse(s, Inv) : Convert.ToInt64(v); return l is >= int.MinValue and <= int.MaxValue && v is not double ? (int)l : null;
                case ColType.BigInt: return v is double ? null : v is string s2 ? long.Parse(s2, Inv) : Convert.ToInt64(v);
                case ColType.Bit: return v is string s3 ? (s3 == "1" || s3.Equals("true", StringComparison.OrdinalIgnoreCase) ? true : s3 == "0" || s3.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : null) : Convert.ToInt64(v) != 0;
                case ColType.Float: return Convert.ToDouble(v, Inv);
                case ColType.Decimal: return Convert.ToDecimal(v, Inv);
                case ColType.DateTime or ColType.DateTime2: return v is string d && DateTime.TryParse(d, Inv, DateTimeStyles.None, out var dt) ? dt : null;
                case ColType.VarBinary: return v as byte[];
                default: return v switch { byte[] b => Convert.ToHexString(b), IFormattable f => f.ToString(null, Inv), _ => v.ToString() };
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    // ---------------------------------------------------------------- T-SQL → SQLite

    private static string Emit(IEnumerable<Tok> toks) => string.Join(" ", toks.Select(t => t.Kind switch
    {
        K.Quoted => "\"" + t.Text.Replace("\"", "\"\"") + "\"",
        K.Str => "'" + t.Text.Replace("'", "''") + "'",
        _ => t.Text,
    }));

    private static int Match(List<Tok> t, int open)
    {
        for (int d = 0, i = open; i < t.Count; i++)
        {
            if (t[i].IsOp("(")) d++;
            else if (t[i].IsOp(")") && --d == 0) return i;
        }
        return t.Count - 1;
    }

    private static string SqliteType(List<Tok> type)
    {
        var u = type.Count == 0 ? "" : type[0].Text.ToUpperInvariant();
        return u.Contains("CHAR") || u.Contains("TEXT") || u.Contains("DATE") || u.Contains("TIME") || u == "UNIQUEIDENTIFIER" ? "TEXT"
            : u.Contains("INT") || u == "BIT" ? "INTEGER" : u.Contains("BINARY") ? "BLOB" : "REAL";
    }

    private bool IsStringOperand(List<Tok> t, int i, bool left)
    {
        if (i < 0 || i >= t.Count) return false;
        var k = t[i];
        if (k.Kind == K.Str) return true;
        if (k.Kind == K.Var) return _vars.TryGetValue(k.Text.TrimStart('@'), out var v) && (v.Value is string || v.Type.Contains("CHAR"));
        if (!left) return k.Kind == K.Word && i + 1 < t.Count && t[i + 1].IsOp("(") && (StringFunctions.Contains(k.Text) || (k.Is("CAST") && SqliteType(CastType(t, i + 1)) == "TEXT"));
        if (!k.IsOp(")")) return false;
        int open = i, d = 0;
        for (; open >= 0; open--) { if (t[open].IsOp(")")) d++; else if (t[open].IsOp("(") && --d == 0) break; }
        return open > 0 && (StringFunctions.Contains(t[open - 1].Text) || (t[open - 1].Is("CAST") && SqliteType(CastType(t, open)) == "TEXT"));
    }

    private static List<Tok> CastType(List<Tok> t, int open)
    {
        int close = Match(t, open), d = 0;
        for (int i = open; i < close; i++)
        {
            if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
            else if (d == 1 && t[i].Is("AS")) return t.GetRange(i + 1, close - i - 1);
        }
        return new();
    }

    private List<Tok> Translate(List<Tok> src)
    {
        var t = new List<Tok>(src);
        // String + is concatenation: a + next to a string operand, and every + chained after it.
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].IsOp("+") || !(IsStringOperand(t, i - 1, true) || IsStringOperand(t, i + 1, false))) continue;
            for (int j = i; j < t.Count && t[j].IsOp("+");)
            {
                t[j] = new Tok(K.Op, "||");
                j++;
                while (j < t.Count && (t[j].IsOp(".") || (j + 1 < t.Count && t[j + 1].IsOp(".")))) j++;
                if (j < t.Count && (t[j].IsOp("(") || (j + 1 < t.Count && t[j + 1].IsOp("(")))) j = Match(t, t[j].IsOp("(") ? j : j + 1);
                j++;
            }
        }
        bool createTable = t.Count > 1 && t[0].Is("CREATE") && t[1].Is("TABLE");
        if (createTable) t = TranslateCreateTable(t);
        var o = new List<Tok>();
        var limits = new List<(int Depth, List<Tok> Count)>();
        var returning = new List<Tok>();
        int depth = 0;
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            bool nextIs(string op) => i + 1 < t.Count && t[i + 1].IsOp(op);
            if (k.IsOp("(")) depth++;
            if (k.IsOp(")"))
            {
                foreach (var l in limits.Where(l => l.Depth == depth).ToList()) { o.Add(new Tok(K.Word, "LIMIT")); o.AddRange(l.Count); limits.Remove(l); }
                depth--;
            }
            if ((k.Kind is K.Word or K.Quoted) && nextIs(".") && k.Is("dbo")) { i++; continue; }
            if ((k.Is("sys") || k.Is("INFORMATION_SCHEMA")) && nextIs(".") && i + 2 < t.Count)
            {
                o.Add(new Tok(K.Quoted, (k.Is("sys") ? "sys." : "INFORMATION_SCHEMA.") + t[i + 2].Text));
                i += 2;
                if (nextIs("(")) i = Match(t, i + 1);
                continue;
            }
            switch (Word(k))
            {
                case "SELECT":
                    o.Add(k);
                    if (i + 1 < t.Count && t[i + 1].Is("DISTINCT")) o.Add(t[++i]);
                    if (i + 2 < t.Count && t[i + 1].Is("TOP"))
                    {
                        var count = t[i + 2].IsOp("(") ? Translate(t.GetRange(i + 3, Match(t, i + 2) - i - 3)) : new List<Tok> { t[i + 2] };
                        i = t[i + 2].IsOp("(") ? Match(t, i + 2) : i + 2;
                        if (i + 1 < t.Count && t[i + 1].Is("PERCENT")) i++;
                        limits.Add((depth, count));
                    }
                    continue;
                case "DELETE" when i + 1 < t.Count && !t[i + 1].Is("FROM") && !(i > 0 && t[i - 1].Is("ON")): o.Add(k); o.Add(new Tok(K.Word, "FROM")); continue;
                case "INSERT" when i + 1 < t.Count && !t[i + 1].Is("INTO"): o.Add(k); o.Add(new Tok(K.Word, "INTO")); continue;
                case "SCOPE_IDENTITY" when nextIs("("): o.Add(new Tok(K.Word, "last_insert_rowid()")); i = Match(t, i + 1); continue;
                case "CURRENT_TIMESTAMP": o.Add(new Tok(K.Word, "GETDATE()")); continue;
                case "ISNULL" when nextIs("("): o.Add(new Tok(K.Word, "IFNULL")); continue;
                case "COUNT_BIG": o.Add(new Tok(K.Word, "COUNT")); continue;
                case "OUTPUT" when depth == 0:
                    // OUTPUT INSERTED.x / DELETED.x → RETURNING x at the end of the statement.
                    for (i++; i < t.Count && !(t[i].Is("VALUES") || t[i].Is("SELECT") || t[i].Is("FROM") || t[i].Is("WHERE") || t[i].Is("DEFAULT")); i++)
                        if (!((t[i].Is("INSERTED") || t[i].Is("DELETED")) && i + 1 < t.Count && t[i + 1].IsOp(".")) && !(t[i].IsOp(".") && (t[i - 1].Is("INSERTED") || t[i - 1].Is("DELETED"))))
                            returning.Add(t[i]);
                    i--;
                    continue;
                // Table hints go: SQLite locks the whole file, and BEGIN TRANSACTION already takes its write lock.
                case "WITH" when nextIs("(") && i + 2 < t.Count && (t[i + 2].Is("NOLOCK") || t[i + 2].Is("UPDLOCK") || t[i + 2].Is("HOLDLOCK")): i = Match(t, i + 1); continue;
                case "CAST" or "TRY_CAST" or "CONVERT" when nextIs("("):
                {
                    int close = Match(t, i + 1);
                    List<Tok> type, value;
                    if (k.Is("CONVERT"))
                    {
                        var parts = SplitTopLevel(t, i + 2, close, ",");
                        (type, value) = (parts[0], parts.Count > 1 ? parts[1] : new());
                    }
                    else
                    {
                        type = CastType(t, i + 1);
                        value = t.GetRange(i + 2, close - i - 2 - type.Count - 1);
                    }
                    bool tryCast = k.Is("TRY_CAST");
                    o.Add(new Tok(K.Word, tryCast ? "TSQL_TRY_CAST" : "CAST")); o.Add(new Tok(K.Op, "("));
                    o.AddRange(Translate(value));
                    if (tryCast) { o.Add(new Tok(K.Op, ",")); o.Add(new Tok(K.Str, string.Concat(type.Select(x => x.Text)))); }
                    else { o.Add(new Tok(K.Word, "AS")); o.Add(new Tok(K.Word, SqliteType(type))); }
                    o.Add(new Tok(K.Op, ")"));
                    i = close;
                    depth--;
                    continue;
                }
            }
            if (k.Kind == K.Var && k.Text.StartsWith("@@"))
            {
                o.Add(new Tok(K.Word, k.Text.ToUpperInvariant() switch
                {
                    "@@IDENTITY" => "last_insert_rowid()", "@@VERSION" => "TSQL_VERSION()", "@@ROWCOUNT" => "changes()",
                    "@@TRANCOUNT" => _tx == null ? "0" : "1", "@@SPID" => "51", "@@SERVERNAME" => "'SqlServerStandIn'",
                    _ => throw new TSqlException(137, $"Must declare the scalar variable \"{k.Text}\"."),
                }));
                continue;
            }
            o.Add(k);
        }
        foreach (var l in limits) { o.Add(new Tok(K.Word, "LIMIT")); o.AddRange(l.Count); }
        if (returning.Count > 0) { o.Add(new Tok(K.Word, "RETURNING")); o.AddRange(returning); }
        return o;
    }

    // Column types, IDENTITY, MAX lengths, CLUSTERED and ON [PRIMARY] in CREATE TABLE.
    private static List<Tok> TranslateCreateTable(List<Tok> t)
    {
        int open = t.FindIndex(x => x.IsOp("(")), close = Match(t, open);
        var defs = SplitTopLevel(t, open + 1, close, ",");
        string? identity = null;
        var columns = new List<List<Tok>>();
        foreach (var def in defs)
        {
            var d = def.Where(x => !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED")).ToList();
            for (int i = 0; i + 2 < d.Count; i++) if (d[i].IsOp("(") && d[i + 1].Is("MAX") && d[i + 2].IsOp(")")) d.RemoveRange(i, 3);
            int id = d.FindIndex(x => x.Is("IDENTITY"));
            if (id > 0)
            {
                identity = d[0].Text;
                int end = id + 1 < d.Count && d[id + 1].IsOp("(") ? Match(d, id + 1) : id;
                var rest = d.Skip(end + 1).ToList();
                for (int i = 0; i + 1 < rest.Count; i++) if (rest[i].Is("PRIMARY") && rest[i + 1].Is("KEY")) rest.RemoveRange(i, 2);
                d = new List<Tok> { d[0], new(K.Word, "INTEGER"), new(K.Word, "PRIMARY"), new(K.Word, "KEY"), new(K.Word, "AUTOINCREMENT") }.Concat(rest).ToList();
            }
            else if (d.Count > 1 && d[0].Kind is K.Word or K.Quoted && !d[0].Is("CONSTRAINT") && !d[0].Is("PRIMARY") && !d[0].Is("UNIQUE") && !d[0].Is("FOREIGN") && !d[0].Is("CHECK")
                     && (d[1].Text.Contains("CHAR", StringComparison.OrdinalIgnoreCase) || d[1].Text.Contains("TEXT", StringComparison.OrdinalIgnoreCase)))
            {
                int at = d.Count > 2 && d[2].IsOp("(") ? Match(d, 2) + 1 : 2;
                d.InsertRange(at, new[] { new Tok(K.Word, "COLLATE"), new Tok(K.Word, "NOCASE") });
            }
            for (int i = 0; i + 2 < d.Count; i++)
                if (d[i].Is("DEFAULT") && d[i + 1].Kind == K.Word && d[i + 2].IsOp("(")) { int m = Match(d, i + 2); d.Insert(m + 1, new Tok(K.Op, ")")); d.Insert(i + 1, new Tok(K.Op, "(")); }
            columns.Add(d);
        }
        if (identity != null)
            columns.RemoveAll(d => d.FindIndex(x => x.Is("PRIMARY")) is var p && p >= 0 && !d[0].Is(identity) && d.Count(x => x.Kind is K.Word or K.Quoted) <= p + 3 && d.Any(x => x.Is(identity)));
        var o = t.Take(open + 1).ToList();
        for (int i = 0; i < columns.Count; i++) { if (i > 0) o.Add(new Tok(K.Op, ",")); o.AddRange(columns[i]); }
        o.Add(new Tok(K.Op, ")"));
        var tail = t.Skip(close + 1).ToList();
        for (int i = 0; i + 1 < tail.Count; i++) if (tail[i].Is("ON") && tail[i + 1].Is("PRIMARY")) tail.RemoveRange(i, 2);
        o.AddRange(tail.Where(x => !x.Is("TEXTIMAGE_ON")));
        return o;
    }

    // ---------------------------------------------------------------- SQL Server functions

    private void RegisterFunctions()
    {
        string Now(DateTime d) => d.ToString(DateFormat, Inv);
        _db.CreateFunction("GETDATE", () => Now(DateTime.Now));
        _db.CreateFunction("SYSDATETIME", () => Now(DateTime.Now));
        _db.CreateFunction("GETUTCDATE", () => Now(DateTime.UtcNow));
        _db.CreateFunction("SYSUTCDATETIME", () => Now(DateTime.UtcNow));
        _db.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
        _db.CreateFunction("TSQL_VERSION", () => $"Microsoft SQL Server stand-in 16.0.4000 (SqlServerStandIn over SQLite {_db.ServerVersion})");
        _db.CreateFunction("LEN", (string? s) => s?.TrimEnd(' ').Length);
        _db.CreateFunction("QUOTENAME", (object?[] a) => a[0] is string s ? (a.Length > 1 && a[1] is "'" or "\"" ? $"{a[1]}{s.Replace((string)a[1]!, (string)a[1]! + a[1])}{a[1]}" : $"[{s.Replace("]", "]]")}]") : null);
        _db.CreateFunction("SCHEMA_NAME", (object?[] a) => a.Length == 0 || a[0] != null ? "dbo" : null);
        // The one database the server holds is id 5; "master" (id 1) names the same file.
        long? Id(string? name) => name == null ? null : name.Equals(_defaultDb, StringComparison.OrdinalIgnoreCase) ? 5 : name.Equals("master", StringComparison.OrdinalIgnoreCase) ? 1 : null;
        _db.CreateFunction("DB_NAME", (object?[] a) => a.Length == 0 ? Database : a[0] == null ? null : Convert.ToInt64(a[0]) switch { 5 => _defaultDb, 1 => "master", _ => null });
        _db.CreateFunction("DB_ID", (object?[] a) => Id(a.Length == 0 ? Database : a[0] as string));
        _db.CreateFunction("TSQL_TRY_CAST", (object? v, string type) => { try { return ToSqlite(Coerce(type, v)); } catch (TSqlException) { return DBNull.Value; } });
        _db.CreateFunction("OBJECT_ID", (object?[] a) =>
        {
            if (a[0] is not string name) return null;
            var type = a.Length > 1 ? (a[1] as string)?.Trim().ToUpperInvariant() : null;
            var bare = name.Split('.')[^1].Trim().Trim('[', ']', '"');
            return CatalogValue($"SELECT object_id FROM \"sys.objects\" WHERE name = $n {(type == null ? "" : "AND type = $t")}", ("$n", bare), ("$t", type ?? "")) as long?;
        });
        _db.CreateFunction("COLUMNPROPERTY", (object? id, string? column, string? property) =>
        {
            var table = CatalogValue("SELECT name FROM \"sys.tables\" WHERE object_id = $i", ("$i", id ?? DBNull.Value)) as string;
            if (table == null || column == null) return null;
            return property?.ToUpperInvariant() switch
            {
                "ISIDENTITY" => CatalogValue("SELECT count(*) = 1 AND sum(pk = 1 AND name = $c COLLATE NOCASE AND upper(type) = 'INTEGER') = 1 FROM pragma_table_info($t) WHERE pk > 0", ("$t", table), ("$c", column)),
                "ALLOWSNULL" => CatalogValue("SELECT NOT \"notnull\" FROM pragma_table_info($t) WHERE name = $c COLLATE NOCASE", ("$t", table), ("$c", column)),
                _ => null,
            };
        });
        _db.CreateFunction("DATABASEPROPERTYEX", (string? name, string? property) =>
        {
            if (Id(name) == null) return null;
            return property?.ToUpperInvariant() switch
            {
                "STATUS" => "ONLINE",
                "RECOVERY" => (CatalogValue("PRAGMA journal_mode") as string) == "wal" ? "FULL" : "SIMPLE",
                "COLLATION" => "SQL_Latin1_General_CP1_CI_AS",
                "UPDATEABILITY" => "READ_WRITE",
                "USERACCESS" => "MULTI_USER",
                _ => (object?)null,
            };
        });
    }

    private object? CatalogValue(string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }
}
