// SqlServerStandIn: the engine. A Session is one client connection: a SQLite connection (Mono.Data.Sqlite, so that the
// functions of Functions.cs are bound) to <data>/<database>.sqlite, driven directly through libsqlite3 for
// prepare/bind/step/column (declared column types, exact storage classes).
// Name mapping (nothing canned): dbo. and other schemas are dropped ([dbo].[X] → X); sys.X → table sys_X and
// INFORMATION_SCHEMA.X → table INFORMATION_SCHEMA_X of the database in use (a test creates and fills them, e.g.
// CREATE TABLE sys.databases (...) makes sys_databases); db.schema.X and db..X → table X (or sys_X) of database db,
// ATTACHed on demand (master.sys.databases is sys_databases in master.sqlite, msdb.dbo.backupset is backupset in
// msdb.sqlite); a system table-valued function in CROSS/OUTER APPLY (sys.dm_exec_sql_text(h)) is table sys_<name>
// whose leading columns are its arguments, joined on them; #temp tables and table variables → SQLite temp tables. Procedures, functions and table types are kept
// as T-SQL text in __standin_objects and interpreted; identity columns (INTEGER PRIMARY KEY AUTOINCREMENT in SQLite)
// keep their declared type in __standin_identity.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn;

sealed class SqlErr : Exception
{
	public int Num, State, Cls, Line; public string Proc = "";
	public SqlErr(int num, string msg, int cls = 16, int state = 1) : base(msg) { Num = num; Cls = cls; State = state; }
}

interface ISink
{
	void Rows(ResultSet rs, bool inProc, bool count);
	void Done(long n, int cmd, bool inProc, bool count);
	void Info(int num, string msg, int cls);
	void DbChanged(string db, string old);
}

sealed class ResultSet { public List<string> Names = new List<string>(); public List<TType> Types = new List<TType>(); public List<object[]> Rows = new List<object[]>(); }

/// <summary>A sink that keeps the result sets (INSERT ... EXEC, functions, loading scripts).</summary>
sealed class NullSink : ISink
{
	public List<ResultSet> Sets = new List<ResultSet>();
	public void Rows(ResultSet rs, bool inProc, bool count) => Sets.Add(rs);
	public void Done(long n, int cmd, bool inProc, bool count) { }
	public void Info(int num, string msg, int cls) { }
	public void DbChanged(string db, string old) { }
}

sealed class Var { public string Type; public object Value; public string Table; }
sealed class Scope { public readonly Dictionary<string, Var> Vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase); public string Proc = ""; public bool InProc; public int Nest; public readonly List<string> Temp = new List<string>(); }
sealed class PDef { public string Name, Type; public List<Tok> Default; public bool Out; }
sealed class Module { public string Name, Kind, Returns; public List<PDef> Params = new List<PDef>(); public List<Tok> Body; public Node Code; }
sealed class ReturnEx : Exception { public object Value; public ReturnEx(object v) { Value = v; } }
sealed class BreakEx : Exception { public bool Cont; }
sealed class Raw { public string[] Names = new string[0], Decl = new string[0], Tab = new string[0], Col = new string[0]; public List<object[]> Rows = new List<object[]>(); public long Changes; }

[SqliteFunction(Name = "__v", Arguments = 1, FuncType = FunctionType.Scalar)]
public sealed class VarGetFn : SqliteFunction
{
	public override object Invoke(object[] a) { try { return Session.Cur.VarGet((string)a[0]) ?? DBNull.Value; } catch (Exception e) { Session.Fail(e); return DBNull.Value; } }
}

[SqliteFunction(Name = "__set", Arguments = 3, FuncType = FunctionType.Scalar)]
public sealed class VarSetFn : SqliteFunction
{
	public override object Invoke(object[] a) { try { Session.Cur.VarSet((string)a[0], (string)a[1], a[2] is DBNull ? null : a[2]); } catch (Exception e) { Session.Fail(e); } return DBNull.Value; }
}

static class L
{
	const string D = "sqlite3";
	[DllImport(D)] public static extern int sqlite3_prepare16_v2(IntPtr db, IntPtr sql, int n, out IntPtr st, out IntPtr tail);
	[DllImport(D)] public static extern int sqlite3_step(IntPtr st);
	[DllImport(D)] public static extern int sqlite3_finalize(IntPtr st);
	[DllImport(D)] public static extern int sqlite3_column_count(IntPtr st);
	[DllImport(D)] public static extern IntPtr sqlite3_column_name16(IntPtr st, int c);
	[DllImport(D)] public static extern IntPtr sqlite3_column_decltype16(IntPtr st, int c);
	[DllImport(D)] public static extern IntPtr sqlite3_column_table_name16(IntPtr st, int c);
	[DllImport(D)] public static extern IntPtr sqlite3_column_origin_name16(IntPtr st, int c);
	[DllImport(D)] public static extern int sqlite3_column_type(IntPtr st, int c);
	[DllImport(D)] public static extern long sqlite3_column_int64(IntPtr st, int c);
	[DllImport(D)] public static extern double sqlite3_column_double(IntPtr st, int c);
	[DllImport(D)] public static extern IntPtr sqlite3_column_text16(IntPtr st, int c);
	[DllImport(D)] public static extern int sqlite3_column_bytes16(IntPtr st, int c);
	[DllImport(D)] public static extern IntPtr sqlite3_column_blob(IntPtr st, int c);
	[DllImport(D)] public static extern int sqlite3_column_bytes(IntPtr st, int c);
	[DllImport(D)] public static extern int sqlite3_bind_parameter_count(IntPtr st);
	[DllImport(D)] public static extern IntPtr sqlite3_bind_parameter_name(IntPtr st, int i);
	[DllImport(D)] public static extern int sqlite3_bind_int64(IntPtr st, int i, long v);
	[DllImport(D)] public static extern int sqlite3_bind_double(IntPtr st, int i, double v);
	[DllImport(D, CharSet = CharSet.Unicode)] public static extern int sqlite3_bind_text16(IntPtr st, int i, string v, int n, IntPtr free);
	[DllImport(D)] public static extern int sqlite3_bind_blob(IntPtr st, int i, byte[] v, int n, IntPtr free);
	[DllImport(D)] public static extern int sqlite3_bind_null(IntPtr st, int i);
	[DllImport(D)] public static extern int sqlite3_total_changes(IntPtr db);
	[DllImport(D)] public static extern int sqlite3_get_autocommit(IntPtr db);
	[DllImport(D)] public static extern IntPtr sqlite3_errmsg16(IntPtr db);
	[DllImport(D)] public static extern int sqlite3_busy_timeout(IntPtr db, int ms);
	[DllImport(D)] public static extern IntPtr sqlite3_libversion();
	public static string Str(IntPtr p) => p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p);
}

sealed partial class Session : IDisposable
{
	[ThreadStatic] public static Session Cur;
	const StringComparison OIC = StringComparison.OrdinalIgnoreCase;
	const BindingFlags NP = BindingFlags.NonPublic | BindingFlags.Instance;
	static readonly object DbLock = new object(), DefaultArg = new object();
	static readonly ConcurrentDictionary<string, Module> ModCache = new ConcurrentDictionary<string, Module>();
	static int ddlVersion;

	public string Db, User = "sa", Host = "", App = "";
	public int Spid, TranCount, FetchStatus = -1;
	public ISink Sink;
	public bool NoCount;
	public long RowCount;
	public readonly Stack<SqlErr> Caught = new Stack<SqlErr>();
	readonly string initialDb;
	SqliteConnection conn; IntPtr db;
	Exception pending;
	Scope setScope;
	int tempSeq, prepSeq;
	readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	readonly List<string> savepoints = new List<string>();
	readonly Dictionary<int, string[]> prepared = new Dictionary<int, string[]>();
	readonly Dictionary<string, List<Tok>> cursorDefs = new Dictionary<string, List<Tok>>(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, Queue<object[]>> cursors = new Dictionary<string, Queue<object[]>>(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, bool> bigIdent = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, KeyValuePair<int, List<string[]>>> colCache = new Dictionary<string, KeyValuePair<int, List<string[]>>>(StringComparer.OrdinalIgnoreCase);

	static Session() { SqliteFunction.RegisterFunction(typeof(VarGetFn)); SqliteFunction.RegisterFunction(typeof(VarSetFn)); }
	public Session(string dbName, ISink sink) : this(dbName, EnsureDb(dbName), sink) { }
	Session(string dbName, string path, ISink sink) { Sink = sink; initialDb = dbName; Open(dbName, path); }

	public string SqliteVersion => Marshal.PtrToStringAnsi(L.sqlite3_libversion());
	public object VarGet(string name) => GetVar(setScope, name).Value;
	public void VarSet(string name, string op, object v) => Assign(setScope, name, op, v);
	public static void Fail(Exception e) { var s = Cur; if (s != null && s.pending == null) s.pending = e; }
	public static SqlErr Syntax(Tok t) => new SqlErr(102, t == null ? "Incorrect syntax near the end of the batch." : "Incorrect syntax near " + (Tr.Reserved(t) ? "the keyword '" + t.S : "'" + t) + "'.", 15);
	public static int ObjHash(string name)
	{
		uint h = 2166136261;
		foreach (char c in (name ?? "").ToLowerInvariant()) { h ^= c; h *= 16777619; }
		return (int)(h & 0x3FFFFFFF) + 1000;
	}
	static string FileOf(string name) => Path.Combine(Program.DataDir, Regex.Replace(name.ToLowerInvariant(), @"[^a-z0-9_.\-]", "_") + ".sqlite");
	static string Unq(string mapped) { int d = mapped.LastIndexOf("].["); return (d >= 0 ? mapped.Substring(d + 2) : mapped).Trim('[', ']'); }
	static string Pre(string mapped) { int d = mapped.LastIndexOf("].["); return d >= 0 ? mapped.Substring(0, d + 1) + "." : ""; }
	string DbPre(string db) { if (db == null || db.Equals(Db, OIC)) return ""; Attach(db); return Tr.Q(db.ToLowerInvariant()) + "."; }
	public static List<string> SplitName(string name) { var tr = new Tr(null, null, Lex.Scan(name ?? "")); var p = tr.Name(); tr.Done(); return p; }

	/// <summary>Makes sure the database file exists; a new --catalog database is loaded from the *.sql files of --db.</summary>
	public static string EnsureDb(string name)
	{
		string path = FileOf(name);
		lock (DbLock)
		{
			if (File.Exists(path)) return path;
			var prev = Cur;
			using (var s = new Session(name, path, new NullSink()))
			{
				Cur = s;
				s.Exec("PRAGMA journal_mode=WAL");
				s.Exec("CREATE TABLE IF NOT EXISTS __standin_objects (name TEXT COLLATE NOCASE PRIMARY KEY, type TEXT, definition TEXT, created TEXT)");
				s.Exec("CREATE TABLE IF NOT EXISTS __standin_identity (tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, decl TEXT, PRIMARY KEY (tbl, col))");
				if (name.Equals(Program.Catalog, OIC) && Program.DbDir != null && Directory.Exists(Program.DbDir)) s.LoadScripts(Program.DbDir);
			}
			Cur = prev;
		}
		return path;
	}

	void LoadScripts(string dir)
	{
		foreach (var f in Directory.GetFiles(dir, "*.sql").OrderBy(Path.GetFileName, StringComparer.Ordinal))
		{
			var lines = File.ReadAllLines(f); var sb = new StringBuilder(); int start = 1;
			for (int k = 0; k <= lines.Length; k++)
			{
				if (k < lines.Length && !Regex.IsMatch(lines[k], @"^\s*GO\s*$", RegexOptions.IgnoreCase)) { sb.AppendLine(lines[k]); continue; }
				string batch = sb.ToString(); sb.Clear();
				if (batch.Trim().Length > 0)
					try { ExecBatch(batch); }
					catch (Exception e)
					{
						Console.Error.WriteLine("SqlServerStandIn: " + Path.GetFileName(f) + " (batch at line " + start + ") failed: " + (e is SqlErr se ? "Msg " + se.Num + ", line " + se.Line + ": " + se.Message : e.ToString()) + "\n" + batch);
						if (TranCount > 0) try { Rollback(null); } catch { }
					}
				start = k + 2;
			}
		}
	}

	void Open(string name, string path)
	{
		conn?.Dispose();
		conn = new SqliteConnection("Data Source=" + path + ";Version=3;Pooling=False");
		conn.Open();
		var s3 = typeof(SqliteConnection).GetField("_sql", NP).GetValue(conn); var h = s3.GetType().GetField("_sql", NP).GetValue(s3);
		db = (IntPtr)h.GetType().GetField("handle", NP).GetValue(h);
		L.sqlite3_busy_timeout(db, 30000);
		attached.Clear(); Db = name;
	}

	public void Close() => Dispose();
	public void Dispose() { EndTran(); conn?.Dispose(); conn = null; }
	void EndTran() { try { if (TranCount > 0 || L.sqlite3_get_autocommit(db) == 0) Exec("ROLLBACK"); } catch { } TranCount = 0; savepoints.Clear(); }

	/// <summary>sp_reset_connection: back to the login's database, no temp tables, no open transaction.</summary>
	public void Reset()
	{
		EndTran(); NoCount = false; cursors.Clear(); cursorDefs.Clear(); Caught.Clear();
		if (!Db.Equals(initialDb, OIC)) Open(initialDb, EnsureDb(initialDb));
		else foreach (var r in Exec("SELECT name FROM temp.sqlite_master WHERE type = 'table'").Rows) Exec("DROP TABLE temp." + Tr.Q((string)r[0]));
	}

	public void Attach(string name)
	{
		if (name.Equals(Db, OIC) || attached.Contains(name)) return;
		if (name.Equals("main", OIC) || name.Equals("temp", OIC)) throw new SqlErr(911, "Database '" + name + "' does not exist.");
		if (TranCount > 0) throw new SqlErr(50000, "SqlServerStandIn cannot reach database '" + name + "' for the first time inside a transaction.");
		Exec("ATTACH DATABASE " + Tr.Lit(EnsureDb(name)) + " AS " + Tr.Q(name.ToLowerInvariant()));
		attached.Add(name);
	}

	// ---------------- running SQLite ----------------
	Raw Exec(string sql, params object[] args) => Run(sql, (n, k) => k <= args.Length ? args[k - 1] : null);
	Raw Run(string sql, Scope sc, Dictionary<string, string> map, bool atomic = false)
	{
		if (!atomic) return Run(sql, (n, k) => Lookup(sc, map, n));
		// a statement that changes rows runs in a savepoint, so that an error in a function undoes all of it
		Exec("SAVEPOINT __stmt");
		try { var r = Run(sql, (n, k) => Lookup(sc, map, n)); Exec("RELEASE __stmt"); return r; }
		catch { try { Exec("ROLLBACK TO __stmt"); Exec("RELEASE __stmt"); } catch { } throw; }
	}

	object Lookup(Scope sc, Dictionary<string, string> map, string pname)
	{
		string v = map != null && map.TryGetValue(pname, out var m) ? m : pname;
		switch (v.ToUpperInvariant())
		{
			case "@@ROWCOUNT": return RowCount;
			case "@@ERROR": return Caught.Count > 0 ? (long)Caught.Peek().Num : 0L;
			case "@@TRANCOUNT": return (long)TranCount;
			case "@@FETCH_STATUS": return (long)FetchStatus;
			case "@@NESTLEVEL": return (long)(sc?.Nest ?? 0);
		}
		return sc != null && sc.Vars.TryGetValue(v, out var x) ? x.Value : null;
	}

	Raw Run(string sql, Func<string, int, object> bind)
	{
		if (conn == null) throw new SqlErr(50000, "The connection is closed.");
		var r = new Raw(); var saved = pending; pending = null;
		IntPtr buf = Marshal.StringToHGlobalUni(sql), cur = buf;
		try
		{
			while (true)
			{
				if (L.sqlite3_prepare16_v2(db, cur, -1, out var st, out var tail) != 0) throw Map(L.Str(L.sqlite3_errmsg16(db)));
				if (st == IntPtr.Zero) break;
				try
				{
					for (int k = 1, np = L.sqlite3_bind_parameter_count(st); k <= np; k++)
						switch (Conv.Native(bind(Marshal.PtrToStringAnsi(L.sqlite3_bind_parameter_name(st, k)) ?? "", k)))
						{
							case null: L.sqlite3_bind_null(st, k); break;
							case long l: L.sqlite3_bind_int64(st, k, l); break;
							case double d: L.sqlite3_bind_double(st, k, d); break;
							case byte[] b: L.sqlite3_bind_blob(st, k, b, b.Length, new IntPtr(-1)); break;
							case string s: L.sqlite3_bind_text16(st, k, s, s.Length * 2, new IntPtr(-1)); break;
						}
					int nc = L.sqlite3_column_count(st), before = L.sqlite3_total_changes(db), rc;
					var rows = new List<object[]>();
					while ((rc = L.sqlite3_step(st)) == 100 && pending == null)
					{
						var row = new object[nc];
						for (int c = 0; c < nc; c++) row[c] = Val(st, c);
						rows.Add(row);
					}
					if (pending != null) { var e = pending; pending = null; throw e is SqlErr ? e : new SqlErr(50000, e.Message); }
					if (rc != 101) throw Map(L.Str(L.sqlite3_errmsg16(db)));
					r.Changes += L.sqlite3_total_changes(db) - before;
					if (nc > 0)
					{
						r.Rows = rows; r.Names = new string[nc]; r.Decl = new string[nc]; r.Tab = new string[nc]; r.Col = new string[nc];
						for (int c = 0; c < nc; c++)
						{
							r.Names[c] = L.Str(L.sqlite3_column_name16(st, c)); r.Decl[c] = L.Str(L.sqlite3_column_decltype16(st, c));
							r.Tab[c] = L.Str(L.sqlite3_column_table_name16(st, c)); r.Col[c] = L.Str(L.sqlite3_column_origin_name16(st, c));
						}
					}
				}
				finally { L.sqlite3_finalize(st); }
				cur = tail;
				if (tail == IntPtr.Zero || Marshal.ReadInt16(tail) == 0) break;
			}
		}
		finally { Marshal.FreeHGlobal(buf); if (pending == null) pending = saved; }
		return r;
	}

	static object Val(IntPtr st, int c)
	{
		switch (L.sqlite3_column_type(st, c))
		{
			case 1: return L.sqlite3_column_int64(st, c);
			case 2: return L.sqlite3_column_double(st, c);
			case 3: return Marshal.PtrToStringUni(L.sqlite3_column_text16(st, c), L.sqlite3_column_bytes16(st, c) / 2);
			case 4: { var b = new byte[L.sqlite3_column_bytes(st, c)]; if (b.Length > 0) Marshal.Copy(L.sqlite3_column_blob(st, c), b, 0, b.Length); return b; }
		}
		return null;
	}

	// SQLite error message → SQL Server error number and message ($1, $2: groups; $L1: last part of group 1)
	static readonly string[][] Errs = {
		new[] { "^no such table: (.*)$", "208", "Invalid object name '$L1'." },
		new[] { "^no such column: (.*)$", "207", "Invalid column name '$L1'." },
		new[] { "^table .* has no column named (.*)$", "207", "Invalid column name '$1'." },
		new[] { "^near \"(.*)\": syntax error$", "102", "Incorrect syntax near '$1'." },
		new[] { @"^UNIQUE constraint failed: ([^.,]+)\.", "2627", "Violation of PRIMARY KEY or UNIQUE KEY constraint on '$1'. Cannot insert duplicate key in object 'dbo.$1'." },
		new[] { @"^NOT NULL constraint failed: ([^.]+)\.(.*)$", "515", "Cannot insert the value NULL into column '$2', table '$1'; column does not allow nulls. INSERT fails." },
		new[] { "^(?:table|view|index) (.*) already exists$", "2714", "There is already an object named '$L1' in the database." },
		new[] { "^no such function: (.*)$", "195", "'$1' is not a recognized built-in function name." },
		new[] { "^ambiguous column name: (.*)$", "209", "Ambiguous column name '$L1'." },
		new[] { "database (?:table )?is locked", "1222", "Lock request time out period exceeded." },
		new[] { "integer overflow", "8115", "Arithmetic overflow error converting expression to data type bigint." },
	};
	static SqlErr Map(string m)
	{
		m = m ?? "unknown error";
		foreach (var e in Errs)
		{
			var x = Regex.Match(m, e[0]);
			if (!x.Success) continue;
			string g1 = x.Groups[1].Value.Trim(), last = g1.Substring(g1.LastIndexOf('.') + 1).Trim('[', ']', '"');
			return new SqlErr(int.Parse(e[1]), e[2].Replace("$L1", last).Replace("$1", g1).Replace("$2", x.Groups[2].Value), e[1] == "102" ? 15 : 16);
		}
		return new SqlErr(50000, "SqlServerStandIn (SQLite): " + m);
	}

	// ---------------- result shaping ----------------
	static readonly Regex FullDt = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}$", RegexOptions.Compiled);

	/// <summary>Result column types: declared column type, else the expression's type hint, else the values; values made canonical.</summary>
	ResultSet Shape(Raw r, List<Item> items, List<JoinPart> parts = null)
	{
		var rs = new ResultSet(); int n = r.Names.Length, stars = items?.Count(x => x.Star) ?? 0;
		bool align = items != null && (stars == 0 ? items.Count == n : stars == 1 && items.Count - 1 <= n);
		int starAt = align && stars == 1 ? items.FindIndex(x => x.Star) : -1, starLen = n - (items?.Count ?? 0) + 1;
		for (int c = 0; c < n; c++)
		{
			int k = !align ? -1 : starAt < 0 || c < starAt ? c : c < starAt + starLen ? -1 : c - starLen + 1;
			Item it = k >= 0 ? items[k] : null;
			string decl = r.Decl[c];
			TType ty = decl != null ? TType.FromDecl(decl, decl.Equals("INTEGER", OIC) && IsBigIdentity(r.Tab[c], r.Col[c])) : null;
			if (ty == null && it?.Hint != null) ty = TType.FromDecl(it.Hint.StartsWith("@col:") ? ColDecl(parts, it.Hint) : it.Hint);
			ty = ty ?? Infer(r.Rows, c);
			int max = 0;
			foreach (var row in r.Rows)
			{
				var v = row[c] = ty.Canon(row[c]);
				max = Math.Max(max, v is string s ? s.Length : v is byte[] b ? b.Length : 0);
			}
			if (ty.IsChar && !ty.Plp && max * 2 > ty.Len) ty = TType.NVar(max);
			else if (ty.IsVar && !ty.IsChar && !ty.Plp && max > ty.Len) ty = new TType(ty.T, max > 8000 ? 0xFFFF : max);
			rs.Names.Add((it != null ? it.Name : r.Names[c]) ?? ""); rs.Types.Add(ty);
		}
		rs.Rows = r.Rows;
		return rs;
	}

	static TType Infer(List<object[]> rows, int c)
	{
		bool l = false, d = false, s = false, b = false, dt = true, small = true; int max = 1;
		foreach (var row in rows)
			switch (row[c])
			{
				case null: break;
				case long x: l = true; small &= x >= int.MinValue && x <= int.MaxValue; break;
				case double _: d = true; break;
				case string x: s = true; dt &= FullDt.IsMatch(x); max = Math.Max(max, x.Length); break;
				default: b = true; break;
			}
		if (s) return dt && !l && !d && !b ? new TType(0x6F, 8) : TType.NVar(max > 4000 ? -1 : 4000);
		return b ? new TType(0xA5, 0xFFFF) : d ? new TType(0x6D, 8) : TType.Int(small ? 4 : 8);
	}

	/// <summary>Declared type of the column that hint "@col:qualifier:name" names, looked up in the FROM list's tables.</summary>
	internal string ColDecl(List<JoinPart> parts, string hint)
	{
		var h = hint.Split(':');
		foreach (var p in parts ?? new List<JoinPart>())
			if (p.Real != null && (h[1] == "" || h[1].Equals(p.Alias, OIC)))
			{
				var c = Columns(p.Real)?.FirstOrDefault(x => x[0].Equals(h[2], OIC));
				if (c != null) return c[1];
			}
		return null;
	}

	bool IsBigIdentity(string tab, string col)
	{
		if (tab == null || col == null) return false;
		if (bigIdent.TryGetValue(tab + "." + col, out var big)) return big;
		try { big = Exec("SELECT 1 FROM __standin_identity WHERE tbl = ? AND col = ? AND decl = 'bigint'", tab, col).Rows.Count > 0; } catch (SqlErr) { }
		return bigIdent[tab + "." + col] = big;
	}

	/// <summary>DB_NAME(id): the name in the database's sys.databases table (sys_databases) that a test made; else null.</summary>
	public object DbName(long id)
	{
		try { var r = Exec("SELECT name FROM sys_databases WHERE database_id = ?", id); return r.Rows.Count > 0 ? r.Rows[0][0] : null; }
		catch (SqlErr) { return null; }
	}

	/// <summary>Columns of a table (name, declared type, "1" for an identity column); null when it is not a table.</summary>
	public List<string[]> Columns(string mapped)
	{
		int v = ddlVersion; string pre = Pre(mapped); List<string[]> l = null;
		if (colCache.TryGetValue(mapped, out var kv) && kv.Key == v) return kv.Value;
		try
		{
			var r = pre != "" ? Exec("SELECT name, type, pk FROM pragma_table_info(?, ?)", Unq(mapped), Unq(pre.TrimEnd('.'))) : Exec("SELECT name, type, pk FROM pragma_table_info(?)", Unq(mapped));
			if (r.Rows.Count > 0 && Exec("SELECT 1 FROM " + (mapped.StartsWith("[#") || mapped.StartsWith("[@") ? "temp." : pre) + "sqlite_master WHERE type = 'table' AND name = ?", Unq(mapped)).Rows.Count > 0)
				l = r.Rows.Select(x => new[] { (string)x[0], x[1] as string ?? "", (x[1] as string) == "INTEGER" && x[2] is long pk && pk == 1 ? "1" : "" }).ToList();
		}
		catch (SqlErr) { }
		colCache[mapped] = new KeyValuePair<int, List<string[]>>(v, l);
		return l;
	}

	// ---------------- variables ----------------
	public Var GetVar(Scope sc, string name) => sc != null && sc.Vars.TryGetValue(name, out var v) ? v : throw new SqlErr(137, "Must declare the scalar variable \"" + name + "\".");
	public string TableVar(Scope sc, string name) => sc != null && sc.Vars.TryGetValue(name, out var v) && v.Table != null ? v.Table : throw new SqlErr(1087, "Must declare the table variable \"" + name + "\".");
	void Declare(Scope sc, string name, Var v)
	{
		if (sc.Vars.ContainsKey(name)) throw new SqlErr(134, "The variable name '" + name + "' has already been declared. Variable names must be unique within a query batch or stored procedure.", 15);
		sc.Vars[name] = v;
	}
	void Assign(Scope sc, string name, string op, object value)
	{
		var v = GetVar(sc, name);
		if (v.Table != null) throw new SqlErr(137, "Must declare the scalar variable \"" + name + "\".");
		if (op != null && op != "=") value = op[0] == '+' || op[0] == '-' ? Functions.Arith(v.Value, value, op[0] == '+') : Exec("SELECT ? " + op[0] + " ?", v.Value, value).Rows[0][0];
		v.Value = Conv.To(v.Type, Conv.Native(value), 0, false, false);
	}
	/// <summary>Evaluates the expression at the translator's position.</summary>
	object Eval(Tr tr, Scope sc) { var e = tr.Expr(); var r = Run("SELECT " + e.S, sc, tr.Params); return r.Rows.Count > 0 ? r.Rows[0][0] : null; }
	bool Cond(List<Tok> toks, Scope sc)
	{
		var tr = new Tr(this, sc, toks); var e = tr.Expr(); tr.Done();
		return Run("SELECT CASE WHEN " + e.S + " THEN 1 ELSE 0 END", sc, tr.Params).Rows.FirstOrDefault()?[0] is long l && l == 1;
	}

	// ---------------- batches and statements ----------------
	public void ExecBatch(string sql) => ExecText(sql, new Scope());
	void ExecText(string sql, Scope sc)
	{
		var node = Parser.Batch(Lex.Scan(sql), sql);
		try { Run(node, sc); } catch (ReturnEx) { } finally { Cleanup(sc); }
	}
	void Cleanup(Scope sc)
	{
		foreach (var t in sc.Temp) try { Exec("DROP TABLE IF EXISTS temp." + Tr.Q(t)); } catch { }
		sc.Temp.Clear();
	}

	void Run(Node n, Scope sc)
	{
		switch (n)
		{
			case BlockN b: foreach (var x in b.L) Run(x, sc); break;
			case IfN f: if (Cond(f.Cond, sc)) Run(f.Then, sc); else if (f.Else != null) Run(f.Else, sc); break;
			case WhileN w:
				while (Cond(w.Cond, sc))
					try { Run(w.Body, sc); } catch (BreakEx be) { if (!be.Cont) break; }
				break;
			case TryN t:
				try { Run(t.Try, sc); }
				catch (SqlErr e) { Caught.Push(e); try { Run(t.Catch, sc); } finally { Caught.Pop(); } }
				break;
			case StmtN s:
				try { Stmt(s, sc); }
				catch (SqlErr e) { if (e.Line == 0) { e.Line = s.Line; if (e.Proc == "") e.Proc = sc.Proc; } throw; }
				break;
		}
	}

	void Stmt(StmtN n, Scope sc)
	{
		var t = n.T; var k = t[0]; var tr = new Tr(this, sc, t, 1);
		string w = k.K == 'w' && !k.Q ? k.U : k.O("(") ? "SELECT" : "";
		bool bare = t.Count == 1 || t[1].O(";");
		switch (w)
		{
			case "WITH":
				int d = 0; string main = null;
				for (int j = 1; j < t.Count && main == null; j++) { if (t[j].O("(")) d++; else if (t[j].O(")")) d--; else if (d == 0 && Regex.IsMatch(t[j].U ?? "", "^(INSERT|UPDATE|DELETE|SELECT)$") && !t[j].Q) main = t[j].U; }
				if (main != null && main != "SELECT") { Dml(t, sc, main); return; }
				Select(t, sc); return;
			case "SELECT": Select(t, sc); return;
			case "INSERT": case "UPDATE": case "DELETE": Dml(t, sc, w); return;
			case "DECLARE": DeclareStmt(t, sc); return;
			case "SET": SetStmt(t, sc); return;
			case "EXEC": case "EXECUTE": ExecStmt(t, sc); return;
			case "RETURN": { object v = bare ? null : Eval(tr, sc); if (!bare) tr.Done(); throw new ReturnEx(v); }
			case "PRINT": { var v = Eval(tr, sc); tr.Done(); Sink.Info(0, Conv.ToStr(v) ?? "", 0); return; }
			case "RAISERROR": Raiserror(tr, sc); return;
			case "THROW":
				{
					if (bare) { if (Caught.Count == 0) throw new SqlErr(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block."); var c = Caught.Peek(); throw new SqlErr(c.Num, c.Message, c.Cls, c.State); }
					var num = Eval(tr, sc); tr.ExpO(","); var msg = Eval(tr, sc); tr.ExpO(","); var st = Eval(tr, sc); tr.Done();
					throw new SqlErr((int)Conv.ToLong(num), Conv.ToStr(msg), 16, (int)Conv.ToLong(st));
				}
			case "USE":
				{
					string name = tr.Take(), old = Db; tr.Done();
					if (TranCount > 0) throw new SqlErr(50000, "SqlServerStandIn cannot change the database inside a transaction.");
					if (!name.Equals(Db, OIC)) { Open(name, EnsureDb(name)); Sink.DbChanged(name, old); }
					return;
				}
			case "CREATE": case "ALTER": case "DROP": case "TRUNCATE": Ddl(n, sc); return;
			case "BEGIN": BeginTran(); return;
			case "COMMIT": Commit(); return;
			case "ROLLBACK":
				var lt = t[t.Count - 1];
				Rollback(t.Count > 1 && (lt.K == 'w' || lt.K == 'v') && !Regex.IsMatch(lt.U ?? "", "^(TRAN|TRANSACTION|WORK)$") ? lt.S : null); return;
			case "SAVE": Save(t[t.Count - 1].S); return;
			case "BREAK": case "CONTINUE": throw new BreakEx { Cont = w == "CONTINUE" };
			case "OPEN": case "FETCH": case "CLOSE": case "DEALLOCATE": Cursor(t, sc, w); return;
			case "GRANT": case "DENY": case "REVOKE": case "CHECKPOINT": return;
			case "MERGE": case "DBCC": case "GOTO": case "WAITFOR": throw Tr.Unsup(w);
		}
		throw Syntax(k);
	}

	void Select(List<Tok> t, Scope sc)
	{
		var tr = new Tr(this, sc, t); string sql = tr.Query(true); tr.Done();
		if (tr.Into != null)
		{
			// SELECT ... INTO: a table with the declared types of the query's columns
			var ri = Run(sql + " LIMIT 0", sc, tr.Params);
			var cols = ri.Names.Select((nm, c) =>
			{
				var h = tr.Items.Count == ri.Names.Length ? tr.Items[c].Hint : null;
				string decl = ri.Decl[c] ?? (h != null && TType.FromDecl(h) != null ? h.Replace("(max)", "(-1)") : "");
				return Tr.Q(nm) + " " + decl + (Regex.IsMatch(decl, "char|text", RegexOptions.IgnoreCase) ? " COLLATE NOCASE" : "");
			});
			Exec("CREATE " + (tr.Into.StartsWith("[#") ? "TEMP " : "") + "TABLE " + tr.Into + " (" + string.Join(", ", cols) + ")");
			var ins = Run("INSERT INTO " + tr.Into + " " + sql, sc, tr.Params, true);
			RowCount = ins.Changes; Sink.Done(ins.Changes, 0xC3, sc.InProc, !NoCount);
			return;
		}
		if (tr.VarMode != null)
		{
			var keep = setScope; setScope = sc;
			try { RowCount = Run(sql, sc, tr.Params).Rows.Count; } finally { setScope = keep; }
			return;
		}
		if (tr.Items.Any(x => x.Var != null))
		{
			if (tr.Items.Any(x => x.Var == null)) throw new SqlErr(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
			var raw = Run(sql, sc, tr.Params);
			foreach (var row in raw.Rows) for (int c = 0; c < tr.Items.Count; c++) Assign(sc, tr.Items[c].Var, tr.Items[c].Op, row[c]);
			RowCount = raw.Rows.Count;
			return;
		}
		var rs = Shape(Run(sql, sc, tr.Params), tr.Items, tr.TopParts);
		RowCount = rs.Rows.Count;
		Sink.Rows(rs, sc.InProc, !NoCount);
	}

	void Dml(List<Tok> t, Scope sc, string w)
	{
		var tr = new Tr(this, sc, t);
		string with = tr.Is("WITH") ? tr.With() : "", sql = w == "INSERT" ? tr.Insert() : w == "UPDATE" ? tr.Update() : tr.Delete();
		int cmd = w == "INSERT" ? 0xC3 : w == "UPDATE" ? 0xC5 : 0xC4;
		tr.Done();
		if (with != "" && sql.StartsWith("WITH ")) { sql = with.TrimEnd() + ", " + sql.Substring(5); with = ""; }
		long n = Run(with + sql, sc, tr.Params, true).Changes;
		RowCount = n; Sink.Done(n, cmd, sc.InProc, !NoCount);
	}

	void DeclareStmt(List<Tok> t, Scope sc)
	{
		var tr = new Tr(this, sc, t, 1);
		do
		{
			if (tr.P.K == 'w' && tr.N().W("CURSOR"))
			{
				string cn = tr.Take();
				while (!tr.Is("FOR") && !tr.AtEnd) tr.i++;
				tr.Exp("FOR"); cursorDefs[cn] = t.GetRange(tr.i, t.Count - tr.i);
				return;
			}
			if (tr.P.K != 'v') throw tr.Err();
			string name = tr.Take(); tr.Acc("AS");
			if (tr.Acc("TABLE")) { DeclareTable(sc, name, tr, null); continue; }
			string type = tr.TypeName();
			var tt = TableType(type);
			if (tt != null) { DeclareTable(sc, name, new Tr(this, sc, tt.Body), tt.Name); continue; }
			object v = tr.AccO("=") ? Eval(tr, sc) : null;
			Declare(sc, name, new Var { Type = type, Value = Conv.To(type, v, 0, false, false) });
		} while (tr.AccO(","));
		tr.Done();
	}

	/// <summary>The table type a type name names (null for a scalar type).</summary>
	Module TableType(string type)
	{
		if (TType.FromDecl(type) != null || Regex.IsMatch(type, "^(money|smallmoney|sql_variant)")) return null;
		var tt = GetModule(null, Regex.Replace(type, @"\(.*", ""));
		return tt != null && tt.Kind == "TT" ? tt : throw new SqlErr(2715, "Cannot find data type " + type + ".");
	}

	void DeclareTable(Scope sc, string name, Tr tr, string typeName)
	{
		string tn = "@" + name.TrimStart('@') + "#" + Spid + "_" + (++tempSeq);
		Exec("CREATE TEMP TABLE " + Tr.Q(tn) + " " + tr.TableBody(Tr.Q(tn), null, null));
		Declare(sc, name, new Var { Table = tn, Type = typeName ?? "table" });
		sc.Temp.Add(tn);
	}

	void SetStmt(List<Tok> t, Scope sc)
	{
		if (t.Count > 2 && t[1].K == 'v')
		{
			if (!(t[2].K == 'o' && t[2].S.EndsWith("="))) throw Syntax(t[2]);
			if (t.Count > 3 && t[3].W("CURSOR")) throw Tr.Unsup("cursor variables");
			var tr = new Tr(this, sc, t, 3); var v = Eval(tr, sc); tr.Done();
			Assign(sc, t[1].S, t[2].S, v);
		}
		else if (t.Count > 2 && t[1].W("NOCOUNT")) NoCount = t[2].W("ON");
		// other SET options (ANSI_NULLS, XACT_ABORT, IDENTITY_INSERT, TRANSACTION ISOLATION LEVEL, DATEFORMAT, ...) have no effect here
	}

	void Raiserror(Tr tr, Scope sc)
	{
		bool paren = tr.AccO("(");
		var a = new List<object> { Eval(tr, sc) };
		while (tr.AccO(",")) a.Add(Eval(tr, sc));
		if (paren) tr.ExpO(")");
		if (a.Count < 3) throw Syntax(tr.P);
		int k = 3, num = a[0] is long id ? (int)id : 50000, sev = (int)Conv.ToLong(a[1]);
		string msg = a[0] is long ? "Error " + num + "." : Regex.Replace(Conv.ToStr(a[0]) ?? "", @"%%|%[-+ 0#]*(\d+)?(?:\.\d+)?(?:h|l|I64)?([sdiuxX])", m =>
			m.Value == "%%" ? "%" : (Conv.ToStr(k < a.Count ? a[k++] : null) ?? "(null)").PadLeft(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0));
		if (sev <= 10) Sink.Info(num, msg, sev); else throw new SqlErr(num, msg, sev, (int)Conv.ToLong(a[2]));
	}

	void Cursor(List<Tok> t, Scope sc, string w)
	{
		int p = t.FindIndex(x => x.W("FROM")) + 1;
		if (w != "FETCH" || p == 0) p = t.Count > 1 && t[1].W("GLOBAL") ? 2 : 1;
		if (p >= t.Count) throw Syntax(t[t.Count - 1]);
		string name = t[p].S;
		if (w == "OPEN")
		{
			if (!cursorDefs.TryGetValue(name, out var q)) throw new SqlErr(16916, "A cursor with the name '" + name + "' does not exist.");
			var tr = new Tr(this, sc, q); var sql = tr.Query(true); tr.Done();
			cursors[name] = new Queue<object[]>(Run(sql, sc, tr.Params).Rows);
		}
		else if (w == "FETCH")
		{
			if (!cursors.TryGetValue(name, out var rows)) throw new SqlErr(16917, "Cursor is not open.");
			FetchStatus = rows.Count == 0 ? -1 : 0;
			if (rows.Count == 0) return;
			var row = rows.Dequeue(); var vars = t.Skip(p + 1).Where(x => x.K == 'v').ToList();
			for (int c = 0; c < vars.Count && c < row.Length; c++) Assign(sc, vars[c].S, "=", row[c]);
		}
		else { cursors.Remove(name); if (w == "DEALLOCATE") cursorDefs.Remove(name); }
	}

	// ---------------- transactions ----------------
	public void BeginTran()
	{
		if (TranCount > 0 && L.sqlite3_get_autocommit(db) != 0) { TranCount = 0; savepoints.Clear(); }
		if (TranCount++ == 0) Exec("BEGIN IMMEDIATE");
	}
	public void Commit()
	{
		if (TranCount == 0) throw new SqlErr(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
		if (--TranCount == 0) { savepoints.Clear(); if (L.sqlite3_get_autocommit(db) == 0) Exec("COMMIT"); }
	}
	public void Rollback(string name)
	{
		if (TranCount == 0) throw new SqlErr(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
		if (name != null && savepoints.Contains(name, StringComparer.OrdinalIgnoreCase)) Exec("ROLLBACK TO " + Tr.Q(name)); else EndTran();
	}
	public void Save(string name)
	{
		if (TranCount == 0) throw new SqlErr(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
		Exec("SAVEPOINT " + Tr.Q(name)); savepoints.Add(name);
	}
}

sealed partial class Session
{
	// ---------------- DDL ----------------
	void Ddl(StmtN n, Scope sc)
	{
		var t = n.T; var tr = new Tr(this, sc, t, 1); string verb = t[0].U;
		System.Threading.Interlocked.Increment(ref ddlVersion); bigIdent.Clear();
		if (verb == "TRUNCATE")
		{
			tr.Exp("TABLE"); string tb = tr.TableName(); tr.Done();
			Exec("DELETE FROM " + tb);
			try { Exec("DELETE FROM " + Pre(tb) + "sqlite_sequence WHERE name = ?", Unq(tb)); } catch (SqlErr) { }
			return;
		}
		bool orAlter = verb == "CREATE" && tr.Acc("OR") && tr.Acc("ALTER"), uq = tr.Acc("UNIQUE");
		if (!tr.Acc("CLUSTERED")) tr.Acc("NONCLUSTERED");
		string what = tr.Take().ToUpperInvariant(), kind = what == "PROC" ? "procedure" : what.ToLowerInvariant();
		bool ifEx = verb == "DROP" && tr.Is("IF") && tr.N().W("EXISTS") && (tr.i += 2) > 0;
		if (verb == "DROP" && Regex.IsMatch(what, "^(TABLE|VIEW|PROC|PROCEDURE|FUNCTION|TYPE)$"))
		{
			do
			{
				var parts = tr.Name(); string pre = DbPre(parts.Count >= 3 ? parts[parts.Count - 3] : null), nm = parts[parts.Count - 1];
				bool gone;
				if (what == "TABLE" || what == "VIEW")
				{
					string tb = tr.MapTable(parts); nm = Unq(tb);
					gone = Exec("SELECT 1 FROM " + (nm.StartsWith("#") ? "temp." : Pre(tb)) + "sqlite_master WHERE type = ? AND name = ?", kind, nm).Rows.Count > 0;
					if (gone) { Exec("DROP " + what + " " + tb); try { Exec("DELETE FROM " + Pre(tb) + "__standin_identity WHERE tbl = ?", nm); } catch (SqlErr) { } }
				}
				else gone = Exec("DELETE FROM " + pre + "__standin_objects WHERE name = ?", nm).Changes > 0;
				if (!gone && !ifEx) throw new SqlErr(3701, "Cannot drop the " + kind + " '" + nm + "', because it does not exist or you do not have permission.", 11);
			} while (tr.AccO(","));
			tr.Done(); return;
		}
		switch (what)
		{
			case "TABLE" when verb == "CREATE":
				{
					string name = tr.TableName(); bool temp = name.StartsWith("[#");
					var extra = new List<string>(); var idents = new List<string>();
					string body = tr.TableBody(name, extra, idents); tr.Done();
					Exec("CREATE " + (temp ? "TEMP " : "") + "TABLE " + name + " " + body);
					if (!temp) foreach (var id in idents) { var p = id.Split('\u0001'); Exec("INSERT OR REPLACE INTO " + Pre(name) + "__standin_identity VALUES (?, ?, ?)", Unq(name), p[0], p[1]); }
					foreach (var x in extra) Exec(x);
					return;
				}
			case "TABLE": AlterTable(tr); return;
			case "VIEW":
				{
					string name = tr.TableName(), cols = tr.P.O("(") ? " (" + string.Join(", ", tr.KeyCols().Select(Tr.Q)) + ")" : "";
					while (tr.Acc("WITH") || tr.AccO(",")) tr.i++;
					tr.Exp("AS"); string q = tr.Query(false);
					if (tr.Is("WITH") && tr.N().W("CHECK")) tr.i += 3;
					tr.Done();
					if (tr.Params.Count > 0) throw new SqlErr(4104, "A view cannot use variables or parameters.");
					if (verb == "ALTER" || orAlter) Exec("DROP VIEW IF EXISTS " + name);
					Exec("CREATE VIEW " + name + cols + " AS " + q);
					return;
				}
			case "PROC": case "PROCEDURE": case "FUNCTION": case "TYPE":
				{
					string def = n.Src.Substring(t[0].Pos).Trim();
					var m = ParseModule(def);
					var parts = tr.Name(); string db = parts.Count >= 3 ? parts[parts.Count - 3] : null, pre = DbPre(db);
					bool exists = GetModule(db, m.Name) != null || Exec("SELECT 1 FROM " + pre + "sqlite_master WHERE name = ?", m.Name).Rows.Count > 0;
					if (verb == "CREATE" && !orAlter && exists) throw new SqlErr(2714, "There is already an object named '" + m.Name + "' in the database.");
					if (verb == "ALTER" && !exists) throw new SqlErr(208, "Invalid object name '" + m.Name + "'.");
					Exec("INSERT OR REPLACE INTO " + pre + "__standin_objects (name, type, definition, created) VALUES (?, ?, ?, ?)", m.Name, m.Kind, def, Conv.Dt(DateTime.Now));
					return;
				}
			case "INDEX":
				{
					string ix = tr.Take();
					if (verb == "ALTER") return;
					if (verb == "DROP")
					{
						string tb = tr.Acc("ON") ? Unq(tr.TableName()) : tr.AccO(".") ? ix : "";
						if (tb == ix) ix = tr.Take();
						Exec("DROP INDEX IF EXISTS " + Tr.Q(tb + "__" + ix)); return;
					}
					tr.Exp("ON"); string target = tr.TableName(); var cols = tr.KeyCols();
					if (tr.Acc("INCLUDE")) tr.SkipParens();
					string where = tr.Acc("WHERE") ? " WHERE " + tr.Expr().S : "";
					if (tr.Acc("WITH")) tr.SkipParens();
					if (tr.Acc("ON")) tr.i++;
					tr.Done();
					Exec("CREATE " + (uq ? "UNIQUE " : "") + "INDEX " + Pre(target) + Tr.Q(Unq(target) + "__" + ix) + " ON " + Tr.Q(Unq(target)) + " (" + string.Join(", ", cols.Select(Tr.Q)) + ")" + where);
					return;
				}
			case "DATABASE" when verb == "CREATE":
				{
					string name = tr.Take();
					if (File.Exists(FileOf(name))) throw new SqlErr(1801, "Database '" + name + "' already exists. Choose a different database name.");
					EnsureDb(name); return;
				}
			case "SCHEMA": case "USER": case "LOGIN": case "ROLE": case "STATISTICS": return;
			case "TRIGGER": if (ifEx) return; break;
		}
		throw Tr.Unsup(verb + " " + what);
	}

	void AlterTable(Tr tr)
	{
		string name = tr.TableName();
		if (tr.Acc("WITH")) tr.i++;
		if (Regex.IsMatch(tr.P.U ?? "", "^(CHECK|NOCHECK|ENABLE|DISABLE|SET|REBUILD)$")) return;
		if (tr.Acc("ADD"))
		{
			if (Regex.IsMatch(tr.P.U ?? "", "^(CONSTRAINT|PRIMARY|UNIQUE|FOREIGN|CHECK|DEFAULT)$"))
			{
				string cn = tr.Acc("CONSTRAINT") ? tr.Take() : "key";
				if (tr.Acc("PRIMARY") || tr.Is("UNIQUE"))
				{
					tr.Acc("KEY"); tr.Acc("UNIQUE"); if (!tr.Acc("CLUSTERED")) tr.Acc("NONCLUSTERED");
					Exec("CREATE UNIQUE INDEX IF NOT EXISTS " + Pre(name) + Tr.Q(Unq(name) + "__" + cn) + " ON " + Tr.Q(Unq(name)) + " (" + string.Join(", ", tr.KeyCols().Select(Tr.Q)) + ")");
				}
				return; // DEFAULT, CHECK and FOREIGN KEY constraints added later are not kept
			}
			var toks = new List<Tok> { new Tok { K = 'o', S = "(" } }; toks.AddRange(tr.t.Skip(tr.i).Where(x => !x.O(";"))); toks.Add(new Tok { K = 'o', S = ")" });
			var sub = new Tr(this, null, toks); var cl = new List<string>(); var idents = new List<string>();
			sub.TableBody(name, null, idents, cl); sub.Done();
			if (idents.Count > 0) throw Tr.Unsup("adding an IDENTITY column to an existing table");
			foreach (var c in cl) Exec("ALTER TABLE " + name + " ADD COLUMN " + c);
			return;
		}
		if (tr.Acc("DROP") && !tr.Acc("CONSTRAINT"))
		{
			tr.Acc("COLUMN");
			bool ifEx = tr.Is("IF") && (tr.i += 2) > 0;
			do { string c = tr.Take(); try { Exec("ALTER TABLE " + name + " DROP COLUMN " + Tr.Q(c)); } catch (SqlErr) when (ifEx) { } } while (tr.AccO(","));
			return;
		}
		if (tr.i < tr.t.Count && !tr.t[tr.i - 1].W("CONSTRAINT")) throw Tr.Unsup("ALTER TABLE ... " + tr.P.S);
	}

	// ---------------- modules ----------------
	public Module GetModule(string db, string name)
	{
		if (name == null) return null;
		try { var r = Exec("SELECT definition FROM " + DbPre(db) + "__standin_objects WHERE name = ?", name); return r.Rows.Count == 0 ? null : ModCache.GetOrAdd((string)r.Rows[0][0], ParseModule); }
		catch (SqlErr) { return null; }
	}

	static Module ParseModule(string def)
	{
		var t = Lex.Scan(def); var tr = new Tr(null, null, t);
		if (!tr.Acc("CREATE")) tr.Exp("ALTER");
		if (tr.Acc("OR")) tr.Exp("ALTER");
		string kind = tr.Take().ToUpperInvariant();
		var parts = tr.Name(); var m = new Module { Name = parts[parts.Count - 1] };
		if (kind == "TYPE")
		{
			if (tr.Acc("FROM")) { m.Kind = "T"; m.Returns = tr.TypeName(); return m; }
			tr.Exp("AS"); tr.Exp("TABLE"); m.Kind = "TT";
			int st = tr.i; tr.SkipParens(); m.Body = t.GetRange(st, tr.i - st);
			return m;
		}
		if (kind != "PROC" && kind != "PROCEDURE" && kind != "FUNCTION") throw Tr.Unsup("CREATE " + kind);
		m.Kind = "P"; m.Params = Params(tr);
		if (kind == "FUNCTION")
		{
			tr.Exp("RETURNS");
			if (tr.Acc("TABLE"))
			{
				// inline table-valued function: keep the query's tokens
				m.Kind = "IF"; Options(tr); tr.Exp("AS"); tr.Exp("RETURN");
				int end = t.Count, st = tr.i, d = 0, k = st;
				while (end > st && t[end - 1].O(";")) end--;
				if (t[st].O("(")) { for (; k < end; k++) if (t[k].O("(")) d++; else if (t[k].O(")") && --d == 0) break; if (k == end - 1) { st++; end--; } }
				m.Body = t.GetRange(st, end - st);
				return m;
			}
			if (tr.P.K == 'v') { m.Kind = "TF"; return m; }
			m.Kind = "FN"; m.Returns = tr.TypeName();
		}
		Options(tr);
		if (!tr.Acc("AS") && kind != "FUNCTION") throw tr.Err();
		m.Body = t.GetRange(tr.i, t.Count - tr.i); m.Code = Parser.Batch(m.Body, def);
		return m;
	}

	static void Options(Tr tr)
	{
		if (tr.Acc("FOR")) tr.Exp("REPLICATION");
		if (tr.Acc("WITH")) do { if (tr.Acc("EXECUTE") || tr.Acc("EXEC")) tr.Exp("AS"); tr.i++; } while (tr.AccO(","));
		if (tr.Acc("FOR")) tr.Exp("REPLICATION");
	}

	static List<PDef> Params(Tr tr)
	{
		var l = new List<PDef>(); bool paren = tr.AccO("(");
		while (tr.P.K == 'v')
		{
			var p = new PDef { Name = tr.Take() }; tr.Acc("AS");
			p.Type = tr.TypeName(); tr.Acc("VARYING"); tr.Acc("NULL");
			if (tr.AccO("="))
			{
				int st = tr.i, d = 0;
				while (tr.i < tr.t.Count && !(d == 0 && (tr.P.O(",") || tr.P.O(")") || Regex.IsMatch(tr.P.K == 'w' && !tr.P.Q ? tr.P.U : "", "^(OUT|OUTPUT|READONLY|AS|WITH|RETURNS|FOR)$"))))
				{ if (tr.P.O("(")) d++; else if (tr.P.O(")")) d--; tr.i++; }
				p.Default = tr.t.GetRange(st, tr.i - st);
			}
			p.Out = tr.Acc("OUT") || tr.Acc("OUTPUT"); tr.Acc("READONLY");
			l.Add(p);
			if (!tr.AccO(",")) break;
		}
		if (paren) tr.ExpO(")");
		return l;
	}

	/// <summary>Binds arguments (by name or position) to a module's parameters in ps; returns argument → parameter index.</summary>
	int[] Bind(Module m, List<RpcParam> args, Scope ps)
	{
		var given = new object[m.Params.Count]; var has = new bool[m.Params.Count]; var map = new int[args.Count]; int pos = 0;
		for (int a = 0; a < args.Count; a++)
		{
			var x = args[a]; int k = string.IsNullOrEmpty(x.Name) ? pos++ : m.Params.FindIndex(p => p.Name.Equals(x.Name, OIC));
			if (k < 0) throw new SqlErr(8145, x.Name + " is not a parameter for procedure " + m.Name + ".");
			if (k >= m.Params.Count) throw new SqlErr(8144, "Procedure or function " + m.Name + " has too many arguments specified.");
			map[a] = k;
			if (x.Value != DefaultArg) { given[k] = x.Value; has[k] = true; }
		}
		for (int k = 0; k < m.Params.Count; k++)
		{
			var p = m.Params[k];
			var tt = given[k] is Tvp ? TableType(Regex.Replace(p.Type, @"^.*\.", "")) : TableType(p.Type);
			if (tt != null)
			{
				// table-valued parameter: a table variable filled with the rows sent
				DeclareTable(ps, p.Name, new Tr(this, ps, tt.Body), tt.Name);
				if (given[k] is Tvp tv)
					foreach (var row in tv.Rows)
					{
						var rs = new Scope();
						for (int c = 0; c < row.Length; c++) rs.Vars["@p" + c] = new Var { Value = Conv.Native(row[c]) };
						Run("INSERT INTO temp." + Tr.Q(ps.Vars[p.Name].Table) + " VALUES (" + string.Join(", ", rs.Vars.Keys) + ")", rs, null);
					}
				else if (has[k]) throw new SqlErr(206, "Operand type clash: " + Conv.ToStr(given[k]) + " is incompatible with " + p.Type);
				continue;
			}
			object v;
			if (has[k]) v = given[k];
			else if (p.Default != null) { var tr = new Tr(this, ps, p.Default); v = Eval(tr, ps); tr.Done(); }
			else throw new SqlErr(201, "Procedure or function '" + m.Name + "' expects parameter '" + p.Name + "', which was not supplied.");
			ps.Vars[p.Name] = new Var { Type = p.Type, Value = Conv.To(p.Type, Conv.Native(v), 0, false, false) };
		}
		return map;
	}

	/// <summary>Runs a module's body in a new scope; copies OUTPUT parameters back to the arguments; returns RETURN's value.</summary>
	int Call(Module m, List<RpcParam> args, Scope ps, Func<Scope, int> body)
	{
		var map = Bind(m, args, ps); int status;
		try { status = body(ps); }
		catch (SqlErr e) { if (e.Proc == "" && m.Kind == "P") e.Proc = m.Name; throw; }
		finally { Cleanup(ps); }
		for (int a = 0; a < args.Count; a++) if (args[a].ByRef && m.Params[map[a]].Out) args[a].Value = ps.Vars[m.Params[map[a]].Name].Value;
		return status;
	}

	int CallProc(List<string> parts, List<RpcParam> args, Scope caller)
	{
		string name = parts[parts.Count - 1];
		int nest = (caller?.Nest ?? 0) + 1;
		if (nest > 32) throw new SqlErr(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
		if (name.Equals("sp_executesql", OIC))
		{
			// sp_executesql @stmt [, @params, values...]
			if (args.Count == 0) throw new SqlErr(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
			bool defs = args.Count > 1 && (string.IsNullOrEmpty(args[1].Name) || args[1].Name.Equals("@params", OIC));
			var em = new Module { Name = name, Kind = "E" };
			if (defs && !string.IsNullOrWhiteSpace(Conv.ToStr(args[1].Value))) { var tr = new Tr(null, null, Lex.Scan(Conv.ToStr(args[1].Value))); em.Params = Params(tr); tr.Done(); }
			string stmt = Conv.ToStr(args[0].Value) ?? "";
			return Call(em, args.Skip(defs ? 2 : 1).ToList(), new Scope { InProc = caller?.InProc ?? false, Proc = caller?.Proc ?? "", Nest = nest }, ps => { ExecText(stmt, ps); return 0; });
		}
		var m = GetModule(parts.Count >= 3 ? parts[parts.Count - 3] : null, name);
		if (m == null || m.Kind != "P") throw new SqlErr(2812, "Could not find stored procedure '" + string.Join(".", parts.Where(x => x != null)) + "'.");
		return Call(m, args, new Scope { InProc = true, Proc = m.Name, Nest = nest }, ps =>
		{
			try { Run(m.Code, ps); return 0; } catch (ReturnEx r) { return r.Value == null ? 0 : (int)Conv.ToLong(r.Value); }
		});
	}

	void ExecStmt(List<Tok> t, Scope sc)
	{
		var tr = new Tr(this, sc, t, 1);
		if (tr.AccO("("))
		{
			var v = Eval(tr, sc); tr.ExpO(")"); tr.Done();
			ExecText(Conv.ToStr(v) ?? "", new Scope { InProc = sc.InProc, Proc = sc.Proc, Nest = sc.Nest + 1 });
			return;
		}
		string retVar = tr.P.K == 'v' && tr.N().O("=") ? tr.Take() : null;
		if (retVar != null) { tr.i++; GetVar(sc, retVar); }
		var parts = tr.P.K == 'v' ? SplitName(Conv.ToStr(GetVar(sc, tr.Take()).Value)) : tr.Name();
		var args = new List<RpcParam>(); var outVars = new List<string>();
		while (!tr.AtEnd && !tr.P.O(";"))
		{
			if (args.Count > 0) tr.ExpO(",");
			var a = new RpcParam(); string ov = null;
			if (tr.P.K == 'v' && tr.N().O("=")) { a.Name = tr.Take(); tr.i++; }
			var x = tr.P;
			if (tr.Acc("DEFAULT")) a.Value = DefaultArg;
			else if (x.K == 'v' && !x.S.StartsWith("@@") && (tr.N().W("OUTPUT") || tr.N().W("OUT"))) { ov = tr.Take(); a.Value = GetVar(sc, ov).Value; }
			else if (x.K == 'v' && sc.Vars.TryGetValue(x.S, out var tv) && tv.Table != null)
			{
				var tvp = new Tvp { TypeName = tv.Type }; tvp.Rows.AddRange(Exec("SELECT * FROM temp." + Tr.Q(tv.Table)).Rows); a.Value = tvp; tr.i++;
			}
			else if (x.K == 'w' && !x.Q && !tr.N().O("(") && !tr.N().O(".") && !Tr.Reserved(x)) a.Value = tr.Take(); // a bare word is a string
			else a.Value = Eval(tr, sc);
			if (tr.Acc("OUTPUT") || tr.Acc("OUT")) a.ByRef = ov != null ? true : throw new SqlErr(179, "Cannot use the OUTPUT option when passing a constant to a stored procedure.");
			args.Add(a); outVars.Add(ov);
		}
		int status = CallProc(parts, args, sc);
		for (int k = 0; k < args.Count; k++) if (outVars[k] != null) Assign(sc, outVars[k], "=", args[k].Value);
		if (retVar != null) Assign(sc, retVar, "=", (long)status);
	}

	/// <summary>An RPC request: sp_executesql, sp_prepare/sp_prepexec/sp_execute/sp_unprepare, or a stored procedure by name.</summary>
	public int Rpc(string name, List<RpcParam> pars)
	{
		var parts = SplitName(name);
		string n = parts[parts.Count - 1].ToLowerInvariant();
		string[] p = null;
		if (n == "sp_prepare" || n == "sp_prepexec")
		{
			// @handle OUTPUT, @params, @stmt, values...
			if (pars.Count < 3) throw new SqlErr(201, "Procedure or function '" + name + "' expects parameter '@stmt', which was not supplied.");
			prepared[++prepSeq] = p = new[] { Conv.ToStr(pars[1].Value), Conv.ToStr(pars[2].Value) };
			pars[0].Value = (long)prepSeq;
			if (n == "sp_prepare") return 0;
			pars = pars.Skip(3).ToList();
		}
		else if (n == "sp_execute")
		{
			if (pars.Count == 0 || !prepared.TryGetValue((int)Conv.ToLong(pars[0].Value), out p)) throw new SqlErr(8179, "Could not find prepared statement with handle " + (pars.Count > 0 ? Conv.ToStr(pars[0].Value) : "") + ".");
			pars = pars.Skip(1).ToList();
		}
		else if (n == "sp_unprepare") { if (pars.Count > 0) prepared.Remove((int)Conv.ToLong(pars[0].Value)); return 0; }
		else if (n == "sp_reset_connection") { Reset(); return 0; }
		if (p != null) { pars.Insert(0, new RpcParam { Value = p[0] }); pars.Insert(0, new RpcParam { Value = p[1] }); parts = new List<string> { "sp_executesql" }; }
		return CallProc(parts, pars, null);
	}

	/// <summary>A scalar user function called from SQL (__udf).</summary>
	public object CallFunction(string name, object[] args)
	{
		var m = GetModule(null, name);
		if (m == null || m.Kind != "FN") throw new SqlErr(4121, "Cannot find the user-defined function \"dbo." + name + "\".");
		var keep = Sink; Sink = new NullSink(); object result = null;
		try
		{
			Call(m, args.Select(a => new RpcParam { Value = a }).ToList(), new Scope { InProc = true, Proc = m.Name, Nest = 1 }, ps =>
			{
				try { Run(m.Code, ps); } catch (ReturnEx r) { result = r.Value; return 1; }
				throw new SqlErr(455, "The last statement included within a function must be a return statement.");
			});
		}
		finally { Sink = keep; }
		return Conv.To(m.Returns, Conv.Native(result), 0, false, false);
	}

	// ---------------- metadata functions (Functions.Call) ----------------
	public object ObjectId(string name, string type)
	{
		try
		{
			var parts = SplitName(name);
			string n = parts[parts.Count - 1], db = parts.Count >= 3 ? parts[parts.Count - 3] : null, ty = type?.Trim().ToUpperInvariant();
			if (parts.Count >= 2 && parts[parts.Count - 2] != null && Regex.IsMatch(parts[parts.Count - 2], "^(sys|INFORMATION_SCHEMA)$", RegexOptions.IgnoreCase)) n = parts[parts.Count - 2] + "_" + n;
			if (n.StartsWith("#")) return Exec("SELECT 1 FROM temp.sqlite_master WHERE type = 'table' AND name = ?", n).Rows.Count > 0 ? (object)(long)ObjHash(n) : null;
			if (db != null && !db.Equals(Db, OIC) && !File.Exists(FileOf(db))) return null;
			string pre = DbPre(db);
			bool found = (ty == null || ty == "U" || ty == "V") && Exec("SELECT 1 FROM " + pre + "sqlite_master WHERE name = ? AND type IN (" + (ty == "U" ? "'table'" : ty == "V" ? "'view'" : "'table', 'view'") + ")", n).Rows.Count > 0;
			if (!found && ty != "U" && ty != "V") found = Exec("SELECT type FROM " + pre + "__standin_objects WHERE name = ?", n).Rows.Any(r => ty == null || ty == (string)r[0] || ty == "TT" && (string)r[0] == "T");
			return found ? (object)(long)ObjHash(n) : null;
		}
		catch (SqlErr) { return null; }
	}

	public object ObjectName(long id) => Exec("SELECT name FROM sqlite_master UNION ALL SELECT name FROM __standin_objects UNION ALL SELECT name FROM temp.sqlite_master").Rows.Select(r => r[0]).FirstOrDefault(x => ObjHash((string)x) == id);

	public object ColLength(string table, string col)
	{
		var c = Columns(Tr.Q(SplitName(table).Last()))?.FirstOrDefault(x => x[0].Equals(col, OIC));
		var t = c == null ? null : TType.FromDecl(c[1]);
		return t == null ? null : t.IsVar ? (t.Plp ? -1L : t.Len) : t.T == 0x6A ? (long)(t.Prec <= 9 ? 5 : t.Prec <= 19 ? 9 : t.Prec <= 28 ? 13 : 17) : t.T == 0x28 ? 3L : (object)(long)Math.Max(t.Len, 1);
	}

	public object IdentCurrent(string table)
	{
		string n = SplitName(table).Last();
		try { var r = Exec("SELECT seq FROM sqlite_sequence WHERE name = ?", n); if (r.Rows.Count > 0) return r.Rows[0][0]; } catch (SqlErr) { }
		return Exec("SELECT 1 FROM __standin_identity WHERE tbl = ?", n).Rows.Count > 0 ? (object)1L : null;
	}

	public object ServerProperty(string name)
	{
		switch ((name ?? "").ToLowerInvariant())
		{
			case "servername": case "machinename": case "computernamephysicalnetbios": return Environment.MachineName;
			case "productversion": return "13.0.5000.0";
			case "productmajorversion": return "13";
			case "productlevel": return "RTM";
			case "edition": return "Developer Edition (64-bit)";
			case "engineedition": return 3L;
			case "collation": return "SQL_Latin1_General_CP1_CI_AS";
			case "processid": return (long)System.Diagnostics.Process.GetCurrentProcess().Id;
			case "isclustered": case "ishadrenabled": case "isfulltextinstalled": case "isintegratedsecurityonly": case "issingleuser": return 0L;
		}
		return null;
	}
}
