// Stand-in for SQL Server (not available on this machine): the engine that runs T-SQL batches on
// SQLite (Microsoft.Data.Sqlite / SQLitePCLRaw). Implements IBatchEngine of Engine.cs.
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

/// <summary>Runs T-SQL on SQLite: batches are split into statements, rewritten, and their results typed as SQL Server would.</summary>
public sealed class TSqlEngine : IBatchEngine
{
    sealed class State
    {
        public required string File;
        public required Catalogue Cat;
        public bool NoCount;
        public int TranCount;
    }
    static readonly ConditionalWeakTable<Session, State> States = new();
    static Tok R(string s) => new(TokKind.Op, s);

    public Session Open(string databaseFile) => Open(databaseFile, SqliteOpenMode.ReadWrite);

    Session Open(string file, SqliteOpenMode mode)
    {
        var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
        con.Open();
        TSqlFunctions.Register(con);
        // A locked database waits up to 10 seconds before Map turns the failure into error 1222;
        // SQL Server's default LOCK_TIMEOUT of -1 waits with no limit.
        raw.sqlite3_busy_timeout(con.Handle, 10000);
        Exec(con, "PRAGMA foreign_keys = ON; PRAGMA synchronous = NORMAL");
        var s = new Session(con);
        var cat = Catalogue.For(file);
        if (!cat.Loaded) cat.Load(con);
        States.AddOrUpdate(s, new State { File = file, Cat = cat });
        return s;
    }

    public void CreateDatabase(string databaseFile, string schemaSql, string? seedSql)
    {
        foreach (var f in new[] { "", "-wal", "-shm", "-journal" }) File.Delete(databaseFile + f);
        Catalogue.Forget(databaseFile);
        using var s = Open(databaseFile, SqliteOpenMode.ReadWriteCreate);
        Exec(s.Connection, "PRAGMA journal_mode = WAL");
        Exec(s.Connection, "CREATE TABLE __tsql_columns (tbl TEXT NOT NULL COLLATE NOCASE, col TEXT NOT NULL COLLATE NOCASE, ord INTEGER, type TEXT, PRIMARY KEY (tbl, col));" +
                           "CREATE TABLE __tsql_triggers (name TEXT COLLATE NOCASE, tbl TEXT COLLATE NOCASE, sql TEXT)");
        foreach (var script in new[] { schemaSql, seedSql ?? "" })
            foreach (var batch in TSqlParser.SplitGo(script))
                if (Execute(s, batch, new Dictionary<string, object?>()).OfType<ErrorItem>().FirstOrDefault() is { } e)
                    throw new InvalidOperationException($"Msg {e.Number}: {e.Message}\nin batch:\n{batch}");
    }

    public IEnumerable<BatchItem> Execute(Session session, string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        if (!States.TryGetValue(session, out var st))
            throw new InvalidOperationException("Session was not opened by TSqlEngine.Open.");
        var run = new Run(this, session, st, parameters);
        run.Batch(sql);
        return run.Items;
    }

    public void Begin(Session session)
    {
        if (session.Transaction != null) return;
        session.Transaction = session.Connection.BeginTransaction();
        if (States.TryGetValue(session, out var st)) st.TranCount = 1;
    }

    public void Commit(Session session) => End(session, true);
    public void Rollback(Session session) => End(session, false);

    void End(Session session, bool commit)
    {
        if (States.TryGetValue(session, out var st)) st.TranCount = 0;
        var tx = session.Transaction;
        if (tx == null) return;
        session.Transaction = null;
        try
        {
            if (raw.sqlite3_get_autocommit(session.Connection.Handle) == 0) { if (commit) tx.Commit(); else tx.Rollback(); }
        }
        finally { try { tx.Dispose(); } catch (SqliteException) { } }
    }

    static void Exec(SqliteConnection con, string sql)
    {
        if (raw.sqlite3_exec(con.Handle, sql, null, null, out var err) != raw.SQLITE_OK) throw Map(con.Handle!, err);
    }

    /// <summary>SQLite error to the SQL Server error number and message.</summary>
    static TSqlException Map(sqlite3 db, string? msg = null)
    {
        msg ??= raw.sqlite3_errmsg(db).utf8_to_string() ?? "";
        int ext = raw.sqlite3_extended_errcode(db);
        var m = System.Text.RegularExpressions.Regex.Match(msg, @"\[\[(\d+)\]\](.*)$", System.Text.RegularExpressions.RegexOptions.Singleline);
        if (m.Success) return new TSqlException(int.Parse(m.Groups[1].Value), m.Groups[2].Value);
        string After(string p) => msg[(msg.IndexOf(p, StringComparison.Ordinal) + p.Length)..].Trim();
        if (msg.Contains("no such table:")) { var n = After("no such table:"); if (n.StartsWith("main.")) n = n[5..]; return new(208, $"Invalid object name '{n}'."); }
        if (msg.Contains("no such column:")) return new(207, $"Invalid column name '{After("no such column:").Split('.').Last()}'.");
        if (msg.Contains("syntax error") || msg.Contains("incomplete input"))
        {
            var near = System.Text.RegularExpressions.Regex.Match(msg, "near \"(.*)\"");
            return new(102, near.Success ? $"Incorrect syntax near '{near.Groups[1].Value}'." : "Incorrect syntax near the end of the batch.");
        }
        if (msg.Contains("UNIQUE constraint failed:"))
        {
            var tbl = After("UNIQUE constraint failed:").Split('.')[0];
            // Every duplicate key gives 2627 with a constraint name built from the table and no
            // key value, even for an index made by CREATE UNIQUE INDEX. SQL Server names the real
            // constraint, shows the duplicate value and reports a unique index as 2601.
            return ext == 1555
                ? new(2627, $"Violation of PRIMARY KEY constraint 'PK_{tbl}'. Cannot insert duplicate key in object 'dbo.{tbl}'.")
                : new(2627, $"Violation of UNIQUE KEY constraint 'UQ_{tbl}'. Cannot insert duplicate key in object 'dbo.{tbl}'.");
        }
        if (msg.Contains("NOT NULL constraint failed:"))
        {
            var p = After("NOT NULL constraint failed:").Split('.');
            return new(515, $"Cannot insert the value NULL into column '{p.Last()}', table 'BraleZo.dbo.{p[0]}'; column does not allow nulls. INSERT fails.");
        }
        // These 547 messages name no constraint, table or column; SQL Server's 547 message names
        // them.
        if (msg.Contains("FOREIGN KEY constraint failed")) return new(547, "The statement conflicted with the FOREIGN KEY constraint. The statement has been terminated.");
        if (msg.Contains("CHECK constraint failed")) return new(547, "The statement conflicted with the CHECK constraint. The statement has been terminated.");
        if (msg.Contains("no such function:")) return new(195, $"'{After("no such function:")}' is not a recognized built-in function name.");
        if (msg.Contains("locked") || msg.Contains("busy")) return new(1222, "Lock request time out period exceeded.");
        if (msg.Contains("already exists")) return new(2714, $"There is already an object named '{System.Text.RegularExpressions.Regex.Match(msg, @"(\S+) already exists").Groups[1].Value}' in the database.");
        return new(50000, msg);
    }

    /// <summary>Raw result of one SQLite statement.</summary>
    sealed class RawResult
    {
        public List<string> Names = new();
        public List<(string? Table, string? Column)> Origins = new();
        public List<object?[]> Rows = new();
        public long Changes;
    }

    /// <summary>State of one batch: variables (the parameters plus DECLAREd ones) and the items produced.</summary>
    sealed class Run(TSqlEngine engine, Session session, State st, IReadOnlyDictionary<string, object?> parameters)
    {
        public readonly List<BatchItem> Items = new();
        readonly Dictionary<string, object?> vars = parameters.ToDictionary(p => p.Key.StartsWith('@') ? p.Key : "@" + p.Key, p => p.Value is DBNull ? null : p.Value, StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, TType> varTypes = new(StringComparer.OrdinalIgnoreCase);
        Catalogue Cat => st.Cat;
        sqlite3 Db => session.Connection.Handle!;

        public void Batch(string sql)
        {
            List<StmtNode> nodes;
            try { nodes = TSqlParser.Parse(TSqlLexer.Lex(sql)); }
            catch (TSqlException e) { Items.Add(new ErrorItem(e.Number, e.Message)); return; }
            // The first error ends the whole batch here; in SQL Server a statement-terminating
            // error such as a key violation ends only that statement and the batch goes on.
            foreach (var n in nodes) if (!Node(n)) return;
        }

        bool Node(StmtNode n)
        {
            switch (n)
            {
                case SimpleStmt s: return Guard(() => Statement(s.Toks));
                case BlockStmt b: return b.Body.All(Node);
                case IfStmt i:
                    bool cond = false;
                    if (!Guard(() => cond = Eval([R("CASE"), R("WHEN"), .. i.Cond, R("THEN"), R("1"), R("ELSE"), R("0"), R("END")], TType.Int) is 1)) return false;
                    return cond ? Node(i.Then) : i.Else == null || Node(i.Else);
            }
            return true;
        }

        bool Guard(Action a)
        {
            try { a(); return true; }
            catch (TSqlException e) { Items.Add(new ErrorItem(e.Number, e.Message)); }
            catch (SqliteException e) { Items.Add(new ErrorItem(50000, e.Message)); }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException or InvalidOperationException or IndexOutOfRangeException)
            { Items.Add(new ErrorItem(50000, e.Message)); }
            return false;
        }

        void Other() => Items.Add(new CountItem(StatementKind.Other, 0));

        void Statement(List<Tok> t)
        {
            if (t.Count == 0) return;
            vars["@@TRANCOUNT"] = st.TranCount;
            string w = t[0].Kind == TokKind.Word ? t[0].Value.ToUpperInvariant() : "";
            switch (w)
            {
                case "SET": Set(t); return;
                case "DECLARE": Declare(t); return;
                case "BEGIN": if (session.Transaction == null) engine.Begin(session); else st.TranCount++; Other(); return;
                case "COMMIT":
                    if (session.Transaction == null) throw new TSqlException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    if (st.TranCount > 1) st.TranCount--; else engine.Commit(session);
                    Other(); return;
                case "ROLLBACK":
                    if (session.Transaction == null) throw new TSqlException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    // ROLLBACK always undoes the whole transaction, whatever savepoint name
                    // follows, and SAVE below marks nothing. In SQL Server, ROLLBACK TRANSACTION
                    // with a savepoint name returns to that point and keeps the transaction open.
                    engine.Rollback(session); Other(); return;
                // These only add a count item: PRINT sends no message, USE changes no database,
                // and RETURN does not stop the batch, so later statements still run. SQL Server
                // prints the text, switches the database and exits the batch on RETURN.
                case "SAVE": case "PRINT": case "USE": case "GO": case "RETURN": Other(); return;
                case "DISABLE": case "ENABLE":
                {
                    int on = t.FindIndex(x => x.Is("ON"));
                    TriggerSwitch(w == "ENABLE", t[2].Value, on > 0 ? Name(t, on + 1, out _) : null);
                    Other(); return;
                }
                case "ALTER": Alter(t); Other(); return;
                case "CREATE": Create(t); Other(); return;
                case "DROP": Drop(t); Other(); return;
                case "TRUNCATE":
                {
                    string tbl = Name(t, 2, out _);
                    Sql($"DELETE FROM \"{tbl}\"");
                    // Deleting the sequence row restarts numbering at 1 even when the column was
                    // created with another seed; SQL Server's TRUNCATE TABLE restarts the identity
                    // at its seed.
                    Sql($"DELETE FROM sqlite_sequence WHERE name = '{tbl.Replace("'", "''")}'", true);
                    Other(); return;
                }
                case "EXEC": case "EXECUTE":
                    // Every EXEC fails with 2812, even for a procedure created earlier, since
                    // CREATE PROCEDURE is refused below; SQL Server runs the procedure.
                    throw new TSqlException(2812, $"Could not find stored procedure '{(t.Count > 1 ? t[1].Value : "")}'.");
            }
            Dml(t);
        }

        // ------------------------------------------------------------ variables

        void Set(List<Tok> t)
        {
            if (t.Count > 2 && t[1].Kind == TokKind.Param)
            {
                var name = t[1].Value;
                List<Tok> expr = t.GetRange(3, t.Count - 3);
                if (t[2].Value is "+=" or "-=" or "*=" or "/=") expr = [t[1], R(t[2].Value[..1]), R("("), .. expr, R(")")];
                vars[name] = Eval(expr, varTypes.GetValueOrDefault(name, TType.Unknown));
            }
            else if (t.Count > 2 && t[1].Is("NOCOUNT")) st.NoCount = t[2].Is("ON");
            // SET options other than a variable or NOCOUNT end here and are ignored, XACT_ABORT
            // among them; in SQL Server, XACT_ABORT ON makes a run-time error roll back the whole
            // transaction.
            Other();
        }

        void Declare(List<Tok> t)
        {
            foreach (var (f, to) in TSqlLexer.SplitCommas(t, 1, t.Count))
            {
                int i = f + 1;
                if (i < to && t[i].Is("AS")) i++;
                // SQL Server accepts DECLARE @t TABLE (...); this stub refuses it with 50000.
                if (i < to && t[i].Is("TABLE")) throw new TSqlException(50000, "Table variables are not supported by the SQL Server stand-in.");
                int eq = i; while (eq < to && !t[eq].IsOp("=")) eq++;
                var ty = TType.Parse(TSqlLexer.Join(t.GetRange(i, eq - i)));
                varTypes[t[f].Value] = ty;
                vars[t[f].Value] = eq < to ? Eval(t.GetRange(eq + 1, to - eq - 1), ty) : null;
            }
            Other();
        }

        /// <summary>Value of a scalar expression, as the .NET value of its (or the given) type.</summary>
        object? Eval(List<Tok> expr, TType type)
        {
            List<Tok> t = [R("SELECT"), .. expr];
            CheckParams(t);
            var rw = new TSqlRewriter(t, Cat, vars);
            var r = Query(rw.Rewrite());
            var v = r.Rows.Count > 0 ? r.Rows[0][0] : null;
            if (!type.Known) type = rw.Infer(1, t.Count);
            if (!type.Known) type = TType.FromValues([v]);
            return TSqlValues.FromSqlite(v, type);
        }

        void CheckParams(List<Tok> t)
        {
            foreach (var k in t)
                if (k.Kind == TokKind.Param && !vars.ContainsKey(k.Value))
                    throw new TSqlException(137, $"Must declare the scalar variable \"{k.Value}\".");
        }

        // ------------------------------------------------------------ SQLite execution

        RawResult Query(string sql)
        {
            var res = new RawResult();
            int rc = raw.sqlite3_prepare_v2(Db, sql, out sqlite3_stmt stmt, out string _);
            if (rc != raw.SQLITE_OK) throw Map(Db!);
            try
            {
                int n = raw.sqlite3_bind_parameter_count(stmt);
                for (int i = 1; i <= n; i++)
                {
                    string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                    if (!vars.TryGetValue(name, out var v)) throw new TSqlException(137, $"Must declare the scalar variable \"{name}\".");
                    rc = TSqlValues.ToSqlite(v) switch
                    {
                        null => raw.sqlite3_bind_null(stmt, i),
                        long l => raw.sqlite3_bind_int64(stmt, i, l),
                        double d => raw.sqlite3_bind_double(stmt, i, d),
                        byte[] b => raw.sqlite3_bind_blob(stmt, i, b),
                        var o => raw.sqlite3_bind_text(stmt, i, Convert.ToString(o, CultureInfo.InvariantCulture) ?? "")
                    };
                }
                int cols = raw.sqlite3_column_count(stmt);
                for (int j = 0; j < cols; j++)
                {
                    res.Names.Add(raw.sqlite3_column_name(stmt, j).utf8_to_string() ?? "");
                    res.Origins.Add((raw.sqlite3_column_table_name(stmt, j).utf8_to_string(), raw.sqlite3_column_origin_name(stmt, j).utf8_to_string()));
                }
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                {
                    var row = new object?[cols];
                    for (int j = 0; j < cols; j++)
                        row[j] = raw.sqlite3_column_type(stmt, j) switch
                        {
                            raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, j),
                            raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, j),
                            raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, j).utf8_to_string(),
                            raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, j).ToArray(),
                            _ => null
                        };
                    res.Rows.Add(row);
                }
                if (rc != raw.SQLITE_DONE) throw Map(Db);
                res.Changes = raw.sqlite3_changes(Db);
            }
            finally { raw.sqlite3_finalize(stmt); }
            return res;
        }

        void Sql(string sql, bool ignoreErrors = false)
        {
            if (raw.sqlite3_exec(Db, sql, null, null, out var err) != raw.SQLITE_OK && !ignoreErrors) throw Map(Db, err);
        }

        static string Q(string s) => "'" + s.Replace("'", "''") + "'";

        // ------------------------------------------------------------ DML and queries

        void Dml(List<Tok> t)
        {
            CheckParams(t);
            string verb = Verb(t);
            var kind = verb switch { "INSERT" => StatementKind.Insert, "UPDATE" => StatementKind.Update, "DELETE" => StatementKind.Delete, "SELECT" => StatementKind.Select, _ => StatementKind.Other };
            if (kind == StatementKind.Select && SelectInto(t)) return;
            if (t[0].Is("UPDATE") || t[0].Is("DELETE")) t = TopAndJoins(t);
            int outIdx = OutputToReturning(ref t);
            var rw = new TSqlRewriter(t, Cat, vars);
            int sel = outIdx >= 0 ? outIdx : kind == StatementKind.Select ? rw.MainSelect() : -1;
            var items = sel >= 0 ? rw.Items(sel) : null;
            if (kind == StatementKind.Select && items != null && items.Count > 0 && items.All(x => x.Assign))
            {
                var r0 = Query(rw.Rewrite());
                if (r0.Rows.Count > 0)
                    for (int j = 0; j < items.Count; j++)
                        vars[items[j].Alias!] = TSqlValues.FromSqlite(r0.Rows[^1][j], varTypes.TryGetValue(items[j].Alias!, out var vt) ? vt : Typed(rw.InferItem(items[j]), [r0.Rows[^1][j]]));
                Other(); return;
            }
            var r = Query(rw.Rewrite());
            if (r.Names.Count > 0) Items.Add(new ResultItem(Build(r, rw, items)));
            long count = kind == StatementKind.Select ? r.Rows.Count : r.Changes;
            Items.Add(new CountItem(st.NoCount ? StatementKind.Other : kind, count));
        }

        static TType Typed(TType t, IEnumerable<object?> values) => t.Known ? t : TType.FromValues(values);

        static string Verb(List<Tok> t)
        {
            if (t[0].IsOp("(")) return "SELECT";
            if (!t[0].Is("WITH")) return t[0].Value.ToUpperInvariant();
            int d = 0;
            foreach (var k in t)
            {
                if (k.IsOp("(")) d++; else if (k.IsOp(")")) d--;
                else if (d == 0 && (k.Is("SELECT") || k.Is("INSERT") || k.Is("UPDATE") || k.Is("DELETE"))) return k.Value.ToUpperInvariant();
            }
            return "SELECT";
        }

        ResultSet Build(RawResult r, TSqlRewriter rw, List<SelectItem>? items)
        {
            int n = r.Names.Count;
            var map = new SelectItem?[n];
            if (items != null)
            {
                int stars = items.Count(x => x.Star);
                if (stars == 0 && items.Count == n) for (int j = 0; j < n; j++) map[j] = items[j];
                else if (stars == 1 && n - (items.Count - 1) >= 0)
                {
                    int j = 0;
                    foreach (var it in items)
                        if (it.Star) j += n - (items.Count - 1);
                        else map[j++] = it;
                }
            }
            var set = new ResultSet();
            var types = new TType[n];
            for (int j = 0; j < n; j++)
            {
                var (tbl, col) = r.Origins[j];
                TType ty = tbl != null && col != null ? Cat.ColumnType(tbl, col) : TType.Unknown;
                string name = r.Names[j];
                if (map[j] is { } it)
                {
                    name = rw.ItemName(it);
                    if (!ty.Known) ty = rw.InferItem(it);
                }
                var values = r.Rows.Select(row => row[j]);
                ty = Typed(ty, values);
                if (ty.Type == SqlType.Int && values.Any(v => v is long l && l is > int.MaxValue or < int.MinValue)) ty = TType.BigInt;
                if (ty.Type == SqlType.Decimal)
                {
                    int digits = values.Where(v => v is long or double).Select(v => Math.Abs(TSqlValues.ToDouble(v!))).Select(a => a < 1 ? 1 : (int)Math.Floor(Math.Log10(a)) + 1).DefaultIfEmpty(1).Max();
                    if (digits > ty.P - ty.S) ty = TType.Dec(Math.Min(38, digits + ty.S), ty.S);
                }
                types[j] = ty;
                set.Columns.Add(new ResultColumn { Name = name, Type = ty.Type, Precision = ty.Type == SqlType.Decimal ? ty.P : (byte)18, Scale = ty.Type == SqlType.Decimal ? ty.S : (byte)0 });
            }
            foreach (var row in r.Rows)
            {
                var o = new object?[n];
                for (int j = 0; j < n; j++) o[j] = TSqlValues.FromSqlite(row[j], types[j]);
                set.Rows.Add(o);
            }
            return set;
        }

        /// <summary>SELECT ... INTO t FROM ... creates t from the query.</summary>
        bool SelectInto(List<Tok> t)
        {
            int d = 0, into = -1;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
                else if (d == 0 && t[i].Is("FROM")) break;
                else if (d == 0 && t[i].Is("INTO")) { into = i; break; }
            }
            if (into < 0) return false;
            string table = Name(t, into + 1, out int after);
            var q = t.Take(into).Concat(t.Skip(after)).ToList();
            var rw = new TSqlRewriter(q, Cat, vars);
            var items = rw.Items(rw.MainSelect());
            var probe = Query(rw.Rewrite() + " LIMIT 0");
            var rs = Build(probe, rw, items);
            var cols = rs.Columns.Select((c, j) => (Col: c.Name.Length > 0 ? c.Name : "Column" + (j + 1), Type: TypeName(c))).ToList();
            Sql($"CREATE TABLE \"{table}\" ({string.Join(", ", cols.Select(c => $"\"{c.Col}\" {TType.Affinity(c.Type)}"))})");
            SaveColumns(table, cols);
            var r = Query($"INSERT INTO \"{table}\" " + new TSqlRewriter(q, Cat, vars).Rewrite());
            Items.Add(new CountItem(st.NoCount ? StatementKind.Other : StatementKind.Insert, r.Changes));
            return true;
        }

        /// <summary>
        /// NVarChar and VarBinary always map to the max form, so a table made by SELECT ... INTO
        /// loses the lengths SQL Server would copy from the source columns.
        /// </summary>
        static string TypeName(ResultColumn c) => c.Type switch
        {
            SqlType.Decimal => $"decimal({c.Precision},{c.Scale})", SqlType.NVarChar => "nvarchar(max)", SqlType.VarBinary => "varbinary(max)",
            var x => x.ToString().ToLowerInvariant()
        };

        /// <summary>UPDATE/DELETE TOP (n), T-SQL UPDATE ... FROM t alias JOIN ..., DELETE alias FROM ... JOIN ...</summary>
        List<Tok> TopAndJoins(List<Tok> t)
        {
            bool upd = t[0].Is("UPDATE");
            int i = 1;
            List<Tok>? top = null;
            if (t[i].Is("TOP"))
            {
                if (t[i + 1].IsOp("(")) { int c = TSqlLexer.Close(t, i + 1); top = t.GetRange(i + 2, c - i - 2); i = c + 1; }
                else { top = [t[i + 1]]; i += 2; }
                // PERCENT is dropped and the number is used as a row count in LIMIT, whereas SQL
                // Server takes that percentage of the rows.
                if (i < t.Count && t[i].Is("PERCENT")) i++;
            }
            if (!upd && i < t.Count && t[i].Is("FROM")) i++;
            string target = Name(t, i, out int afterTarget);
            int from = -1, where = -1, d = 0;
            for (int k = afterTarget; k < t.Count; k++)
            {
                if (t[k].IsOp("(")) d++; else if (t[k].IsOp(")")) d--;
                else if (d == 0 && t[k].Is("FROM") && from < 0) from = k;
                else if (d == 0 && t[k].Is("WHERE") && where < 0) where = k;
            }
            if (from >= 0 && (where < 0 || from < where))
            {
                int fromEnd = where >= 0 ? where : t.Count;
                var sources = Sources(t, from + 1, fromEnd);
                int ti = sources.FindIndex(s => s.Alias.Equals(target, StringComparison.OrdinalIgnoreCase) || s.Table.Equals(target, StringComparison.OrdinalIgnoreCase));
                if (ti >= 0)
                {
                    var tgt = sources[ti];
                    var conds = new List<List<Tok>>();
                    if (tgt.On != null) conds.Add(tgt.On);
                    sources.RemoveAt(ti);
                    if (ti == 0 && sources.Count > 0 && sources[0].On is { } on0) { conds.Add(on0); sources[0] = sources[0] with { Join = [], On = null }; }
                    if (where >= 0) conds.Add(t.GetRange(where + 1, t.Count - where - 1));
                    var rest = sources.SelectMany(s => s.Join.Concat(s.Toks).Concat(s.On != null ? [R("ON"), .. s.On] : Array.Empty<Tok>())).ToList();
                    var w = conds.SelectMany((c, k) => (k > 0 ? new[] { R("AND") } : []).Concat([R("("), .. c, R(")")])).ToList();
                    if (upd)
                    {
                        var set = t.GetRange(afterTarget, from - afterTarget);
                        // SET alias.col = ... : SQLite wants the bare column
                        for (int k = set.Count - 3; k >= 1; k--) if (set[k + 1].IsOp(".") && set[k + 2].IsName && (set[k - 1].Is("SET") || set[k - 1].IsOp(",")) && set[k].IsName) set.RemoveRange(k, 2);
                        t = [R("UPDATE"), R($"\"{tgt.Table}\""), R("AS"), R($"\"{tgt.Alias}\""), .. set];
                        if (rest.Count > 0) t = [.. t, R("FROM"), .. rest];
                        if (w.Count > 0) t = [.. t, R("WHERE"), .. w];
                    }
                    else
                    {
                        var all = t.GetRange(from + 1, fromEnd - from - 1);
                        t = [R("DELETE FROM"), R($"\"{tgt.Table}\""), R("WHERE rowid IN (SELECT"), R($"\"{tgt.Alias}\".rowid FROM"), .. all, .. (where >= 0 ? t.GetRange(where, t.Count - where) : []), R(")")];
                    }
                }
            }
            if (top != null)
            {
                // (re)locate after the rewrite above: statement is UPDATE x SET ... [WHERE ...] / DELETE [FROM] x [WHERE ...]
                int k0 = t.FindIndex(x => x.Is("TOP"));
                if (k0 >= 0) t.RemoveRange(k0, (top.Count > 1 || t[k0 + 1].IsOp("(")) ? top.Count + 3 : 2);
                int wi = -1; d = 0;
                for (int k = 0; k < t.Count; k++) { if (t[k].IsOp("(")) d++; else if (t[k].IsOp(")")) d--; else if (d == 0 && t[k].Is("WHERE")) { wi = k; break; } }
                var cond = wi >= 0 ? t.GetRange(wi, t.Count - wi) : [];
                var head = wi >= 0 ? t.GetRange(0, wi) : t;
                if (!upd && !head[1].Is("FROM")) head.Insert(1, R("FROM"));
                t = [.. head, R("WHERE rowid IN (SELECT rowid FROM"), R($"\"{target}\""), .. cond, R("LIMIT"), .. top, R(")")];
            }
            return t;
        }

        sealed record Source(List<Tok> Join, List<Tok> Toks, string Table, string Alias, List<Tok>? On);

        static List<Source> Sources(List<Tok> t, int from, int to)
        {
            var res = new List<Source>();
            int i = from;
            List<Tok> join = [];
            while (i < to)
            {
                int s = i, d = 0;
                for (; i < to; i++)
                {
                    if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
                    else if (d == 0 && (t[i].Is("ON") || t[i].Is("JOIN") || t[i].Is("INNER") || t[i].Is("LEFT") || t[i].Is("RIGHT") || t[i].Is("CROSS") || t[i].Is("FULL") || t[i].IsOp(","))) break;
                }
                var toks = t.GetRange(s, i - s);
                int k = 0;
                string table = toks[0].IsOp("(") ? "" : Name(toks, 0, out k);
                if (toks[0].IsOp("(")) k = TSqlLexer.Close(toks, 0) + 1;
                if (k < toks.Count && toks[k].Is("AS")) k++;
                string alias = k < toks.Count && toks[k].IsName && !TSqlRewriter.IsKeyword(toks[k].Value) ? toks[k].Value : table;
                List<Tok>? on = null;
                if (i < to && t[i].Is("ON"))
                {
                    int cs = ++i; d = 0;
                    for (; i < to; i++)
                    {
                        if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
                        else if (d == 0 && (t[i].Is("JOIN") || t[i].Is("INNER") || t[i].Is("LEFT") || t[i].Is("RIGHT") || t[i].Is("CROSS") || t[i].Is("FULL") || t[i].IsOp(","))) break;
                    }
                    on = t.GetRange(cs, i - cs);
                }
                res.Add(new Source(join, toks, table, alias, on));
                join = [];
                while (i < to && (t[i].Is("JOIN") || t[i].Is("INNER") || t[i].Is("LEFT") || t[i].Is("RIGHT") || t[i].Is("CROSS") || t[i].Is("FULL") || t[i].Is("OUTER") || t[i].IsOp(",")))
                    join.Add(t[i++]);
            }
            return res;
        }

        /// <summary>OUTPUT INSERTED.x / DELETED.x becomes RETURNING x; returns the index of RETURNING or -1.</summary>
        static int OutputToReturning(ref List<Tok> t)
        {
            int o = t.FindIndex(x => x.Is("OUTPUT"));
            if (o < 0) return -1;
            int e = o + 1, d = 0;
            for (; e < t.Count; e++)
            {
                if (t[e].IsOp("(")) d++; else if (t[e].IsOp(")")) d--;
                else if (d == 0 && (t[e].Is("INTO") || t[e].Is("VALUES") || t[e].Is("SELECT") || t[e].Is("FROM") || t[e].Is("WHERE") || t[e].Is("DEFAULT"))) break;
            }
            // SQL Server stores OUTPUT ... INTO rows in the named table; this stub refuses the
            // form.
            if (e < t.Count && t[e].Is("INTO")) throw new TSqlException(50000, "OUTPUT ... INTO is not supported by the SQL Server stand-in.");
            var items = new List<Tok>();
            for (int k = o + 1; k < e; k++)
            {
                if ((t[k].Is("INSERTED") || t[k].Is("DELETED")) && k + 1 < e && t[k + 1].IsOp(".")) { k++; continue; }
                items.Add(t[k]);
            }
            var res = t.Take(o).Concat(t.Skip(e)).ToList();
            int at = res.Count;
            res.Add(new Tok(TokKind.Word, "RETURNING"));
            res.AddRange(items);
            t = res;
            return at;
        }

        /// <summary>Reads a possibly qualified name (db.dbo.x, [dbo].[x]) at i; returns its last part.</summary>
        static string Name(List<Tok> t, int i, out int after)
        {
            string n = t[i].Value;
            while (i + 2 < t.Count && t[i + 1].IsOp(".") && t[i + 2].IsName) { i += 2; n = t[i].Value; }
            after = i + 1;
            return n;
        }

        // ------------------------------------------------------------ DDL

        void SaveColumns(string table, List<(string Col, string Type)> cols)
        {
            Sql($"DELETE FROM __tsql_columns WHERE tbl = {Q(table)}");
            for (int k = 0; k < cols.Count; k++)
                Sql($"INSERT INTO __tsql_columns (tbl, col, ord, type) VALUES ({Q(table)}, {Q(cols[k].Col)}, {k}, {Q(cols[k].Type)})");
            Cat.Set(table, cols);
        }

        sealed record ColDef(string Name, string Type, bool Identity, long Seed, bool Pk, string Sql, string Extra);

        /// <summary>T-SQL column definition t[from..to) to SQLite (without PRIMARY KEY / identity, added by the caller).</summary>
        ColDef Column(List<Tok> t, int from, int to)
        {
            string name = t[from].Value;
            int i = from + 1;
            string type = t[i].Value.ToLowerInvariant();
            if (type == "sysname") type = "nvarchar(128)";
            i++;
            if (i < to && t[i].IsOp("(")) { int c = TSqlLexer.Close(t, i); type += "(" + string.Concat(t.GetRange(i + 1, c - i - 1).Select(x => x.Value)).ToLowerInvariant() + ")"; i = c + 1; }
            bool identity = false, pk = false; long seed = 1;
            var extra = new List<string>();
            string aff = TType.Affinity(type);
            while (i < to)
            {
                var k = t[i];
                if (k.Is("IDENTITY"))
                {
                    identity = true; i++;
                    // Only the seed is read; the increment is ignored and AUTOINCREMENT steps by
                    // one, while SQL Server's IDENTITY(seed, increment) steps by the increment.
                    if (i < to && t[i].IsOp("(")) { int c = TSqlLexer.Close(t, i); seed = long.Parse(t[i + 1].Value, CultureInfo.InvariantCulture); i = c + 1; }
                }
                else if (k.Is("NOT") && i + 1 < to && t[i + 1].Is("NULL")) { extra.Add("NOT NULL"); i += 2; }
                else if (k.Is("NOT") && i + 2 < to && t[i + 1].Is("FOR")) i += 3; // NOT FOR REPLICATION
                else if (k.Is("NULL") || k.Is("CLUSTERED") || k.Is("NONCLUSTERED") || k.Is("ROWGUIDCOL") || k.Is("SPARSE") || k.Is("ASC") || k.Is("DESC")) i++;
                else if (k.Is("CONSTRAINT")) i += 2;
                else if (k.Is("PRIMARY")) { pk = true; i += 2; }
                else if (k.Is("UNIQUE")) { extra.Add("UNIQUE"); i++; }
                else if (k.Is("COLLATE"))
                {
                    if (aff.Contains("COLLATE")) aff = "TEXT COLLATE " + (t[i + 1].Value.Contains("_CS", StringComparison.OrdinalIgnoreCase) || t[i + 1].Value.Contains("BIN", StringComparison.OrdinalIgnoreCase) ? "BINARY" : "TSQLCI");
                    i += 2;
                }
                else if (k.Is("DEFAULT") || k.Is("CHECK"))
                {
                    int s = ++i;
                    if (t[i].IsOp("(")) i = TSqlLexer.Close(t, i) + 1;
                    else if (t[i].IsOp("-") || t[i].IsOp("+")) i += 2;
                    else if (i + 1 < to && t[i + 1].IsOp("(")) i = TSqlLexer.Close(t, i + 1) + 1;
                    else i++;
                    var e = new TSqlRewriter(t.GetRange(s, i - s), Cat, vars).Rewrite();
                    if (k.Is("DEFAULT") && Parse(type).IsDate && t[s].Kind != TokKind.Op) e = $"tsql_dt({e})";
                    extra.Add(k.Is("DEFAULT") ? $"DEFAULT ({e})" : $"CHECK ({e})");
                }
                else if (k.Is("REFERENCES"))
                {
                    int s = i; i += 2;
                    while (i < to && (t[i].IsOp(".") || t[i].IsName && t[i - 1].IsOp("."))) i++;
                    if (i < to && t[i].IsOp("(")) i = TSqlLexer.Close(t, i) + 1;
                    while (i + 2 < to && t[i].Is("ON")) { i += 2; while (i < to && (t[i].Is("CASCADE") || t[i].Is("SET") || t[i].Is("NULL") || t[i].Is("DEFAULT") || t[i].Is("NO") || t[i].Is("ACTION"))) i++; }
                    extra.Add(new TSqlRewriter(t.GetRange(s, i - s), Cat, vars).Rewrite());
                }
                else i++;
            }
            string ex = extra.Count > 0 ? " " + string.Join(" ", extra) : "";
            return new ColDef(name, type, identity, seed, pk, $"\"{name}\" {aff}" + ex, ex);
        }

        static TType Parse(string type) => TType.Parse(type);

        static List<string> ColumnList(List<Tok> t, int open) =>
            TSqlLexer.SplitCommas(t, open + 1, TSqlLexer.Close(t, open)).Select(s => t[s.From].Value).ToList();

        void Create(List<Tok> t)
        {
            int i = 1;
            if (t[i].Is("OR")) i += 2;
            bool unique = false;
            while (t[i].Is("UNIQUE") || t[i].Is("CLUSTERED") || t[i].Is("NONCLUSTERED")) { unique |= t[i].Is("UNIQUE"); i++; }
            string what = t[i].Value.ToUpperInvariant();
            switch (what)
            {
                case "TABLE": CreateTable(t, i + 1); return;
                case "INDEX":
                {
                    string name = t[i + 1].Value;
                    string table = Name(t, i + 3, out int after);
                    var cols = TSqlLexer.SplitCommas(t, after + 1, TSqlLexer.Close(t, after)).Select(s => $"\"{t[s.From].Value}\"");
                    Sql($"CREATE {(unique ? "UNIQUE " : "")}INDEX \"{table}__{name}\" ON \"{table}\" ({string.Join(", ", cols)})");
                    return;
                }
                case "TRIGGER": CreateTrigger(t, i + 1); return;
                case "VIEW":
                {
                    string name = Name(t, i + 1, out int after);
                    int a = after; while (!t[a].Is("AS")) a++;
                    Sql($"CREATE VIEW \"{name}\" AS " + new TSqlRewriter(t.GetRange(a + 1, t.Count - a - 1), Cat, vars).Rewrite());
                    return;
                }
                // These succeed without creating anything, and any other kind, PROCEDURE or
                // FUNCTION for example, fails with 50000; SQL Server creates all of them.
                case "DATABASE": case "SCHEMA": case "LOGIN": case "USER": case "ROLE": return;
            }
            throw new TSqlException(50000, $"CREATE {what} is not supported by the SQL Server stand-in.");
        }

        void CreateTable(List<Tok> t, int i)
        {
            string table = Name(t, i, out int after);
            int open = after, close = TSqlLexer.Close(t, open);
            var defs = new List<string>();
            var cols = new List<ColDef>();
            var tail = new List<string>();
            List<string>? pk = null;
            foreach (var (f, to) in TSqlLexer.SplitCommas(t, open + 1, close))
            {
                int k = f;
                if (t[k].Is("CONSTRAINT")) k += 2;
                if (t[k].Is("PRIMARY")) { int p = k + 2; while (!t[p].IsOp("(")) p++; pk = ColumnList(t, p); continue; }
                if (t[k].Is("UNIQUE")) { int p = k + 1; while (!t[p].IsOp("(")) p++; tail.Add($"UNIQUE ({string.Join(", ", ColumnList(t, p).Select(c => $"\"{c}\""))})"); continue; }
                if (t[k].Is("FOREIGN") || t[k].Is("CHECK"))
                {
                    int e = to; for (int x = k; x < to; x++) if (t[x].Is("NOT") && x + 1 < to && t[x + 1].Is("FOR")) { e = x; break; }
                    tail.Add(new TSqlRewriter(t.GetRange(k, e - k), Cat, vars).Rewrite());
                    continue;
                }
                // An inline INDEX definition is skipped, so no index is made, unlike SQL Server,
                // which creates it with the table.
                if (t[k].Is("INDEX")) continue;
                cols.Add(Column(t, f, to));
            }
            var ident = cols.FirstOrDefault(c => c.Identity);
            var colPk = cols.Where(c => c.Pk).Select(c => c.Name).ToList();
            if (pk == null && colPk.Count > 0) pk = colPk;
            foreach (var c in cols)
            {
                if (c == ident)
                {
                    defs.Add($"\"{c.Name}\" INTEGER PRIMARY KEY AUTOINCREMENT" + c.Extra);
                    if (pk != null && !(pk.Count == 1 && pk[0].Equals(c.Name, StringComparison.OrdinalIgnoreCase))) tail.Insert(0, $"UNIQUE ({string.Join(", ", pk.Select(p => $"\"{p}\""))})");
                }
                else if (ident == null && pk != null && pk.Count == 1 && pk[0].Equals(c.Name, StringComparison.OrdinalIgnoreCase) && TType.Affinity(c.Type) == "INTEGER")
                    defs.Add(c.Sql.Replace("\" INTEGER", "\" INTEGER PRIMARY KEY"));
                else defs.Add(c.Sql);
            }
            if (ident == null && pk != null && !(pk.Count == 1 && cols.Any(c => c.Name.Equals(pk[0], StringComparison.OrdinalIgnoreCase) && TType.Affinity(c.Type) == "INTEGER")))
                tail.Insert(0, $"PRIMARY KEY ({string.Join(", ", pk.Select(p => $"\"{p}\""))})");
            Sql($"CREATE TABLE \"{table}\" ({string.Join(", ", defs.Concat(tail))})");
            if (ident != null && ident.Seed != 1) Sql($"INSERT INTO sqlite_sequence (name, seq) VALUES ({Q(table)}, {ident.Seed - 1})");
            SaveColumns(table, cols.Select(c => (c.Name, c.Type)).ToList());
        }

        /// <summary>CREATE TRIGGER name ON table AFTER|FOR events AS body: one SQLite row trigger per event,
        /// with the inserted / deleted tables as one-row subqueries over NEW / OLD.</summary>
        void CreateTrigger(List<Tok> t, int i)
        {
            string name = Name(t, i, out int after);
            string table = Name(t, after + 1, out int k);
            bool instead = t[k].Is("INSTEAD");
            k += instead ? 2 : 1;
            var events = new List<string>();
            while (!t[k].Is("AS"))
            {
                if (t[k].Is("INSERT") || t[k].Is("UPDATE") || t[k].Is("DELETE")) events.Add(t[k].Value.ToUpperInvariant());
                k++;
            }
            var body = t.GetRange(k + 1, t.Count - k - 1);
            var cols = Cat.Columns(table) ?? throw new TSqlException(208, $"Invalid object name '{table}'.");
            foreach (var ev in events)
            {
                List<Tok> Pseudo(string which)
                {
                    bool has = which == "inserted" ? ev != "DELETE" : ev != "INSERT";
                    string row = which == "inserted" ? "NEW" : "OLD";
                    return [R("(SELECT " + string.Join(", ", cols.Select(c => (has ? $"{row}.\"{c.Col}\"" : "NULL") + $" AS \"{c.Col}\"")) + (has ? ")" : " WHERE 0)"))];
                }
                var stmts = new List<string>();
                void Emit(StmtNode n)
                {
                    switch (n)
                    {
                        case BlockStmt b: b.Body.ForEach(Emit); break;
                        // SQL Server allows IF in a trigger body; this stub rejects the whole
                        // trigger.
                        case IfStmt: throw new TSqlException(50000, "IF inside a trigger is not supported by the SQL Server stand-in.");
                        case SimpleStmt s:
                            if (s.Toks.Count == 0 || s.Toks[0].Is("SET") || s.Toks[0].Is("DECLARE") || s.Toks[0].Is("PRINT") || s.Toks[0].Is("RETURN")) break;
                            var toks = new List<Tok>();
                            for (int x = 0; x < s.Toks.Count; x++)
                            {
                                var tok = s.Toks[x];
                                bool pseudo = (tok.Is("inserted") || tok.Is("deleted")) && !(x + 1 < s.Toks.Count && s.Toks[x + 1].IsOp(".")) && !(x > 0 && s.Toks[x - 1].IsOp("."));
                                if (!pseudo) { toks.Add(tok); continue; }
                                toks.AddRange(Pseudo(tok.Value.ToLowerInvariant()));
                                bool aliased = x + 1 < s.Toks.Count && (s.Toks[x + 1].Is("AS") || s.Toks[x + 1].IsName && !TSqlRewriter.IsKeyword(s.Toks[x + 1].Value));
                                if (!aliased) toks.Add(R(tok.Value.ToLowerInvariant()));
                            }
                            if (toks[0].Is("UPDATE") || toks[0].Is("DELETE")) toks = TopAndJoins(toks);
                            stmts.Add(new TSqlRewriter(toks, Cat, new Dictionary<string, object?>()).Rewrite());
                            break;
                    }
                }
                foreach (var n in TSqlParser.Parse(body)) Emit(n);
                string sqlName = events.Count == 1 ? name : $"{name}__{ev.ToLowerInvariant()}";
                // Each trigger fires once per affected row, with inserted and deleted holding that
                // single row. A SQL Server trigger fires once per statement, even when no row is
                // affected, with all affected rows in inserted and deleted.
                Sql($"CREATE TRIGGER \"{sqlName}\" {(instead ? "INSTEAD OF" : "AFTER")} {ev} ON \"{table}\" FOR EACH ROW BEGIN {string.Join("; ", stmts)}; END");
            }
        }

        /// <summary>DISABLE TRIGGER drops the SQLite trigger(s) and keeps their SQL; ENABLE recreates them.</summary>
        void TriggerSwitch(bool enable, string name, string? table)
        {
            bool all = name.Equals("ALL", StringComparison.OrdinalIgnoreCase);
            string filter = all ? $"tbl = {Q(table ?? "")}" : $"(name = {Q(name)} OR name LIKE {Q(name + "\\_\\_%")} ESCAPE '\\')";
            if (enable)
            {
                var r = Query($"SELECT sql FROM __tsql_triggers WHERE {filter}");
                foreach (var row in r.Rows) Sql((string)row[0]!);
                Sql($"DELETE FROM __tsql_triggers WHERE {filter}");
            }
            else
            {
                string f2 = all ? $"tbl_name = {Q(table ?? "")}" : filter.Replace("tbl", "tbl_name");
                var r = Query($"SELECT name, tbl_name, sql FROM sqlite_master WHERE type = 'trigger' AND {f2}");
                if (r.Rows.Count == 0 && !all && Query($"SELECT 1 FROM __tsql_triggers WHERE {filter}").Rows.Count == 0)
                    throw new TSqlException(3701, $"Cannot find the object \"{name}\" because it does not exist or you do not have permissions.");
                foreach (var row in r.Rows)
                {
                    Sql($"INSERT INTO __tsql_triggers (name, tbl, sql) VALUES ({Q((string)row[0]!)}, {Q((string)row[1]!)}, {Q((string)row[2]!)})");
                    Sql($"DROP TRIGGER \"{row[0]}\"");
                }
            }
        }

        void Alter(List<Tok> t)
        {
            // ALTER on anything but a table does nothing here, where SQL Server alters the object.
            if (!t[1].Is("TABLE")) return;
            string table = Name(t, 2, out int i);
            if (i < t.Count && t[i].Is("WITH")) i += 2; // WITH CHECK / NOCHECK
            if (i >= t.Count) return;
            if ((t[i].Is("ENABLE") || t[i].Is("DISABLE")) && t[i + 1].Is("TRIGGER")) { TriggerSwitch(t[i].Is("ENABLE"), t[i + 2].Value, table); return; }
            var cols = Cat.Columns(table) ?? throw new TSqlException(208, $"Invalid object name '{table}'.");
            if (t[i].Is("ADD"))
            {
                foreach (var (f, to) in TSqlLexer.SplitCommas(t, i + 1, t.Count))
                {
                    // Constraints added through ALTER TABLE ADD are skipped and never enforced,
                    // while SQL Server adds and checks them.
                    if (t[f].Is("CONSTRAINT") || t[f].Is("PRIMARY") || t[f].Is("FOREIGN") || t[f].Is("UNIQUE") || t[f].Is("CHECK") || t[f].Is("DEFAULT")) continue;
                    var c = Column(t, f, to);
                    Sql($"ALTER TABLE \"{table}\" ADD COLUMN {c.Sql}");
                    cols.Add((c.Name, c.Type));
                }
            }
            else if (t[i].Is("DROP") && t[i + 1].Is("COLUMN"))
            {
                foreach (var (f, _) in TSqlLexer.SplitCommas(t, i + 2, t.Count))
                {
                    Sql($"ALTER TABLE \"{table}\" DROP COLUMN \"{t[f].Value}\"");
                    cols.RemoveAll(c => c.Col.Equals(t[f].Value, StringComparison.OrdinalIgnoreCase));
                }
            }
            else if (t[i].Is("ALTER") && t[i + 1].Is("COLUMN"))
            {
                var c = Column(t, i + 2, t.Count);
                int idx = cols.FindIndex(x => x.Col.Equals(c.Name, StringComparison.OrdinalIgnoreCase));
                // Only the recorded type changes; the SQLite column keeps its affinity and
                // constraints, so NOT NULL or a new length is not enforced as SQL Server would
                // enforce it.
                if (idx >= 0) cols[idx] = (cols[idx].Col, c.Type);
            }
            else return;
            SaveColumns(table, cols);
        }

        void Drop(List<Tok> t)
        {
            string what = t[1].Value.ToUpperInvariant();
            int i = 2;
            bool ifExists = t.Count > 3 && t[2].Is("IF") && t[3].Is("EXISTS");
            if (ifExists) i = 4;
            foreach (var (f, _) in TSqlLexer.SplitCommas(t, i, t.Count))
            {
                string name = Name(t, f, out int after);
                switch (what)
                {
                    case "TABLE":
                        if (!ifExists && !Cat.HasTable(name)) throw new TSqlException(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
                        Sql($"DROP TABLE IF EXISTS \"{name}\"");
                        Sql($"DELETE FROM __tsql_columns WHERE tbl = {Q(name)}; DELETE FROM __tsql_triggers WHERE tbl = {Q(name)}");
                        Cat.Drop(name);
                        break;
                    case "VIEW": Sql($"DROP VIEW {(ifExists ? "IF EXISTS " : "")}\"{name}\""); break;
                    // The return means only the first listed index is dropped, and a missing index
                    // raises no error. SQL Server drops every listed index and fails with 3701 on
                    // a missing one unless IF EXISTS is given.
                    case "INDEX": Sql($"DROP INDEX IF EXISTS \"{(after + 1 < t.Count && t[after].Is("ON") ? Name(t, after + 1, out _) : "")}__{name}\""); return;
                    case "TRIGGER":
                        // A trigger that does not exist is dropped silently, where SQL Server
                        // fails with 3701 unless IF EXISTS is given.
                        foreach (var row in Query($"SELECT name FROM sqlite_master WHERE type = 'trigger' AND (name = {Q(name)} OR name LIKE {Q(name + "\\_\\_%")} ESCAPE '\\')").Rows)
                            Sql($"DROP TRIGGER \"{row[0]}\"");
                        Sql($"DELETE FROM __tsql_triggers WHERE name = {Q(name)} OR name LIKE {Q(name + "\\_\\_%")} ESCAPE '\\'");
                        break;
                }
            }
        }
    }
}
