// SqlServerStandIn: the T-SQL front end. Lex cuts text into tokens (comments dropped, N'..' is '..', [x] and "x" are
// quoted names); Parser cuts a batch into statements and control flow (BEGIN/END, IF/ELSE, WHILE, TRY/CATCH); Tr
// translates one statement's tokens into SQLite SQL (variables become SQLite parameters). Engine.cs runs the result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

sealed class Tok
{
	public char K; // w word, v @variable, s string, n number, x hex, o operator
	public string S, U; public bool Q; public int Line, Pos;
	public bool W(string u) => K == 'w' && !Q && U == u;
	public bool O(string o) => K == 'o' && S == o;
	public override string ToString() => K == 's' ? "'" + S + "'" : S;
}

static class Lex
{
	static readonly string[] Ops2 = { "<=", ">=", "<>", "!=", "!<", "!>", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "::" };
	static bool IdCh(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

	public static List<Tok> Scan(string s)
	{
		var r = new List<Tok>(); int i = 0, line = 1, n = s.Length;
		while (i < n)
		{
			char c = s[i];
			if (c == '\n') { line++; i++; continue; }
			if (char.IsWhiteSpace(c)) { i++; continue; }
			if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
			if (c == '/' && i + 1 < n && s[i + 1] == '*')
			{
				int d = 0;
				do
				{
					if (s[i] == '\n') line++;
					if (i + 1 < n && s[i] == '/' && s[i + 1] == '*') { d++; i += 2; } else if (i + 1 < n && s[i] == '*' && s[i + 1] == '/') { d--; i += 2; } else i++;
				} while (i < n && d > 0);
				continue;
			}
			var t = new Tok { Line = line, Pos = i }; int st = i;
			// The N prefix is dropped, so N'..' and '..' give the same string token, while SQL
			// Server types the first as nvarchar and the second as varchar.
			if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'' && (i == 0 || !IdCh(s[i - 1]))) { i++; c = '\''; }
			if (c == '\'' || c == '[' || c == '"')
			{
				char close = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
				while (true)
				{
					if (i >= n) throw new SqlErr(105, "Unclosed quotation mark after the character string '" + sb + "'.");
					if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
					if (s[i] == '\n') line++;
					sb.Append(s[i++]);
				}
				t.S = sb.ToString();
				// A "x" name is always read as an identifier here, while SQL Server reads it as a
				// string when QUOTED_IDENTIFIER is OFF.
				if (c == '\'') t.K = 's'; else { t.K = 'w'; t.Q = true; t.U = t.S.ToUpperInvariant(); }
			}
			else if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
			{
				i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++;
				t.K = 'x'; t.S = s.Substring(st + 2, i - st - 2);
			}
			else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
			{
				while (i < n && char.IsDigit(s[i])) i++;
				if (i < n && s[i] == '.') { i++; while (i < n && char.IsDigit(s[i])) i++; }
				if (i + 1 < n && (s[i] == 'e' || s[i] == 'E') && (char.IsDigit(s[i + 1]) || ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < n && char.IsDigit(s[i + 2]))))
				{ i += 2; while (i < n && char.IsDigit(s[i])) i++; }
				t.K = 'n'; t.S = s.Substring(st, i - st);
			}
			else if (IdCh(c))
			{
				while (i < n && IdCh(s[i])) i++;
				t.K = c == '@' ? 'v' : 'w'; t.S = s.Substring(st, i - st); t.U = t.S.ToUpperInvariant();
			}
			else
			{
				string two = i + 1 < n ? s.Substring(i, 2) : null;
				t.K = 'o'; t.S = two != null && Ops2.Contains(two) ? two : c.ToString(); i += t.S.Length;
			}
			r.Add(t);
		}
		return r;
	}
}

abstract class Node { public int Line; }
sealed class StmtN : Node { public List<Tok> T; public string Src; }
sealed class BlockN : Node { public List<Node> L = new List<Node>(); }
sealed class IfN : Node { public List<Tok> Cond; public Node Then, Else; }
sealed class WhileN : Node { public List<Tok> Cond; public Node Body; }
sealed class TryN : Node { public BlockN Try, Catch; }

/// <summary>Cuts a batch into statements; a statement ends at ';' or where the next one begins.</summary>
sealed class Parser
{
	readonly List<Tok> t; readonly string src; int i;
	Parser(List<Tok> t, string src) { this.t = t; this.src = src; }
	public static readonly HashSet<string> Starts = new HashSet<string>(("SELECT INSERT UPDATE DELETE DECLARE SET IF ELSE BEGIN END WHILE EXEC EXECUTE RETURN PRINT " +
		"RAISERROR THROW USE CREATE ALTER DROP TRUNCATE WITH MERGE GOTO BREAK CONTINUE COMMIT ROLLBACK SAVE OPEN FETCH CLOSE DEALLOCATE GRANT DENY " +
		"REVOKE DBCC CHECKPOINT WAITFOR").Split(' '));
	static readonly HashSet<string> Cont = new HashSet<string>("SELECT DISTINCT AS BY AND OR NOT WHERE WHEN THEN FROM JOIN TOP IN LIKE IS INTO TABLE ON FOR ROWS ROW".Split(' '));

	public static BlockN Batch(List<Tok> t, string src)
	{
		var p = new Parser(t, src); var b = new BlockN();
		while (p.More()) b.L.Add(p.Stmt());
		return b;
	}
	bool More() { while (i < t.Count && t[i].O(";")) i++; return i < t.Count; }
	Tok At(int j) => j >= 0 && j < t.Count ? t[j] : null;
	bool AtW(int j, string u) => j >= 0 && j < t.Count && t[j].W(u);
	SqlErr Syn() => Session.Syntax(At(i) ?? At(t.Count - 1));

	Node Stmt()
	{
		if (!More()) throw Syn();
		var k = t[i];
		if (k.W("BEGIN") && AtW(i + 1, "TRY"))
		{
			i += 2; var tb = Until("TRY");
			if (!AtW(i, "BEGIN") || !AtW(i + 1, "CATCH")) throw Syn();
			i += 2; return new TryN { Try = tb, Catch = Until("CATCH"), Line = k.Line };
		}
		if (k.W("BEGIN") && !AtW(i + 1, "TRAN") && !AtW(i + 1, "TRANSACTION") && !AtW(i + 1, "DISTRIBUTED"))
		{
			i++; var b = new BlockN { Line = k.Line };
			while (true) { if (!More()) throw Syn(); if (t[i].W("END")) { i++; return b; } b.L.Add(Stmt()); }
		}
		if (k.W("IF"))
		{
			i++; var n = new IfN { Cond = Cond(), Line = k.Line }; n.Then = Stmt();
			if (More() && t[i].W("ELSE")) { i++; n.Else = Stmt(); }
			return n;
		}
		if (k.W("WHILE")) { i++; var c = Cond(); return new WhileN { Cond = c, Body = Stmt(), Line = k.Line }; }
		if (k.W("ELSE") || k.W("END")) throw Syn();
		int j = i + 1; if (AtW(j, "OR") && AtW(j + 1, "ALTER")) j += 2;
		int e = (k.W("CREATE") || k.W("ALTER")) && (AtW(j, "PROC") || AtW(j, "PROCEDURE") || AtW(j, "FUNCTION") || AtW(j, "VIEW") || AtW(j, "TRIGGER")) ? t.Count : End(i);
		var st = new StmtN { T = t.GetRange(i, e - i), Src = src, Line = k.Line }; i = e;
		return st;
	}

	BlockN Until(string what)
	{
		var b = new BlockN();
		while (true)
		{
			if (!More()) throw Syn();
			if (t[i].W("END") && AtW(i + 1, what)) { i += 2; return b; }
			b.L.Add(Stmt());
		}
	}

	List<Tok> Cond()
	{
		int s = i, depth = 0, cs = 0;
		for (; i < t.Count; i++)
		{
			var x = t[i];
			if (x.O("(")) depth++;
			else if (x.O(")")) depth--;
			else if (depth == 0) { if (x.W("CASE")) cs++; else if (x.W("END") && cs > 0) cs--; else if (cs == 0 && IsStart(i)) break; }
		}
		if (i == s) throw Syn();
		return t.GetRange(s, i - s);
	}

	bool IsStart(int j)
	{
		var x = t[j]; var pv = At(j - 1);
		if (x.K != 'w' || x.Q || !Starts.Contains(x.U)) return false;
		if (x.U == "WITH") { var a = At(j + 1); var b = At(j + 2); return a != null && a.K == 'w' && !Starts.Contains(a.U) && b != null && (b.W("AS") || b.O("(")); }
		if (pv == null) return true;
		if (pv.K == 'o' && pv.S != ")") return false;
		return !(pv.K == 'w' && !pv.Q && Cont.Contains(pv.U) && !(pv.U == "ON" && x.U != "DELETE" && x.U != "UPDATE" && x.U != "INSERT"));
	}

	int End(int s)
	{
		string w = t[s].K == 'w' ? t[s].U : "";
		int depth = 0, cs = 0; bool src = false, set = false, main = false;
		for (int j = s + 1; j < t.Count; j++)
		{
			var x = t[j];
			if (x.O("(")) { depth++; continue; }
			if (x.O(")")) { depth--; continue; }
			if (depth > 0) continue;
			if (x.O(";")) return j;
			if (x.K != 'w' || x.Q) continue;
			if (x.U == "CASE") { cs++; continue; }
			if (x.U == "END" && cs > 0) { cs--; continue; }
			if (cs > 0 || w == "MERGE" || !IsStart(j)) continue;
			var pv = t[j - 1]; string u = x.U;
			if (u == "SELECT" && (pv.W("UNION") || pv.W("ALL") || pv.W("EXCEPT") || pv.W("INTERSECT"))) continue;
			if (w == "WITH" && !main && (u == "SELECT" || u == "INSERT" || u == "UPDATE" || u == "DELETE")) { main = true; w = u; continue; }
			if (w == "INSERT" && !src && (u == "SELECT" || u == "EXEC" || u == "EXECUTE" || u == "WITH")) { src = true; if (u == "WITH") { w = u; main = false; } continue; }
			if (w == "UPDATE" && !set && u == "SET") { set = true; continue; }
			if ((w == "DECLARE" && u == "SELECT" && pv.W("FOR")) || (w == "DROP" && u == "IF")) continue;
			return j;
		}
		return t.Count;
	}
}

/// <summary>An expression translated to SQLite: text and a type hint (a T-SQL type name, or str/num/bool).</summary>
sealed class E { public string S, H, Name, Qual; public bool Col; public E(string s, string h = null) { S = s; H = h; } }
/// <summary>An item of a select list: its column name, type hint, SQL, or the variable it assigns.</summary>
sealed class Item { public string Name, Hint, Var, Op, Sql; public bool Star; }
sealed class JoinPart { public string Kind, Sql, On, Alias, Real; }

/// <summary>Translates the tokens of one statement (from position i) into SQLite SQL.</summary>
sealed class Tr
{
	readonly Session s; readonly Scope sc; public readonly List<Tok> t; public int i;
	public List<Item> Items, LastItems; public string Into;
	public bool Schema; // inside CREATE TABLE: builtin forms for GETDATE()/NEWID()
	public readonly Dictionary<string, string> Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	public List<JoinPart> Parts, TopParts;
	public HashSet<string> VarMode, RefVars;
	string lastHead, lastTail;
	static readonly Tok Eof = new Tok { K = 'e', S = "", U = "" };
	const StringComparison OIC = StringComparison.OrdinalIgnoreCase;

	public Tr(Session s, Scope sc, List<Tok> t, int start = 0) { this.s = s; this.sc = sc; this.t = t; i = start; }

	public Tok P => i < t.Count ? t[i] : Eof;
	public Tok N(int k = 1) => i + k < t.Count ? t[i + k] : Eof;
	public bool AtEnd => i >= t.Count || (P.O(";") && i == t.Count - 1);
	public bool Is(string u) => P.W(u);
	public bool Acc(string u) { if (P.W(u)) { i++; return true; } return false; }
	public bool AccO(string o) { if (P.O(o)) { i++; return true; } return false; }
	public void Exp(string u) { if (!Acc(u)) throw Err(); }
	public void ExpO(string o) { if (!AccO(o)) throw Err(); }
	public string Take() => t[i++].S;
	public SqlErr Err() => Session.Syntax(i < t.Count ? t[i] : t.Count > 0 ? t[t.Count - 1] : null);
	public void Done() { AccO(";"); if (i < t.Count) throw Err(); }
	public static SqlErr Unsup(string what) => new SqlErr(50000, "SqlServerStandIn does not support " + what + ".");
	public static string Q(string n) => n.IndexOf(']') < 0 ? "[" + n + "]" : "\"" + n.Replace("\"", "\"\"") + "\"";
	public static string Lit(string v) => v == null ? "NULL" : "'" + v.Replace("'", "''") + "'";
	public void SkipParens() { int d = 0; do { if (P.O("(")) d++; else if (P.O(")")) d--; i++; } while (d > 0 && i < t.Count); }
	void Hints() { if (Is("WITH") && N().O("(")) { i++; SkipParens(); } }
	List<string> NameList() { ExpO("("); var l = new List<string>(); do l.Add(Take()); while (AccO(",")); ExpO(")"); return l; }

	static readonly HashSet<string> Stop = new HashSet<string>(("FROM WHERE GROUP ORDER HAVING UNION EXCEPT INTERSECT INTO ON JOIN INNER LEFT RIGHT FULL CROSS OUTER " +
		"OPTION FOR WITH AND OR NOT ELSE END WHEN THEN AS SET VALUES OUTPUT LIKE IN IS BETWEEN ESCAPE COLLATE ASC DESC BY OVER PARTITION ROWS " +
		"OFFSET FETCH NEXT APPLY PIVOT UNPIVOT TABLESAMPLE CASE NULL LOOP HASH MERGE").Split(' ').Concat(Parser.Starts));
	public static bool Reserved(Tok x) => x.K == 'w' && !x.Q && Stop.Contains(x.U);
	bool AliasNext => (P.K == 'w' && (P.Q || !Stop.Contains(P.U))) || P.K == 's';
	string Alias(bool strings) => Acc("AS") || (AliasNext && (strings || P.K == 'w')) ? Take() : null;

	// ---------------- names and types ----------------
	public List<string> Name()
	{
		var p = new List<string>();
		while (P.O(".")) { p.Add(null); i++; }
		while (true)
		{
			if (P.K != 'w') throw Err();
			p.Add(Take());
			if (!P.O(".") || N().O("*")) return p;
			i++;
			while (P.O(".")) { p.Add(null); i++; }
		}
	}

	/// <summary>Table name to SQLite: dbo and other schemas dropped, sys.x → sys_x, db.schema.x → attached db.</summary>
	public string MapTable(List<string> p)
	{
		// A four-part name always fails with 7202, while SQL Server resolves it when a linked
		// server of that name is defined.
		if (p.Count == 4) throw new SqlErr(7202, "Could not find server '" + p[0] + "' in sys.servers.");
		string db = p.Count == 3 ? p[0] : null, sch = p.Count >= 2 ? p[p.Count - 2] : null, n = p[p.Count - 1];
		if (n == null || p.Count > 4) throw Err();
		if (sch != null && (sch.Equals("sys", OIC) || sch.Equals("INFORMATION_SCHEMA", OIC))) n = (sch.Length == 3 ? "sys" : "INFORMATION_SCHEMA") + "_" + n;
		if (n.StartsWith("#") || db == null || db.Equals(s.Db, OIC)) return Q(n);
		s.Attach(db); return Q(db.ToLowerInvariant()) + "." + Q(n);
	}

	public string TableName() => P.K == 'v' ? Q(s.TableVar(sc, Take())) : MapTable(Name());

	public string TypeName()
	{
		if (P.K != 'w') throw Err();
		var parts = Name(); string n = parts[parts.Count - 1].ToLowerInvariant();
		if ((n == "double" && Is("PRECISION")) || (n == "national" && (Is("CHARACTER") || Is("CHAR")))) n += " " + Take().ToLowerInvariant();
		if (Acc("VARYING")) n += " varying";
		if (AccO("(")) { string a = Take(); if (AccO(",")) a += "," + Take(); ExpO(")"); n += "(" + a.ToLowerInvariant() + ")"; }
		return n;
	}

	// ---------------- queries ----------------
	public string Query(bool top)
	{
		var sb = new StringBuilder();
		if (Is("WITH")) sb.Append(With());
		var cores = new List<string>(); var lims = new List<string>(); var ops = new List<string>();
		while (true)
		{
			string lim = null, core;
			if (AccO("(")) { core = "SELECT * FROM (" + Query(false) + ")"; ExpO(")"); } else core = Core(top && cores.Count == 0, out lim);
			cores.Add(core); lims.Add(lim);
			if (Acc("UNION")) ops.Add(Acc("ALL") ? " UNION ALL " : " UNION ");
			else if (Is("EXCEPT") || Is("INTERSECT")) ops.Add(" " + Take().ToUpperInvariant() + " ");
			else break;
		}
		string head = lastHead, tail = lastTail; var citems = LastItems;
		var sb2 = new StringBuilder();
		if (Acc("ORDER")) { Exp("BY"); sb2.Append(" ORDER BY ").Append(OrderList()); }
		if (Acc("OFFSET"))
		{
			string off = AddE().S, fetch = "-1"; if (!Acc("ROWS")) Acc("ROW");
			if (Acc("FETCH")) { if (!Acc("NEXT")) Exp("FIRST"); fetch = AddE().S; if (!Acc("ROWS")) Acc("ROW"); Exp("ONLY"); }
			sb2.Append(" LIMIT ").Append(fetch).Append(" OFFSET ").Append(off);
		}
		else if (cores.Count == 1 && lims[0] != null) sb2.Append(" LIMIT ").Append(lims[0]);
		if (Is("FOR") && N().W("XML"))
		{
			// FOR XML PATH: the rows as XML text (group_concat of escaped values)
			i += 2; Exp("PATH");
			string tag = "row", root = null;
			if (AccO("(")) { tag = Take(); ExpO(")"); }
			while (AccO(","))
				if (Acc("ROOT")) { root = "root"; if (AccO("(")) { root = Take(); ExpO(")"); } }
				else if (!Acc("TYPE")) throw Unsup("FOR XML PATH ... " + P.S);
			if (cores.Count != 1 || citems.Any(x => x.Star || x.Var != null)) throw Unsup("this form of FOR XML PATH");
			string row = string.Join(" || ", citems.Select(x =>
			{
				string v = "replace(replace(replace(replace(" + x.Sql + ", '&', '&amp;'), '<', '&lt;'), '>', '&gt;'), char(13), '&#x0D;')";
				string n = x.Name == "" || x.Name == "text()" || x.Name == "data()" || x.Name == "*" ? null : x.Name;
				return "coalesce(" + (n == null ? v : "'<" + n + ">' || " + v + " || '</" + n + ">'") + ", '')";
			}));
			if (tag != "") row = "'<" + tag + ">' || " + row + " || '</" + tag + ">'";
			string agg = root != null ? "('<" + root + ">' || group_concat([__x], '') || '</" + root + ">')" : "group_concat([__x], '')";
			LastItems = new List<Item> { new Item { Name = "XML_F52E2B61-18A1-11d1-B105-00805F49916B", Hint = "nvarchar(max)" } };
			if (top) Items = LastItems;
			return sb + "SELECT " + agg + " FROM (" + head + row + " AS [__x]" + tail + sb2 + ")";
		}
		for (int k = 0; k < cores.Count; k++)
			sb.Append(k > 0 ? ops[k - 1] : "").Append(lims[k] == null || cores.Count == 1 ? cores[k] : "SELECT * FROM (" + cores[k] + " LIMIT " + lims[k] + ")");
		sb.Append(sb2);
		if (Is("FOR")) throw Unsup("FOR " + N().S);
		if (Acc("OPTION")) SkipParens();
		return sb.ToString();
	}

	public string With()
	{
		Exp("WITH"); var sb = new StringBuilder("WITH RECURSIVE ");
		do
		{
			if (P.K != 'w') throw Err();
			sb.Append(Q(Take()));
			if (P.O("(")) sb.Append(" (").Append(string.Join(", ", NameList().Select(Q))).Append(')');
			Exp("AS"); ExpO("(");
			sb.Append(" AS (").Append(Query(false)).Append(')');
			ExpO(")");
			if (P.O(",")) sb.Append(", ");
		} while (AccO(","));
		return sb.Append(' ').ToString();
	}

	string Core(bool top, out string lim)
	{
		lim = null; Exp("SELECT");
		var sb = new StringBuilder("SELECT ");
		if (Acc("DISTINCT")) sb.Append("DISTINCT "); else Acc("ALL");
		if (Acc("TOP"))
		{
			if (AccO("(")) { lim = Expr().S; ExpO(")"); } else lim = Unary().S;
			if (Is("PERCENT")) throw Unsup("TOP ... PERCENT");
			// WITH TIES is read and ignored, so rows tied with the last row past the TOP count are
			// left out, unlike SQL Server, which returns them as well.
			if (Is("WITH") && N().W("TIES")) i += 2;
		}
		var items = new List<Item>(); int at = i, len = sb.Length; string head = sb.ToString();
		RefVars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		do { if (items.Count > 0) sb.Append(", "); sb.Append(SelItem(items)); } while (AccO(","));
		if (top && VarMode == null && items.Any(x => x.Var != null && RefVars.Contains(x.Var)))
		{
			// an assigned variable is read by an assignment: evaluate row by row in SQLite (__v reads, __set assigns)
			VarMode = new HashSet<string>(items.Where(x => x.Var != null).Select(x => x.Var), StringComparer.OrdinalIgnoreCase);
			i = at; sb.Length = len; items.Clear();
			do { if (items.Count > 0) sb.Append(", "); sb.Append(SelItem(items)); } while (AccO(","));
		}
		if (top) Items = items;
		int itemsEnd = sb.Length;
		if (Acc("INTO")) { if (!top) throw Err(); Into = TableName(); }
		if (Acc("FROM")) { sb.Append(" FROM ").Append(FromList()); if (top) TopParts = Parts; }
		if (Acc("WHERE")) sb.Append(" WHERE ").Append(Expr().S);
		if (Acc("GROUP")) { Exp("BY"); sb.Append(" GROUP BY ").Append(ExprList()); if (Is("WITH")) throw Unsup("GROUP BY ... WITH " + N().S); }
		if (Acc("HAVING")) sb.Append(" HAVING ").Append(Expr().S);
		LastItems = items; lastHead = head; lastTail = sb.ToString(itemsEnd, sb.Length - itemsEnd);
		return sb.ToString();
	}

	static bool Compound(Tok x) => x.K == 'o' && x.S.Length == 2 && x.S[1] == '=' && "+-*/%&|^".IndexOf(x.S[0]) >= 0;

	string SelItem(List<Item> items)
	{
		var it = new Item(); items.Add(it);
		if (AccO("*")) { it.Star = true; return "*"; }
		if (P.K == 'w' && N().O(".") && N(2).O("*")) { string a = P.S; i += 3; it.Star = true; return Q(a) + ".*"; }
		E e;
		if (P.K == 'v' && !P.S.StartsWith("@@") && (N().O("=") || Compound(N())))
		{
			it.Var = P.S; it.Op = N().S; i += 2; s.GetVar(sc, it.Var); e = Expr(); it.Hint = e.H;
			return VarMode != null ? "__set(" + Lit(it.Var) + ", " + Lit(it.Op) + ", " + e.S + ")" : e.S;
		}
		if (((P.K == 'w' && !Reserved(P)) || P.K == 's') && N().O("=")) { it.Name = P.S; i += 2; e = Expr(); }
		else { e = Expr(); it.Name = Alias(true); }
		it.Hint = e.H; it.Sql = e.S;
		if (it.Name != null) return e.S + " AS " + Q(it.Name);
		it.Name = e.Name ?? "";
		return e.S;
	}

	public string FromList()
	{
		var parts = Parts = new List<JoinPart>();
		var sb = new StringBuilder(TableRef(null));
		while (true)
		{
			Parts = parts; string j = null;
			if (AccO(",")) j = ",";
			else if (Is("JOIN")) j = "JOIN";
			else if (Acc("INNER")) j = "JOIN";
			else if (Is("LEFT") || Is("RIGHT") || Is("FULL")) { j = Take().ToUpperInvariant() + " JOIN"; Acc("OUTER"); }
			else if (Is("CROSS") && N().W("JOIN")) { i++; j = "CROSS JOIN"; }
			else if ((Is("CROSS") || Is("OUTER")) && N().W("APPLY")) { sb.Append(Apply(parts)); continue; }
			if (j == null) break;
			if (j != ",") { if (Is("LOOP") || Is("HASH") || Is("MERGE") || Is("REMOTE")) i++; Exp("JOIN"); }
			sb.Append(j == "," ? ", " : " " + j + " ").Append(TableRef(j));
			if (Acc("ON")) { var on = Expr().S; parts[parts.Count - 1].On = on; sb.Append(" ON ").Append(on); }
		}
		return sb.ToString();
	}

	// CROSS/OUTER APPLY of a system table-valued function (sys.dm_exec_sql_text(h), sys.dm_os_volume_stats(db, file), …):
	// on a monitored server such a function is a table (sys_<name>) whose leading columns are its arguments, so the
	// apply is an inner or left join on them. An apply of a TOP 1 select of columns of one table (WaitAnalysis:
	// OUTER APPLY (SELECT TOP 1 pp.Findings FROM t AS pp WHERE ... ORDER BY ...) AS p) is a join to the row that the select
	// picks, by rowid. Any other apply is answered as unsupported.
	string Apply(List<JoinPart> parts)
	{
		string kind = Take().ToUpperInvariant() == "CROSS" ? "JOIN" : "LEFT JOIN"; i++;
		if (P.O("(") && N().W("SELECT"))
		{
			i++; string q = Query(false), tail = lastTail; var inner = Parts; ExpO(")"); Parts = parts;
			string a = Alias(false);
			if (a == null || inner == null || inner.Count != 1 || inner[0].Real == null) throw Unsup(kind == "JOIN" ? "CROSS APPLY" : "OUTER APPLY");
			string pick = Q(a) + ".rowid = (SELECT " + (inner[0].Alias != null ? Q(inner[0].Alias) : inner[0].Real) + ".rowid" + q.Substring(q.IndexOf(tail, StringComparison.Ordinal)) + ")";
			parts.Add(new JoinPart { Kind = kind, Sql = inner[0].Real + " AS " + Q(a), Alias = a, Real = inner[0].Real, On = pick });
			return " " + kind + " " + inner[0].Real + " AS " + Q(a) + " ON " + pick;
		}
		var name = Name();
		if (name.Count < 2 || !"sys".Equals(name[name.Count - 2], OIC) || !P.O("(")) throw Unsup(kind == "JOIN" ? "CROSS APPLY" : "OUTER APPLY");
		string table = MapTable(name);
		var args = new List<string>();
		ExpO("("); if (!P.O(")")) do args.Add(Expr().S); while (AccO(",")); ExpO(")");
		string alias = Alias(false) ?? name[name.Count - 1];
		var cols = s.Columns(table);
		if (cols == null || cols.Count < args.Count) throw new SqlErr(208, "Invalid object name '" + string.Join(".", name.Where(x => x != null)) + "'.");
		string on = args.Count == 0 ? "1 = 1" : string.Join(" AND ", args.Select((a, k) => Q(alias) + "." + Q(cols[k][0]) + " = " + a));
		parts.Add(new JoinPart { Kind = kind, Sql = table + " AS " + Q(alias), Alias = alias, Real = table, On = on });
		return " " + kind + " " + table + " AS " + Q(alias) + " ON " + on;
	}

	string TableRef(string kind)
	{
		var mine = Parts; string body = null, real = null, last = null, inner = null;
		if (AccO("("))
		{
			if (Acc("VALUES"))
			{
				var rows = new List<string>();
				do { ExpO("("); rows.Add("(" + ExprList() + ")"); ExpO(")"); } while (AccO(","));
				inner = "VALUES " + string.Join(", ", rows);
			}
			else if (Is("SELECT") || Is("WITH")) inner = Query(false);
			else body = "(" + FromList() + ")";
			ExpO(")");
			body = inner != null ? "(" + inner + ")" : body;
		}
		else if (P.K == 'v') { last = P.S; body = real = TableName(); }
		else { var parts = Name(); last = parts[parts.Count - 1]; body = P.O("(") ? TableFunc(parts) : (real = MapTable(parts)); }
		string alias = Alias(false);
		if (P.O("(") && alias != null && inner != null)
			body = "(WITH [__d] (" + string.Join(", ", NameList().Select(Q)) + ") AS (" + inner + ") SELECT * FROM [__d])";
		// Table hints, locking hints such as NOLOCK included, are read and ignored, while SQL
		// Server applies them.
		Hints();
		if (P.O("(") && Regex.IsMatch(N().U ?? "", "^(NOLOCK|READUNCOMMITTED|ROWLOCK|UPDLOCK|HOLDLOCK|READPAST|TABLOCK|NOWAIT)$")) SkipParens();
		string sql = body + (alias != null ? " AS " + Q(alias) : "");
		Parts = mine; Parts?.Add(new JoinPart { Kind = kind, Sql = sql, Alias = alias ?? last, Real = real });
		return sql;
	}

	string TableFunc(List<string> parts)
	{
		string n = parts[parts.Count - 1], u = n.ToUpperInvariant();
		if (u == "STRING_SPLIT") { ExpO("("); var a = Expr().S; ExpO(","); var b = Expr().S; ExpO(")"); return "(SELECT [value] FROM json_each(__t('SPLITJSON', " + a + ", " + b + ")))"; }
		var fn = u.StartsWith("OPEN") ? throw Unsup(u) : s.GetModule(parts.Count == 3 ? parts[0] : null, n);
		if (fn == null) throw new SqlErr(208, "Invalid object name '" + string.Join(".", parts.Where(x => x != null)) + "'.");
		if (fn.Kind != "IF") throw Unsup("multi-statement table-valued functions (" + n + ")");
		// inline table-valued function: its query, each parameter replaced by the argument's tokens
		ExpO("(");
		var args = new List<List<Tok>>();
		while (!P.O(")"))
		{
			int st = i, d = 0;
			while (i < t.Count && !(d == 0 && (P.O(",") || P.O(")")))) { if (P.O("(")) d++; else if (P.O(")")) d--; i++; }
			args.Add(t.GetRange(st, i - st)); AccO(",");
		}
		ExpO(")");
		var body = new List<Tok>();
		foreach (var x in fn.Body)
		{
			int k = x.K == 'v' ? fn.Params.FindIndex(p => p.Name.Equals(x.S, OIC)) : -1;
			if (k < 0) { body.Add(x); continue; }
			var arg = k < args.Count && !(args[k].Count == 1 && args[k][0].W("DEFAULT")) ? args[k] : fn.Params[k].Default;
			if (arg == null) throw new SqlErr(313, "An insufficient number of arguments were supplied for the procedure or function " + n + ".");
			body.Add(new Tok { K = 'o', S = "(" }); body.AddRange(arg); body.Add(new Tok { K = 'o', S = ")" });
		}
		var sub = new Tr(s, sc, body); string q = sub.Query(false); sub.Done();
		foreach (var kv in sub.Params) Params[kv.Key] = kv.Value;
		return "(" + q + ")";
	}

	public string ExprList() { var l = new List<string>(); do l.Add(Expr().S); while (AccO(",")); return string.Join(", ", l); }
	string OrderList() { var l = new List<string>(); do l.Add(Expr().S + (Acc("DESC") ? " DESC" : Acc("ASC") ? "" : "")); while (AccO(",")); return string.Join(", ", l); }

	// ---------------- DML ----------------
	public string Insert()
	{
		Exp("INSERT"); Acc("INTO");
		string target = TableName(); Hints();
		var cl = new List<string>();
		if (AccO("(")) { do { var n = Name(); cl.Add(n[n.Count - 1]); } while (AccO(",")); ExpO(")"); }
		var info = s?.Columns(target);
		if (cl.Count == 0 && info != null) cl = info.Where(c => c[2] == "").Select(c => c[0]).ToList(); // T-SQL leaves out the identity column
		var conv = cl.Select(c => ConvType(info?.FirstOrDefault(x => x[0].Equals(c, OIC))?[1])).ToList();
		if (Is("OUTPUT")) throw Unsup("OUTPUT");
		string head = "INSERT INTO " + target + (cl.Count > 0 ? " (" + string.Join(", ", cl.Select(Q)) + ")" : ""), body;
		if (Acc("VALUES"))
		{
			var rows = new List<string>();
			do
			{
				ExpO("("); var l = new List<string>();
				do { if (Is("DEFAULT")) throw Unsup("DEFAULT in a VALUES list"); l.Add(Convert(l.Count < conv.Count ? conv[l.Count] : null, Expr().S)); } while (AccO(","));
				ExpO(")"); rows.Add("(" + string.Join(", ", l) + ")");
			} while (AccO(","));
			body = " VALUES " + string.Join(", ", rows);
		}
		else if (Is("DEFAULT") && N().W("VALUES")) { i += 2; head = "INSERT INTO " + target; body = " DEFAULT VALUES"; }
		else
		{
			string q = Query(false);
			if (conv.All(c => c == null)) body = " " + q;
			else
			{
				var names = Enumerable.Range(0, cl.Count).Select(k => "[__c" + k + "]").ToList();
				return "WITH [__i] (" + string.Join(", ", names) + ") AS (" + q + ") " + head + " SELECT " + string.Join(", ", names.Select((n, k) => Convert(conv[k], n))) + " FROM [__i]";
			}
		}
		return head + body;
	}

	static string Convert(string type, string e) => type == null || e == "NULL" ? e : "__t('CONVERT', " + Lit(type) + ", " + e + ")";

	/// <summary>The T-SQL type a value is converted to when stored in a column of this declared type (null: as it is).</summary>
	public static string ConvType(string decl)
	{
		if (decl == null || decl == "INTEGER") return null;
		string d = decl.ToLowerInvariant(), n = Regex.Match(d, @"^\w+").Value;
		if (n.StartsWith("datetime") || n == "smalldatetime") return "datetime";
		if (n == "decimal" || n == "numeric") return d;
		return Regex.IsMatch(n, "^(date|time|bit|uniqueidentifier|int|bigint|smallint|tinyint|money|smallmoney)$") ? n : null;
	}

	string TopParen() { if (!Acc("TOP")) return null; ExpO("("); var l = Expr().S; ExpO(")"); Acc("PERCENT"); return l; }
	string Where() { var w = Acc("WHERE") ? Expr().S : null; if (Acc("OPTION")) SkipParens(); return w; }

	public string Update()
	{
		Exp("UPDATE"); string lim = TopParen(), tw = P.S, target = TableName();
		var info = s?.Columns(target);
		Hints(); Exp("SET");
		var sets = new List<string>();
		do
		{
			if (P.K == 'v') throw Unsup("assigning variables in UPDATE");
			var n = Name(); string col = n[n.Count - 1], op = P.S;
			if (!(P.O("=") || Compound(P))) throw Err();
			i++; var e = Expr();
			if (op != "=") e = Arith(op.Substring(0, 1), new E(Q(col)), e);
			sets.Add(Q(col) + " = " + Convert(ConvType(info?.FirstOrDefault(x => x[0].Equals(col, OIC))?[1]), e.S));
		} while (AccO(","));
		if (Is("OUTPUT")) throw Unsup("OUTPUT");
		string from = Acc("FROM") ? FromList() : null, where = Where(), set = string.Join(", ", sets), limit = lim != null ? " LIMIT " + lim : "";
		int k = from == null ? -1 : Parts.FindIndex(p => p.Alias != null && p.Alias.Equals(tw, OIC));
		if (k < 0) return "UPDATE " + target + " SET " + set + (from != null ? " FROM " + from : "") + (where != null ? " WHERE " + where : "") + limit;
		// UPDATE alias SET ... FROM t alias JOIN ...: SQLite's UPDATE ... FROM names the target outside the FROM list
		var tp = Parts[k];
		if (tp.Real == null) throw Unsup("UPDATE of a derived table");
		if (k == 0 && Parts.Skip(1).All(p => p.Kind == "," || p.Kind == "JOIN" || p.Kind == "CROSS JOIN"))
		{
			var conds = Parts.Skip(1).Where(p => p.On != null).Select(p => "(" + p.On + ")").ToList();
			if (where != null) conds.Add("(" + where + ")");
			return "UPDATE " + tp.Real + " AS " + Q(tp.Alias) + " SET " + set + (Parts.Count > 1 ? " FROM " + string.Join(", ", Parts.Skip(1).Select(p => p.Sql)) : "") +
				(conds.Count > 0 ? " WHERE " + string.Join(" AND ", conds) : "") + limit;
		}
		return "UPDATE " + tp.Real + " AS [__u] SET " + set + " FROM " + from + " WHERE [__u].rowid = " + Q(tp.Alias) + ".rowid" + (where != null ? " AND (" + where + ")" : "") + limit;
	}

	public string Delete()
	{
		Exp("DELETE"); string lim = TopParen(); Acc("FROM");
		string tw = P.S, target = TableName(); Hints();
		if (Is("OUTPUT")) throw Unsup("OUTPUT");
		string from = Acc("FROM") ? FromList() : null, where = Where(), limit = lim != null ? " LIMIT " + lim : "", wh = where != null ? " WHERE " + where : "";
		if (from == null) return "DELETE FROM " + target + wh + limit;
		var tp = Parts.FirstOrDefault(p => p.Alias != null && p.Alias.Equals(tw, OIC));
		return "DELETE FROM " + (tp?.Real ?? target) + " WHERE rowid IN (SELECT " + (tp != null ? Q(tp.Alias) : target) + ".rowid FROM " + (tp == null ? target + ", " : "") + from + wh + limit + ")";
	}

	// ---------------- CREATE TABLE ----------------
	/// <summary>Column and constraint list of CREATE TABLE / DECLARE @t TABLE / CREATE TYPE AS TABLE, at '('.</summary>
	public string TableBody(string name, List<string> extra, List<string> idents, List<string> colsOut = null)
	{
		ExpO("(");
		var cols = new List<string>(); var cons = new List<string>();
		string identCol = null, colPk = null; List<string> pk = null;
		do
		{
			if (P.O(")")) break;
			if (Acc("CONSTRAINT")) i++;
			if (Is("PRIMARY") || Is("UNIQUE") || Is("INDEX"))
			{
				string kind = Take().ToUpperInvariant(), ix = kind == "INDEX" ? Take() : null; Acc("KEY");
				bool u1 = Acc("UNIQUE"); if (!Acc("CLUSTERED")) Acc("NONCLUSTERED");
				var l = KeyCols(); Hints(); if (Acc("ON")) i++;
				if (kind == "PRIMARY") pk = l;
				else if (kind == "UNIQUE") cons.Add("UNIQUE (" + string.Join(", ", l.Select(Q)) + ")");
				else if (!name.StartsWith("[#") && !name.Contains("].[")) extra?.Add("CREATE " + (u1 ? "UNIQUE " : "") + "INDEX IF NOT EXISTS " + Q(name.Trim('[', ']') + "__" + ix) + " ON " + name + " (" + string.Join(", ", l.Select(Q)) + ")");
				continue;
			}
			// Table-level FOREIGN KEY and CHECK constraints are skipped up to the next comma or
			// closing parenthesis, so they are never enforced, unlike SQL Server, which rejects
			// rows that break them.
			if (Is("FOREIGN") || Is("CHECK")) { while (i < t.Count && !P.O(",") && !P.O(")")) { if (P.O("(")) SkipParens(); else i++; } continue; }
			if (P.K != 'w') throw Err();
			string col = Take();
			if (Is("AS")) throw Unsup("computed columns (" + col + ")");
			string ty = TypeName(), decl = ty == "sysname" ? "nvarchar(128)" : ty == "xml" ? "ntext" : ty.Replace("(max)", "(-1)");
			bool text = Regex.IsMatch(decl, "char|text|uniqueidentifier"), ident = false, notNull = false, cs = false, isPk = false, uq = false; string def = null;
			while (i < t.Count && !P.O(",") && !P.O(")"))
			{
				if (Acc("IDENTITY"))
				{
					ident = true;
					// The increment is skipped and never used, so identity values here always step
					// by 1, unlike SQL Server, which steps by the declared increment; only a seed
					// other than 1 is kept, through sqlite_sequence.
					if (AccO("(")) { long seed = long.Parse(Take()); ExpO(","); i++; ExpO(")"); if (seed != 1) extra?.Add("INSERT INTO " + (name.Contains("].[") ? name.Substring(0, name.IndexOf("].[") + 1) + "." : "") + "sqlite_sequence (name, seq) VALUES (" + Lit(name.Trim('[', ']')) + ", " + (seed - 1) + ")"); }
				}
				else if (Acc("NOT")) { if (Acc("FOR")) Exp("REPLICATION"); else { Exp("NULL"); notNull = true; } }
				else if (Acc("CONSTRAINT")) i++;
				else if (Acc("DEFAULT")) { Schema = true; def = Unary().S; Schema = false; }
				else if (Acc("PRIMARY")) { Exp("KEY"); isPk = true; }
				else if (Acc("UNIQUE")) uq = true;
				else if (Acc("COLLATE")) cs = Regex.IsMatch(Take(), "_CS_|_BIN2?$", RegexOptions.IgnoreCase);
				else if (Acc("CHECK")) SkipParens();
				else if (Acc("FOREIGN") || Is("REFERENCES"))
				{
					// The REFERENCES target and its ON DELETE / ON UPDATE actions are dropped, so
					// no foreign key is checked or cascaded, unlike SQL Server.
					Acc("KEY"); Exp("REFERENCES"); Name(); if (P.O("(")) SkipParens();
					while (Is("ON") && (N().W("DELETE") || N().W("UPDATE"))) { i += 3; if (t[i - 1].W("NO") || t[i - 1].W("SET")) i++; }
				}
				else if (Is("WITH") && N().O("(")) { i++; SkipParens(); }
				else if (Acc("NULL") || Acc("ROWGUIDCOL") || Acc("SPARSE") || Acc("FILESTREAM") || Acc("CLUSTERED") || Acc("NONCLUSTERED")) { }
				else throw Err();
			}
			if (ident) { identCol = col; idents?.Add(col + "\u0001" + ty); }
			if (isPk) colPk = col;
			cols.Add(Q(col) + " " + (ident ? "INTEGER PRIMARY KEY AUTOINCREMENT" : decl + (isPk ? " PRIMARY KEY" : "") + (uq ? " UNIQUE" : "")) + (notNull ? " NOT NULL" : "") +
				(def != null ? " DEFAULT (" + def + ")" : "") + (text && !ident ? cs ? " COLLATE BINARY" : " COLLATE NOCASE" : ""));
		} while (AccO(","));
		ExpO(")");
		// an identity column is SQLite's INTEGER PRIMARY KEY; another primary key becomes a UNIQUE constraint
		if (identCol != null && colPk != null && !colPk.Equals(identCol, OIC)) { int k = cols.FindIndex(x => x.StartsWith(Q(colPk) + " ")); cols[k] = cols[k].Replace(" PRIMARY KEY", " UNIQUE"); }
		if (pk != null && !(identCol != null && pk.Count == 1 && pk[0].Equals(identCol, OIC))) cons.Insert(0, (identCol != null ? "UNIQUE (" : "PRIMARY KEY (") + string.Join(", ", pk.Select(Q)) + ")");
		colsOut?.AddRange(cols);
		while (Is("ON") || Is("TEXTIMAGE_ON") || Is("FILESTREAM_ON") || Is("WITH")) { if (Acc("WITH")) SkipParens(); else i += 2; }
		return "(" + string.Join(", ", cols.Concat(cons)) + ")";
	}

	public List<string> KeyCols()
	{
		ExpO("("); var l = new List<string>();
		do { l.Add(Take()); if (!Acc("ASC")) Acc("DESC"); } while (AccO(","));
		ExpO(")"); return l;
	}

	// ---------------- expressions ----------------
	static bool IsNum(string h) => h != null && (h == "num" || Regex.IsMatch(h, "^(int|bigint|smallint|tinyint|bit|decimal|numeric|float|real|money|smallmoney)"));
	static bool IsStr(string h) => h != null && (h == "str" || Regex.IsMatch(h, "^(n?(var)?char|n?text|sysname|xml)"));
	static bool IsDate(string h) => h != null && (h.StartsWith("date") || h == "smalldatetime");
	static E B(string s) => new E(s, "bool");

	public E Expr() { var l = AndE(); while (Acc("OR")) l = B("(" + l.S + " OR " + AndE().S + ")"); return l; }
	E AndE() { var l = NotE(); while (Acc("AND")) l = B("(" + l.S + " AND " + NotE().S + ")"); return l; }
	E NotE() => Acc("NOT") ? B("(NOT " + NotE().S + ")") : Pred();

	E Pred()
	{
		var l = AddE();
		while (true)
		{
			if (P.K == 'o' && Regex.IsMatch(P.S, "^(=|<>|!=|<|>|<=|>=|!<|!>)$"))
			{
				string op = Take();
				if (Is("ALL") || Is("ANY") || Is("SOME")) throw Unsup("comparisons with " + P.U);
				var r = DateLit(AddE()); l = DateLit(l);
				if (l.Col && IsStr(r.H) && (s.ColDecl(Parts, "@col:" + l.Qual + ":" + l.Name) ?? "").StartsWith("bit", OIC)) r = new E(Convert("bit", r.S), "bit");
				op = op == "!=" ? "<>" : op == "!<" ? ">=" : op == "!>" ? "<=" : op;
				l = B("(" + l.S + " " + op + " " + r.S + (IsNum(l.H) || IsNum(r.H) ? "" : " COLLATE NOCASE") + ")");
				continue;
			}
			string ns = Is("NOT") && (N().W("LIKE") || N().W("IN") || N().W("BETWEEN")) && i++ >= 0 ? " NOT" : "";
			if (Is("LIKE") && N().K == 's' && N().S.Contains("[") && !N(2).W("ESCAPE") && i++ >= 0) { var r = AddE(); l = B("(" + ns + " __t('PATINDEX', " + r.S + ", " + l.S + ") > 0)"); }   // a [class] pattern, as PATINDEX matches it
			else if (Acc("LIKE")) { var r = AddE(); l = B("(" + l.S + ns + " LIKE " + r.S + (Acc("ESCAPE") ? " ESCAPE " + AddE().S : "") + ")"); }
			else if (Acc("IN"))
			{
				ExpO("("); string inner = Is("SELECT") || Is("WITH") ? Query(false) : ExprList(); ExpO(")");
				l = B("(" + l.S + " COLLATE NOCASE" + ns + " IN (" + inner + "))");
			}
			else if (Acc("BETWEEN")) { var a = DateLit(AddE()); Exp("AND"); l = B("(" + l.S + ns + " BETWEEN " + a.S + " AND " + DateLit(AddE()).S + ")"); }
			else if (Acc("IS")) { bool n2 = Acc("NOT"); Exp("NULL"); l = B("(" + l.S + (n2 ? " IS NOT NULL" : " IS NULL") + ")"); }
			else return l;
		}
	}

	/// <summary>A string literal compared with something, written as a date in a non-ISO form (M/d/yyyy ...), in the stored form.</summary>
	static E DateLit(E e)
	{
		if (e.H != "str" || e.S.Length < 10 || e.S[0] != '\'' || e.S.IndexOf('\'', 1) != e.S.Length - 1) return e;
		string v = e.S.Substring(1, e.S.Length - 2);
		if (!Regex.IsMatch(v, @"^\s*(\d{1,2}/\d{1,2}/\d{4}|\s+\d{4}-\d\d-\d\d|[A-Za-z]{3} +\d{1,2},? +\d{4})") || !Conv.TryDate(v, out var d)) return e;
		return new E(Lit(v.Trim().Length <= 10 ? d.ToString("yyyy-MM-dd", Conv.Inv) : Conv.Dt(d)), "str");
	}

	E AddE()
	{
		var l = MulE();
		while (P.K == 'o' && "+-&|^".Contains(P.S)) { string op = Take(); l = Arith(op, l, MulE()); }
		return l;
	}

	/// <summary>+ is string concatenation or addition; when the types are not known, __add decides per value.</summary>
	public static E Arith(string op, E l, E r)
	{
		bool num = IsNum(l.H) && IsNum(r.H);
		switch (op)
		{
			case "+":
				if (num) return new E("(" + l.S + " + " + r.S + ")", "num");
				if (IsStr(l.H) && IsStr(r.H)) return new E("(" + l.S + " || " + r.S + ")", "str");
				return new E("__add(" + l.S + ", " + r.S + ")", IsStr(l.H) || IsStr(r.H) ? "str" : IsDate(l.H) || IsDate(r.H) ? "datetime" : null);
			case "-": return num ? new E("(" + l.S + " - " + r.S + ")", "num") : new E("__sub(" + l.S + ", " + r.S + ")", IsDate(l.H) ? "datetime" : null);
			case "^": return new E("((" + l.S + " | " + r.S + ") - (" + l.S + " & " + r.S + "))", "num");
			default: return new E("(" + l.S + " " + op + " " + r.S + ")", num ? l.H == r.H ? l.H : "num" : null);
		}
	}

	E MulE()
	{
		var l = Unary();
		while (P.K == 'o' && (P.S == "*" || P.S == "/" || P.S == "%")) { string op = Take(); l = Arith(op, l, Unary()); }
		return l;
	}

	public E Unary()
	{
		if (AccO("-")) { if (P.K == 'n') return new E("-" + Take(), "num"); var x = Unary(); return new E("(- " + x.S + ")", x.H); }
		if (AccO("+")) return Unary();
		if (AccO("~")) return new E("(~ " + Unary().S + ")", "num");
		var e = Primary();
		while (Acc("COLLATE")) e = new E(e.S + (Regex.IsMatch(Take(), "_CS_|_BIN2?$", RegexOptions.IgnoreCase) ? " COLLATE BINARY" : " COLLATE NOCASE"), e.H);
		return e;
	}

	string Param(string name)
	{
		string p = "@" + Regex.Replace(name.TrimStart('@'), "[^A-Za-z0-9_]", "_");
		while (Params.TryGetValue(p, out var o) && !o.Equals(name, OIC)) p += "_";
		Params[p] = name;
		return p;
	}

	E Primary()
	{
		var x = P;
		switch (x.K)
		{
			case 'n': i++; return new E(x.S, "num");
			case 's': i++; return new E(Lit(x.S), "str");
			case 'x': i++; return new E("X'" + (x.S.Length % 2 == 1 ? "0" : "") + x.S + "'", "varbinary");
			case 'v':
				{
					i++;
					if (x.S.StartsWith("@@")) return SysVar(x.S.ToUpperInvariant());
					var v = s.GetVar(sc, x.S);
					if (v.Table != null) throw new SqlErr(137, "Must declare the scalar variable \"" + x.S + "\".");
					RefVars?.Add(x.S);
					return new E(VarMode != null && VarMode.Contains(x.S) ? "__v(" + Lit(x.S) + ")" : Param(x.S), v.Type);
				}
			case 'o':
				if (!AccO("(")) throw Err();
				if (Is("SELECT") || Is("WITH"))
				{
					var q = Query(false); ExpO(")");
					var li = LastItems;
					if (P.O(".") && N().W("VALUE") && N(2).O("("))
					{
						i += 3; if (P.K != 's' || P.S != ".") throw Unsup("XML value() paths other than '.'");
						i++; ExpO(","); string ty = Take(); ExpO(")");
						return new E("replace(replace(replace(replace((" + q + "), '&lt;', '<'), '&gt;', '>'), '&#x0D;', char(13)), '&amp;', '&')", ty.ToLowerInvariant());
					}
					return new E("(" + q + ")", li != null && li.Count == 1 ? li[0].Hint : null);
				}
				var e = Expr(); ExpO(")");
				return new E("(" + e.S + ")", e.H);
			case 'w':
				if (!x.Q)
					switch (x.U)
					{
						case "NULL": i++; return new E("NULL");
						case "CASE": i++; return Case();
						case "EXISTS": { i++; ExpO("("); var q = Query(false); ExpO(")"); return B("EXISTS (" + q + ")"); }
						case "CURRENT_TIMESTAMP": i++; return Now(true);
						// CURRENT_USER and SESSION_USER are answered as SUSER_NAME, the login,
						// while SQL Server gives the database user name (such as dbo), which can
						// differ from the login.
						case "CURRENT_USER": case "SESSION_USER": case "SYSTEM_USER": i++; return new E("__t('SUSER_NAME')", "nvarchar(128)");
					}
				if (Reserved(x) && !N().O("(")) throw Err();
				var parts = Name();
				if (P.O("(")) return Func(parts);
				if (parts.Count == 3 && parts[0] != null && parts[0].Equals("dbo", OIC)) parts.RemoveAt(0);
				if (parts.Contains(null)) throw Err();
				return new E(string.Join(".", parts.Select(Q))) { Name = parts[parts.Count - 1], Col = true, Qual = parts.Count > 1 ? parts[parts.Count - 2] : null };
		}
		throw Err();
	}

	static readonly Dictionary<string, string> SysVars = Table("IDENTITY=last_insert_rowid()|decimal(38,0) VERSION=__t('VERSION')|nvarchar(300) SERVERNAME=__t('SERVERNAME')|nvarchar(128) " +
		"SERVICENAME='MSSQLSERVER'|nvarchar(128) LANGUAGE='us_english'|nvarchar(128) DATEFIRST=7|tinyint MAX_PRECISION=38|tinyint LOCK_TIMEOUT=-1|int " +
		"TEXTSIZE=2147483647|int PROCID=0|int OPTIONS=0|int");
	static Dictionary<string, string> Table(string s) => s.Split(' ').ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));

	E SysVar(string n)
	{
		string k = n.Substring(2);
		if (Regex.IsMatch(k, "^(ROWCOUNT|ERROR|TRANCOUNT|FETCH_STATUS|NESTLEVEL)$")) { Params["@__" + k] = n; return new E("@__" + k, "int"); }
		if (k == "SPID") return new E(s.Spid.ToString(), "smallint");
		if (SysVars.TryGetValue(k, out var v)) return new E(v.Split('|')[0], v.Split('|')[1]);
		throw new SqlErr(137, "Must declare the scalar variable \"" + n + "\".");
	}

	E Case()
	{
		var sb = new StringBuilder("CASE"); string h = null;
		if (!Is("WHEN")) sb.Append(' ').Append(Expr().S);
		while (Acc("WHEN")) { sb.Append(" WHEN ").Append(Expr().S); Exp("THEN"); var r = Expr(); h = h ?? r.H; sb.Append(" THEN ").Append(r.S); }
		if (Acc("ELSE")) { var r = Expr(); h = h ?? r.H; sb.Append(" ELSE ").Append(r.S); }
		Exp("END");
		return new E(sb.Append(" END").ToString(), h);
	}

	static E Now(bool local) => new E("strftime('%Y-%m-%d %H:%M:%f', 'now'" + (local ? ", 'localtime'" : "") + ")", "datetime");

	// T-SQL function → SQLite function|hint ("0" = the first argument's hint); "=" keeps the name lower-cased
	static readonly Dictionary<string, string> Plain = Table("COALESCE==|0 NULLIF==|0 SUBSTRING=substr|str UPPER==|str LOWER==|str LTRIM==|str RTRIM==|str " +
		"TRIM==|str REPLACE==|str CHAR==|str NCHAR=char|str ASCII=unicode|int UNICODE==|int ABS==|0 SIGN==|0 CEILING=ceil|0 FLOOR==|0 POWER=pow|float " +
		"SQRT==|float EXP==|float LOG10==|float PI==|float SIN==|float COS==|float TAN==|float ASIN==|float ACOS==|float ATAN==|float ATN2=atan2|float " +
		"DEGREES==|float RADIANS==|float COUNT==|int COUNT_BIG=count|bigint SUM==|0 AVG==|0 MIN==|0 MAX==|0 STRING_AGG=group_concat|str ROW_NUMBER==|bigint " +
		"RANK==|bigint DENSE_RANK==|bigint NTILE==|bigint LAG==|0 LEAD==|0 FIRST_VALUE==|0 LAST_VALUE==|0 PERCENT_RANK==|float CUME_DIST==|float");
	// handled by __t('NAME', ...) in Functions.Call → hint
	static readonly Dictionary<string, string> Builtin = Table("LEN=int DATALENGTH=int LEFT=str RIGHT=str CHARINDEX=int PATINDEX=int REPLICATE=str SPACE=str " +
		"STUFF=str REVERSE=str QUOTENAME=nvarchar(258) STR=str FORMAT=str CONCAT=str CONCAT_WS=str CHOOSE= ROUND=0 SQUARE=float RAND=float ISDATE=int " +
		"ISNUMERIC=int EOMONTH=date DATEFROMPARTS=date DATETIMEFROMPARTS=datetime OBJECT_ID=int OBJECT_NAME=nvarchar(128) COL_LENGTH=smallint " +
		"IDENT_CURRENT=decimal(38,0) DB_NAME=nvarchar(128) DB_ID=smallint SCHEMA_NAME=nvarchar(128) SUSER_NAME=nvarchar(128) SUSER_SNAME=nvarchar(128) " +
		"USER_NAME=nvarchar(128) HOST_NAME=nvarchar(128) APP_NAME=nvarchar(128) SERVERPROPERTY=str ERROR_MESSAGE=nvarchar(4000) ERROR_NUMBER=int " +
		"ERROR_SEVERITY=int ERROR_STATE=int ERROR_LINE=int ERROR_PROCEDURE=nvarchar(128) GETDATE=datetime NEWID=uniqueidentifier LOG=float");
	static readonly string[] ColTyped = { "MIN", "MAX", "SUM", "AVG", "ISNULL", "COALESCE", "NULLIF", "ABS", "LAG", "LEAD", "FIRST_VALUE", "LAST_VALUE", "CEILING", "FLOOR", "ROUND" };
	const string NewGuid = "(upper(hex(randomblob(4))) || '-' || upper(hex(randomblob(2))) || '-4' || substr(upper(hex(randomblob(2))), 2) || '-' || " +
		"substr('89AB', 1 + (abs(random()) % 4), 1) || substr(upper(hex(randomblob(2))), 2) || '-' || upper(hex(randomblob(6))))";

	E Func(List<string> parts)
	{
		string name = parts[parts.Count - 1], u = name.ToUpperInvariant();
		ExpO("(");
		switch (u)
		{
			case "CAST": case "TRY_CAST":
				{
					var x = Expr(); Exp("AS"); string ty = TypeName(); ExpO(")");
					return new E("__t('" + (u == "CAST" ? "CONVERT" : "TRY_CONVERT") + "', " + Lit(ty) + ", " + x.S + ")", ty);
				}
			case "CONVERT": case "TRY_CONVERT":
				{
					string ty = TypeName(); ExpO(","); var x = Expr(); string st = AccO(",") ? ", " + Expr().S : ""; ExpO(")");
					return new E("__t('" + u + "', " + Lit(ty) + ", " + x.S + st + ")", ty);
				}
			case "DATEADD": case "DATEDIFF": case "DATEDIFF_BIG": case "DATEPART": case "DATENAME":
				{
					var a = new List<string> { Lit(Take()) };
					while (AccO(",")) a.Add(Expr().S);
					ExpO(")");
					return new E("__t('" + u + "', " + string.Join(", ", a) + ")", u == "DATEADD" ? "datetime" : u == "DATENAME" ? "nvarchar(30)" : u == "DATEDIFF_BIG" ? "bigint" : "int");
				}
			case "IIF":
				{
					var c = Expr(); ExpO(","); var a = Expr(); ExpO(","); var b = Expr(); ExpO(")");
					return new E("(CASE WHEN " + c.S + " THEN " + a.S + " ELSE " + b.S + " END)", a.H ?? b.H);
				}
		}
		var args = new List<E>(); bool distinct = false;
		if (u.StartsWith("COUNT") && AccO("*")) args.Add(new E("*"));
		else if (!P.O(")")) { distinct = Acc("DISTINCT"); Acc("ALL"); do args.Add(Expr()); while (AccO(",")); }
		ExpO(")");
		string al = (distinct ? "DISTINCT " : "") + string.Join(", ", args.Select(a => a.S)), h0 = args.Select(a => a.H).FirstOrDefault(h => h != null);
		E r;
		if (u == "ISNULL") r = new E("coalesce(" + al + ")", args.Count > 0 ? args[0].H ?? h0 : null);
		else if (u == "GETDATE" || u == "SYSDATETIME" || u == "SYSDATETIMEOFFSET" || u == "GETUTCDATE" || u == "SYSUTCDATETIME") r = Now(!u.Contains("UTC"));
		else if (u == "SCOPE_IDENTITY") r = new E("last_insert_rowid()", "decimal(38,0)");
		else if (u == "YEAR" || u == "MONTH" || u == "DAY") r = new E("__t('DATEPART', '" + u.ToLowerInvariant() + "', " + al + ")", "int");
		else if (u == "LOG" && args.Count == 1) r = new E("ln(" + al + ")", "float");
		else if (u == "NEWSEQUENTIALID" || (u == "NEWID" && Schema)) r = new E(NewGuid, "uniqueidentifier");
		else if (Plain.TryGetValue(u, out var m))
		{
			var sp = m.Split('|');
			if (u == "STRING_AGG" && Is("WITHIN")) { i += 2; SkipParens(); }
			r = new E((sp[0] == "=" ? u.ToLowerInvariant() : sp[0]) + "(" + al + ")", sp[1] == "0" ? h0 : sp[1]);
		}
		else if (Builtin.TryGetValue(u, out var bh)) r = new E("__t('" + u + "'" + (args.Count > 0 ? ", " + al : "") + ")", bh == "0" ? h0 : bh == "" ? null : bh);
		else
		{
			var fn = s.GetModule(parts.Count == 3 ? parts[0] : null, name);
			if (fn == null && parts.Count == 1) throw new SqlErr(195, "'" + name + "' is not a recognized built-in function name.");
			if (fn == null || fn.Kind != "FN") throw new SqlErr(4121, "Cannot find either column \"" + parts[parts.Count - 2] + "\" or the user-defined function or aggregate \"" + string.Join(".", parts) + "\", or the name is ambiguous.");
			r = new E("__udf(" + Lit(fn.Name) + (args.Count > 0 ? ", " + al : "") + ")", fn.Returns);
		}
		if (r.H == null && args.Count >= 1 && args[0].Col && ColTyped.Contains(u)) r.H = "@col:" + args[0].Qual + ":" + args[0].Name;
		if (!Acc("OVER")) return r;
		ExpO("("); var sb = new StringBuilder(" OVER (");
		if (Acc("PARTITION")) { Exp("BY"); sb.Append("PARTITION BY ").Append(ExprList()); }
		if (Acc("ORDER")) { Exp("BY"); sb.Append(" ORDER BY ").Append(OrderList()); }
		for (; !P.O(")") && i < t.Count; i++) sb.Append(' ').Append(P.K == 'n' ? P.S : P.U);
		ExpO(")");
		return new E(r.S + sb + ")", r.H);
	}
}
