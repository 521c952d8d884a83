// SqlServerStandIn: a plain stand-in for Microsoft SQL Server, for machines where no SQL Server host can be had
// (here: Linux with Mono). It is not SQL Server and does not pretend to be one beyond the wire protocol.
//
// What it does: it listens on 127.0.0.1 (default port 1433), speaks the part of TDS 7.4 that Mono's
// System.Data.SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batches, RPC calls: sp_executesql,
// sp_prepare/sp_prepexec/sp_execute/sp_unprepare and stored procedures by name, table-valued parameters, transaction-manager requests,
// attention) and runs every statement on SQLite (Mono.Data.Sqlite over Debian's libsqlite3): one SQLite file per
// database name in the --data folder. T-SQL is rewritten to SQLite by a small tokenizer and translator (Sql.cs) and
// run by the engine (Engine.cs, which also documents the name mapping of sys., INFORMATION_SCHEMA., master., msdb.);
// stored procedures, functions and table types are kept in a table of its own (__standin_objects) and interpreted.
// Nothing is canned: every result comes from SQLite data; what it cannot run is answered with a SQL Server-like error.
//
// Usage: SqlServerStandIn.exe [port] [--db <folder of *.sql>] [--data <folder>] [--catalog <name>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        public static string DataDir, DbDir, Catalog = "SQLPlanner";
        public const string LicDb = "db_SQLPlanner_Lic";

        static int Main(string[] args)
        {
            int port = 1433;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if ((a == "--db" || a == "--data" || a == "--catalog") && i + 1 < args.Length)
                {
                    string v = args[++i];
                    if (a == "--db") DbDir = v; else if (a == "--data") DataDir = v; else Catalog = v;
                }
                else if (!int.TryParse(a, out port))
                {
                    Console.Error.WriteLine("usage: SqlServerStandIn.exe [port] [--db <folder of *.sql>] [--data <folder>] [--catalog <name>]");
                    return 2;
                }
            }
            if (DataDir == null) DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin-data");
            DataDir = Path.GetFullPath(DataDir);
            Directory.CreateDirectory(DataDir);
            if (DbDir == null && Directory.Exists("Database")) DbDir = "Database";
            Functions.Register();
            Session.EnsureDb(Catalog);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SqlServerStandIn listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            int spid = 50;
            while (true)
            {
                var client = listener.AcceptTcpClient();
                var conn = new TdsConn(client, Interlocked.Increment(ref spid));
                new Thread(conn.Run) { IsBackground = true, Name = "tds-" + spid }.Start();
            }
        }
    }

    /// <summary>A TDS data type: type byte plus length/precision/scale (collation is always the server's).</summary>
    sealed class TType
    {
        public byte T; public int Len; public byte Prec, Scale;
        public static readonly byte[] Coll = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        public TType(byte t, int len = 0, byte prec = 0, byte scale = 0) { T = t; Len = len; Prec = prec; Scale = scale; }
        public bool IsVar => T == 0xE7 || T == 0xEF || T == 0xA7 || T == 0xAF || T == 0xA5 || T == 0xAD;
        public bool IsChar => T == 0xE7 || T == 0xEF || T == 0xA7 || T == 0xAF;
        public bool Plp => IsVar && Len == 0xFFFF;
        public static TType Int(int n) => new TType(0x26, n);
        public static TType NVar(int chars) => new TType(0xE7, chars > 4000 || chars < 0 ? 0xFFFF : Math.Max(chars, 1) * 2);

        /// <summary>T-SQL type name (as declared in SQLite or written in CAST) to a TDS type; null when unknown.</summary>
        public static TType FromDecl(string decl, bool bigIdentity = false)
        {
            if (string.IsNullOrWhiteSpace(decl)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(decl.Trim().ToLowerInvariant(),
                @"^\[?([a-z_0-9 ]+?)\]?\s*(?:\(\s*(-?\w+)\s*(?:,\s*(\d+)\s*)?\))?(\s.*)?$");
            if (!m.Success) return null;
            string n = m.Groups[1].Value.Trim(), a1 = m.Groups[2].Value, a2 = m.Groups[3].Value;
            int len = a1 == "" ? -2 : (a1 == "max" || !int.TryParse(a1, out var l) || l < 0) ? -1 : l;
            switch (n)
            {
                case "int": return Int(4);
                case "integer": return Int(bigIdentity ? 8 : 4);
                case "bigint": return Int(8);
                case "smallint": return Int(2);
                case "tinyint": return Int(1);
                case "bit": case "boolean": return new TType(0x68, 1);
                case "decimal": case "numeric": case "dec":
                    return new TType(0x6A, 17, (byte)(len > 0 && len <= 38 ? len : 18), (byte)(a2 != "" ? int.Parse(a2) : 0));
                case "money": return new TType(0x6E, 8);
                case "smallmoney": return new TType(0x6E, 4);
                case "float": case "double": case "double precision": return new TType(0x6D, len > 0 && len <= 24 ? 4 : 8);
                case "real": return new TType(0x6D, 4);
                case "datetime": case "smalldatetime": return new TType(0x6F, 8);
                case "datetime2": case "datetimeoffset": return new TType(0x2A, 0, 0, 7);
                case "date": return new TType(0x28);
                case "time": return new TType(0x29, 0, 0, 7);
                case "uniqueidentifier": return new TType(0x24, 16);
                case "char": case "varchar": case "nchar": case "nvarchar": case "sysname": case "character":
                case "character varying": case "national character varying": case "nvarchar2": case "string":
                    return NVar(n == "sysname" ? 128 : len == -2 ? 4000 : len);
                case "text": case "ntext": case "xml": case "sql_variant": case "clob": return NVar(-1);
                case "binary": case "varbinary": case "blob":
                    return new TType(0xA5, len == -2 ? 8000 : len < 0 || len > 8000 ? 0xFFFF : Math.Max(len, 1));
                case "image": return new TType(0xA5, 0xFFFF);
                case "timestamp": case "rowversion": return new TType(0xA5, 8);
            }
            return null;
        }

        /// <summary>Brings any value into the .NET type that the writer expects for this TDS type.</summary>
        public object Canon(object v)
        {
            if (v == null || v is DBNull) return null;
            switch (T)
            {
                case 0x26:
                    long x = Conv.ToLong(v);
                    bool ok = Len == 8 || (Len == 4 ? x >= int.MinValue && x <= int.MaxValue : Len == 2 ? x >= short.MinValue && x <= short.MaxValue : x >= 0 && x <= 255);
                    if (!ok) throw new SqlErr(8115, "Arithmetic overflow error converting expression to data type " + (Len == 4 ? "int" : Len == 2 ? "smallint" : "tinyint") + ".");
                    return x;
                case 0x68: return Conv.ToBool(v);
                case 0x6D: return Conv.ToDouble(v);
                case 0x6A: case 0x6C: return Math.Round(Conv.ToDecimal(v), Scale, MidpointRounding.AwayFromZero);
                case 0x6E: return Math.Round(Conv.ToDecimal(v), 4, MidpointRounding.AwayFromZero);
                case 0x6F: case 0x28: case 0x2A: case 0x2B: return Conv.ToDate(v);
                case 0x29: return v is TimeSpan ts ? ts : Conv.ToDate(v).TimeOfDay;
                case 0x24: return Conv.ToGuid(v);
                case 0xA5: case 0xAD: return Conv.ToBytes(v);
                default: return Conv.ToStr(v);
            }
        }
    }

    /// <summary>Writes a TDS response, cut into packets of the negotiated size.</summary>
    sealed class PW
    {
        readonly Stream s; byte[] buf; int pos = 8; byte pid = 1, type = 4;
        public int Size, Spid;
        public PW(Stream s, int size) { this.s = s; SetSize(size); }
        public void SetSize(int n) { Size = n; buf = new byte[n]; pos = 8; }
        public void Begin() { pos = 8; pid = 1; }
        public void B(int v) { if (pos >= Size) Send(false); buf[pos++] = (byte)v; }
        public void U16(int v) { B(v); B(v >> 8); }
        public void I32(int v) { B(v); B(v >> 8); B(v >> 16); B(v >> 24); }
        public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
        public void Bytes(byte[] b)
        {
            int o = 0;
            while (o < b.Length)
            {
                if (pos >= Size) Send(false);
                int n = Math.Min(Size - pos, b.Length - o);
                Buffer.BlockCopy(b, o, buf, pos, n); pos += n; o += n;
            }
        }
        public void BStr(string x) { if (x.Length > 128) x = x.Substring(0, 128); B(x.Length); Bytes(Encoding.Unicode.GetBytes(x)); }
        public void UStr(string x) { if (x.Length > 32000) x = x.Substring(0, 32000); U16(x.Length); Bytes(Encoding.Unicode.GetBytes(x)); }
        void Send(bool eom)
        {
            buf[0] = type; buf[1] = (byte)(eom ? 1 : 0); buf[2] = (byte)(pos >> 8); buf[3] = (byte)pos;
            buf[4] = (byte)(Spid >> 8); buf[5] = (byte)Spid; buf[6] = pid++; buf[7] = 0;
            s.Write(buf, 0, pos); pos = 8;
        }
        public void End() { Send(true); s.Flush(); }

        public void TypeInfo(TType t)
        {
            B(t.T);
            switch (t.T)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: B(t.Len); break;
                case 0x6A: case 0x6C: B(17); B(t.Prec); B(t.Scale); break;
                case 0x29: case 0x2A: case 0x2B: B(t.Scale); break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: U16(t.Len); Bytes(TType.Coll); break;
                case 0xA5: case 0xAD: U16(t.Len); break;
            }
        }

        static readonly DateTime D1900 = new DateTime(1900, 1, 1);
        static int TimeLen(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
        void UInt(long v, int n) { for (int i = 0; i < n; i++) { B((int)(v & 0xFF)); v >>= 8; } }

        /// <summary>Writes a value (already canonical for the type, see TType.Canon).</summary>
        public void Value(TType t, object v)
        {
            if (t.Plp)
            {
                if (v == null) { I64(-1); return; }
                byte[] b = v as byte[] ?? (t.T == 0xA7 || t.T == 0xAF ? Conv.Latin1.GetBytes((string)v) : Encoding.Unicode.GetBytes((string)v));
                I64(b.Length);
                if (b.Length > 0) { I32(b.Length); Bytes(b); }
                I32(0);
                return;
            }
            switch (t.T)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        if (v == null) { U16(0xFFFF); return; }
                        byte[] b = v as byte[] ?? (t.T == 0xA7 || t.T == 0xAF ? Conv.Latin1.GetBytes((string)v) : Encoding.Unicode.GetBytes((string)v));
                        U16(b.Length); Bytes(b); return;
                    }
            }
            if (v == null) { B(0); return; }
            switch (t.T)
            {
                case 0x26: B(t.Len); UInt((long)v, t.Len); break;
                case 0x68: B(1); B((bool)v ? 1 : 0); break;
                case 0x6D:
                    B(t.Len);
                    if (t.Len == 4) Bytes(BitConverter.GetBytes((float)(double)v)); else Bytes(BitConverter.GetBytes((double)v));
                    break;
                case 0x6E:
                    {
                        long m = (long)((decimal)v * 10000m);
                        B(t.Len);
                        if (t.Len == 4) I32((int)m); else { I32((int)(m >> 32)); I32((int)m); }
                        break;
                    }
                case 0x6A: case 0x6C:
                    {
                        decimal d = (decimal)v;
                        var mag = new BigInteger(decimal.Truncate(Math.Abs(d) * Conv.Pow10(t.Scale)));
                        var bytes = mag.ToByteArray();
                        B(17); B(d < 0 ? 0 : 1);
                        for (int i = 0; i < 16; i++) B(i < bytes.Length ? bytes[i] : 0);
                        break;
                    }
                case 0x6F:
                    {
                        var d = (DateTime)v;
                        int days = (int)(d.Date - D1900).TotalDays;
                        long ticks = (long)Math.Round(d.TimeOfDay.Ticks / 10000.0 * 0.3);
                        if (ticks >= 25920000) ticks = 25919999;
                        B(8); I32(days); I32((int)ticks);
                        break;
                    }
                case 0x28: B(3); UInt((long)((DateTime)v - DateTime.MinValue).TotalDays, 3); break;
                case 0x29:
                    {
                        int tl = TimeLen(t.Scale);
                        B(tl); UInt(((TimeSpan)v).Ticks / (long)Math.Pow(10, 7 - t.Scale), tl);
                        break;
                    }
                case 0x2A: case 0x2B:
                    {
                        var d = (DateTime)v; int tl = TimeLen(t.Scale);
                        B(tl + 3 + (t.T == 0x2B ? 2 : 0));
                        UInt(d.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - t.Scale), tl);
                        UInt((long)(d.Date - DateTime.MinValue).TotalDays, 3);
                        if (t.T == 0x2B) U16(0);
                        break;
                    }
                case 0x24: B(16); Bytes(((Guid)v).ToByteArray()); break;
                default: throw new SqlErr(50000, "SqlServerStandIn cannot send TDS type 0x" + t.T.ToString("X2") + ".");
            }
        }
    }

    /// <summary>A parameter of an RPC request as the client sent it.</summary>
    sealed class RpcParam { public string Name; public bool ByRef; public TType Type; public object Value; }

    /// <summary>The value of a table-valued parameter: its table type's name and rows.</summary>
    sealed class Tvp { public string TypeName; public List<TType> Types = new List<TType>(); public List<object[]> Rows = new List<object[]>(); }

    /// <summary>One client connection: reads TDS messages, answers them, runs SQL through its Session.</summary>
    sealed class TdsConn : ISink
    {
        readonly TcpClient tcp; readonly NetworkStream ns; readonly int spid; readonly PW w;
        Session s; bool rpc; long tranId;

        public TdsConn(TcpClient c, int spid)
        {
            tcp = c; tcp.NoDelay = true; ns = c.GetStream(); this.spid = spid;
            w = new PW(ns, 4096) { Spid = spid };
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var msg = Read(out byte type, out byte status);
                    if (msg == null) break;
                    if (!Handle(type, status, msg)) break;
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("SqlServerStandIn: connection " + spid + " failed: " + e); }
            finally
            {
                try { s?.Close(); } catch { }
                tcp.Close();
            }
        }

        byte[] Read(out byte type, out byte status)
        {
            var ms = new MemoryStream(); var h = new byte[8]; type = 0; status = 0; bool first = true;
            while (true)
            {
                if (!Fill(h, 8)) return null;
                if (first) { type = h[0]; status = h[1]; first = false; }
                int len = (h[2] << 8) | h[3];
                if (len < 8) throw new IOException("bad TDS packet");
                var b = new byte[len - 8];
                if (!Fill(b, b.Length)) return null;
                ms.Write(b, 0, b.Length);
                if ((h[1] & 1) != 0) return ms.ToArray();
            }
        }

        bool Fill(byte[] b, int n)
        {
            int o = 0;
            while (o < n) { int r = ns.Read(b, o, n - o); if (r <= 0) return false; o += r; }
            return true;
        }

        bool Handle(byte type, byte status, byte[] msg)
        {
            if (type == 0x12) { PreLogin(); return true; }
            if (type == 0x10) return Login(msg);
            if (type == 0x06) { w.Begin(); DoneTok(0xFD, 0x20, 0, 0); w.End(); return true; }
            if (s == null) return false;
            if ((status & 0x18) != 0) s.Reset();
            Session.Cur = s;
            w.Begin();
            switch (type)
            {
                case 0x01: Batch(msg); break;
                case 0x03: Rpc(msg); break;
                case 0x0E: Tm(msg); break;
                default:
                    ErrorTok(new SqlErr(50000, "SqlServerStandIn does not support TDS message type 0x" + type.ToString("X2") + " (bulk load and the like)."));
                    DoneTok(0xFD, 2, 0, 0);
                    break;
            }
            w.End();
            return true;
        }

        void PreLogin()
        {
            var opts = new List<KeyValuePair<byte, byte[]>>
            {
                new KeyValuePair<byte, byte[]>(0, new byte[] { 13, 0, 0x13, 0x88, 0, 0 }), // version 13.0.5000
                new KeyValuePair<byte, byte[]>(1, new byte[] { 2 }),                        // ENCRYPT_NOT_SUP
                new KeyValuePair<byte, byte[]>(2, new byte[] { 0 }),                        // instance OK
                new KeyValuePair<byte, byte[]>(4, new byte[] { 0 }),                        // no MARS
            };
            w.Begin();
            int off = opts.Count * 5 + 1;
            foreach (var o in opts) { w.B(o.Key); w.B(off >> 8); w.B(off); w.B(o.Value.Length >> 8); w.B(o.Value.Length); off += o.Value.Length; }
            w.B(0xFF);
            foreach (var o in opts) w.Bytes(o.Value);
            w.End();
        }

        static int U16(byte[] m, int o) => m[o] | (m[o + 1] << 8);
        static string LStr(byte[] m, int at)
        {
            int off = U16(m, at), len = U16(m, at + 2);
            return len == 0 || off + len * 2 > m.Length ? "" : Encoding.Unicode.GetString(m, off, len * 2);
        }

        bool Login(byte[] m)
        {
            int size = BitConverter.ToInt32(m, 8);
            string host = LStr(m, 36), user = LStr(m, 40), app = LStr(m, 48), db = LStr(m, 68);
            bool integrated = (m[25] & 0x80) != 0;
            if (user == "") user = integrated ? Environment.UserName : "sa";
            if (db == "") db = "master";
            w.Begin();
            if (string.Equals(db, Program.LicDb, StringComparison.OrdinalIgnoreCase))
            {
                ErrorTok(new SqlErr(18456, "Login failed for user '" + user + "'.", 14, 1));
                DoneTok(0xFD, 2, 0, 0); w.End();
                return false;
            }
            try { s = new Session(db, this) { User = user, Host = host, App = app, Spid = spid }; }
            catch (Exception e)
            {
                ErrorTok(new SqlErr(4060, "Cannot open database \"" + db + "\" requested by the login. The login failed. " + e.Message, 11, 1));
                DoneTok(0xFD, 2, 0, 0); w.End();
                return false;
            }
            if (size < 512 || size > 32767) size = 4096;
            EnvStr(1, db, "master");
            InfoTok(5701, "Changed database context to '" + db + "'.", 0);
            EnvStr(2, "us_english", "");
            EnvBytes(7, TType.Coll, new byte[0]);
            // LOGINACK
            const string prog = "Microsoft SQL Server";
            w.B(0xAD); w.U16(1 + 4 + 1 + prog.Length * 2 + 4);
            w.B(1); w.B(0x74); w.B(0); w.B(0); w.B(4);
            w.BStr(prog); w.B(13); w.B(0); w.B(0x13); w.B(0x88);
            EnvStr(4, size.ToString(), "4096");
            DoneTok(0xFD, 0, 0, 0);
            w.End();
            w.SetSize(size);
            return true;
        }

        static int AllHeaders(byte[] m)
        {
            if (m.Length < 4) return 0;
            int total = BitConverter.ToInt32(m, 0);
            return total >= 4 && total <= m.Length && total <= 4096 ? total : 0;
        }

        void Batch(byte[] m)
        {
            int p = AllHeaders(m);
            string sql = Encoding.Unicode.GetString(m, p, m.Length - p);
            rpc = false;
            bool err = false;
            try { s.ExecBatch(sql); }
            catch (SqlErr e) { ErrorTok(e); err = true; }
            catch (Exception e) { ErrorTok(new SqlErr(50000, e.Message)); err = true; Console.Error.WriteLine(e); }
            DoneTok(0xFD, err ? 2 : 0, 0, 0);
        }

        static readonly Dictionary<int, string> ProcIds = new Dictionary<int, string>
        { { 10, "sp_executesql" }, { 11, "sp_prepare" }, { 12, "sp_execute" }, { 13, "sp_prepexec" }, { 14, "sp_prepexecrpc" }, { 15, "sp_unprepare" } };

        void Rpc(byte[] m)
        {
            int p = AllHeaders(m);
            rpc = true;
            while (p < m.Length)
            {
                string name; int nl = U16(m, p); p += 2;
                if (nl == 0xFFFF) { int id = U16(m, p); p += 2; name = ProcIds.TryGetValue(id, out var n) ? n : "sp_cursor#" + id; }
                else { name = Encoding.Unicode.GetString(m, p, nl * 2); p += nl * 2; }
                p += 2; // option flags
                var pars = new List<RpcParam>();
                SqlErr perr = null;
                try
                {
                    while (p < m.Length && m[p] != 0x80 && m[p] != 0xFF && m[p] != 0xFE) pars.Add(ReadParam(m, ref p));
                }
                catch (SqlErr e) { perr = e; p = m.Length; }
                catch (Exception e) { perr = new SqlErr(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect: " + e.Message); p = m.Length; }
                if (p < m.Length) p++;
                bool last = p >= m.Length, err = false;
                int status = 0;
                try
                {
                    if (perr != null) throw perr;
                    status = s.Rpc(name, pars);
                }
                catch (SqlErr e) { ErrorTok(e); err = true; }
                catch (Exception e) { ErrorTok(new SqlErr(50000, e.Message)); err = true; Console.Error.WriteLine(e); }
                if (!err)
                {
                    w.B(0x79); w.I32(status);
                    for (int i = 0; i < pars.Count; i++)
                    {
                        var rp = pars[i];
                        if (!rp.ByRef) continue;
                        var t = OutType(rp.Type);
                        object v;
                        try { v = t.Canon(rp.Value); } catch (SqlErr) { v = null; }
                        if (t.IsChar && !t.Plp && v is string sv && sv.Length * 2 > t.Len) t = new TType(t.T, 0xFFFF);
                        if (t.IsVar && !t.IsChar && !t.Plp && v is byte[] bv && bv.Length > t.Len) t = new TType(t.T, 0xFFFF);
                        w.B(0xAC); w.U16(i); w.BStr(rp.Name ?? ""); w.B(1); w.I32(0); w.U16(0);
                        w.TypeInfo(t); w.Value(t, v);
                    }
                }
                DoneTok(0xFE, (last ? 0 : 1) | (err ? 2 : 0), 0, 0);
            }
        }

        static TType OutType(TType t)
        {
            switch (t.T)
            {
                case 0x30: return TType.Int(1);
                case 0x34: return TType.Int(2);
                case 0x38: return TType.Int(4);
                case 0x7F: return TType.Int(8);
                case 0x32: return new TType(0x68, 1);
                case 0x3B: return new TType(0x6D, 4);
                case 0x3E: return new TType(0x6D, 8);
                case 0x3C: return new TType(0x6E, 8);
                case 0x7A: return new TType(0x6E, 4);
                case 0x3D: return new TType(0x6F, 8);
                case 0x3A: return new TType(0x6F, 8);
                case 0xEF: return new TType(0xE7, t.Len);
                case 0xAF: return new TType(0xA7, t.Len);
                case 0xAD: return new TType(0xA5, t.Len);
                case 0x23: case 0x63: case 0xF1: case 0x62: return TType.NVar(-1);
                case 0x22: return new TType(0xA5, 0xFFFF);
                case 0x6C: return new TType(0x6A, 17, t.Prec, t.Scale);
                default: return t;
            }
        }

        static RpcParam ReadParam(byte[] m, ref int p)
        {
            var rp = new RpcParam();
            int nl = m[p++];
            rp.Name = Encoding.Unicode.GetString(m, p, nl * 2); p += nl * 2;
            rp.ByRef = (m[p++] & 1) != 0;
            if (m[p] == 0xF3) { p++; rp.Type = new TType(0xF3); rp.Value = ReadTvp(m, ref p); return rp; }
            rp.Type = ReadTypeInfo(m, ref p, rp.Name);
            rp.Value = ReadValue(m, ref p, rp.Type);
            return rp;
        }

        /// <summary>A table-valued parameter (TVP_TYPE_INFO, then its rows).</summary>
        static Tvp ReadTvp(byte[] m, ref int p)
        {
            var tv = new Tvp();
            for (int k = 0; k < 3; k++) { int n = m[p++]; if (k == 2) tv.TypeName = Encoding.Unicode.GetString(m, p, n * 2); p += n * 2; }
            int cnt = U16(m, p); p += 2;
            if (cnt == 0xFFFF) cnt = 0;
            var dflt = new List<bool>();
            for (int c = 0; c < cnt; c++)
            {
                p += 4; int flags = U16(m, p); p += 2;
                tv.Types.Add(ReadTypeInfo(m, ref p, "column " + (c + 1)));
                p += 1 + m[p] * 2;
                dflt.Add((flags & 0x200) != 0);
            }
            while (m[p] != 0) { byte tok = m[p++]; int n = U16(m, p); p += 2; p += tok == 0x10 ? n * 3 : n * 2; }
            p++;
            while (m[p++] == 1)
            {
                var row = new object[cnt];
                for (int c = 0; c < cnt; c++) if (!dflt[c]) row[c] = ReadValue(m, ref p, tv.Types[c]);
                tv.Rows.Add(row);
            }
            return tv;
        }

        static TType ReadTypeInfo(byte[] m, ref int p, string what)
        {
            byte t = m[p++];
            var ty = new TType(t);
            switch (t)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: ty.Len = m[p++]; break;
                case 0x6A: case 0x6C: ty.Len = m[p++]; ty.Prec = m[p++]; ty.Scale = m[p++]; break;
                case 0x28: break;
                case 0x29: case 0x2A: case 0x2B: ty.Scale = m[p++]; break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: ty.Len = U16(m, p); p += 2 + 5; break;
                case 0xA5: case 0xAD: ty.Len = U16(m, p); p += 2; break;
                case 0x23: case 0x63: ty.Len = BitConverter.ToInt32(m, p); p += 4 + 5; break;
                case 0x22: case 0x62: ty.Len = BitConverter.ToInt32(m, p); p += 4; break;
                case 0xF1:
                    if (m[p++] != 0) { p += 1 + m[p] * 2; p += 1 + m[p] * 2; p += 2 + U16(m, p) * 2; }
                    break;
                case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3B: case 0x3E: case 0x3D: case 0x3A: case 0x3C: case 0x7A: case 0x1F: break;
                default: throw new SqlErr(50000, "SqlServerStandIn does not support parameters of TDS type 0x" + t.ToString("X2") + " (" + what + ").");
            }
            return ty;
        }

        static byte[] Take(byte[] m, ref int p, int n) { var b = new byte[n]; Buffer.BlockCopy(m, p, b, 0, n); p += n; return b; }
        static long ULE(byte[] m, ref int p, int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)m[p + i] << (8 * i); p += n; return v; }
        static readonly DateTime D1900 = new DateTime(1900, 1, 1);

        static object ReadValue(byte[] m, ref int p, TType t)
        {
            switch (t.T)
            {
                case 0x1F: return null;
                case 0x30: return m[p++];
                case 0x32: return m[p++] != 0;
                case 0x34: return (short)ULE(m, ref p, 2);
                case 0x38: return (int)ULE(m, ref p, 4);
                case 0x7F: return ULE(m, ref p, 8);
                case 0x3B: { var f = BitConverter.ToSingle(m, p); p += 4; return (double)f; }
                case 0x3E: { var f = BitConverter.ToDouble(m, p); p += 8; return f; }
                case 0x3D: return DateTimeOf(m, ref p, 8);
                case 0x3A: return DateTimeOf(m, ref p, 4);
                case 0x3C: return MoneyOf(m, ref p, 8);
                case 0x7A: return MoneyOf(m, ref p, 4);
            }
            if (t.Plp || t.T == 0xF1)
            {
                ulong total = BitConverter.ToUInt64(m, p); p += 8;
                if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                while (true) { int cl = BitConverter.ToInt32(m, p); p += 4; if (cl == 0) break; ms.Write(m, p, cl); p += cl; }
                return Bin(t, ms.ToArray());
            }
            if (t.IsVar)
            {
                int n = U16(m, p); p += 2;
                if (n == 0xFFFF) return null;
                return Bin(t, Take(m, ref p, n));
            }
            if (t.T == 0x23 || t.T == 0x63 || t.T == 0x22 || t.T == 0x62)
            {
                int n = BitConverter.ToInt32(m, p); p += 4;
                if (n < 0) return null;
                var b = Take(m, ref p, n);
                if (t.T == 0x62) throw new SqlErr(50000, "sql_variant parameters are not supported by SqlServerStandIn.");
                return t.T == 0x22 ? (object)b : t.T == 0x63 ? Encoding.Unicode.GetString(b) : Conv.Latin1.GetString(b);
            }
            int len = m[p++];
            if (len == 0) return null;
            switch (t.T)
            {
                case 0x26: { long v = ULE(m, ref p, len); return len == 1 ? (object)(byte)v : len == 2 ? (object)(short)v : len == 4 ? (object)(int)v : v; }
                case 0x68: return m[p++] != 0;
                case 0x6D: { object f = len == 4 ? (object)(double)BitConverter.ToSingle(m, p) : BitConverter.ToDouble(m, p); p += len; return f; }
                case 0x6E: return MoneyOf(m, ref p, len);
                case 0x6F: return DateTimeOf(m, ref p, len);
                case 0x24: return new Guid(Take(m, ref p, 16));
                case 0x6A: case 0x6C:
                    {
                        bool pos = m[p++] == 1;
                        var mag = Take(m, ref p, len - 1);
                        var big = new BigInteger(Concat(mag, new byte[] { 0 }));
                        decimal d = (decimal)big / Conv.Pow10(t.Scale);
                        return pos ? d : -d;
                    }
                case 0x28: return DateTime.MinValue.AddDays(ULE(m, ref p, 3));
                case 0x29: return new TimeSpan(ULE(m, ref p, len) * (long)Math.Pow(10, 7 - t.Scale));
                case 0x2A: case 0x2B:
                    {
                        int tl = len - 3 - (t.T == 0x2B ? 2 : 0);
                        long ticks = ULE(m, ref p, tl) * (long)Math.Pow(10, 7 - t.Scale);
                        var d = DateTime.MinValue.AddDays(ULE(m, ref p, 3)).AddTicks(ticks);
                        if (t.T == 0x2B) { short off = (short)ULE(m, ref p, 2); d = d.AddMinutes(off); }
                        return d;
                    }
            }
            throw new SqlErr(50000, "Unsupported parameter type 0x" + t.T.ToString("X2"));
        }

        static byte[] Concat(byte[] a, byte[] b) { var r = new byte[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }
        static object Bin(TType t, byte[] b) =>
            t.T == 0xA5 || t.T == 0xAD ? (object)b : t.T == 0xA7 || t.T == 0xAF ? Conv.Latin1.GetString(b) : Encoding.Unicode.GetString(b);
        static object MoneyOf(byte[] m, ref int p, int len)
        {
            long v = len == 4 ? (int)ULE(m, ref p, 4) : ((long)(int)ULE(m, ref p, 4) << 32) | (uint)ULE(m, ref p, 4);
            return v / 10000m;
        }
        static object DateTimeOf(byte[] m, ref int p, int len)
        {
            if (len == 4) { int days = (int)ULE(m, ref p, 2), mins = (int)ULE(m, ref p, 2); return D1900.AddDays(days).AddMinutes(mins); }
            int d = (int)ULE(m, ref p, 4); long ticks = (uint)ULE(m, ref p, 4);
            return D1900.AddDays(d).AddTicks((long)Math.Round(ticks * 10000000.0 / 300.0 / 10000.0) * 10000);
        }

        /// <summary>Transaction-manager request (SqlConnection.BeginTransaction, Commit, Rollback, Save).</summary>
        void Tm(byte[] m)
        {
            int p = AllHeaders(m);
            int req = U16(m, p); p += 2;
            try
            {
                switch (req)
                {
                    case 5: // begin
                        s.BeginTran();
                        tranId++;
                        EnvBytes(8, BitConverter.GetBytes(tranId), new byte[0]);
                        break;
                    case 7: case 8: // commit, rollback
                        {
                            int nl = m[p++]; string name = Encoding.Unicode.GetString(m, p, nl * 2); p += nl * 2;
                            bool again = p < m.Length && (m[p++] & 1) != 0;
                            if (req == 7) s.Commit(); else s.Rollback(name == "" ? null : name);
                            if (s.TranCount == 0) EnvBytes(req == 7 ? 9 : 10, new byte[0], BitConverter.GetBytes(tranId));
                            if (again) { s.BeginTran(); tranId++; EnvBytes(8, BitConverter.GetBytes(tranId), new byte[0]); }
                            break;
                        }
                    case 9: // save
                        {
                            int nl = m[p++]; string name = Encoding.Unicode.GetString(m, p, nl * 2);
                            s.Save(name);
                            break;
                        }
                    default: throw new SqlErr(50000, "SqlServerStandIn does not support distributed transactions (TM request " + req + ").");
                }
                DoneTok(0xFD, 0, 0, 0);
            }
            catch (SqlErr e) { ErrorTok(e); DoneTok(0xFD, 2, 0, 0); }
        }

        // ---- tokens ----
        void DoneTok(int tok, int status, int cmd, long count) { w.B(tok); w.U16(status); w.U16(cmd); w.I64(count); }
        void EnvStr(int type, string nv, string ov) { w.B(0xE3); w.U16(3 + (nv.Length + ov.Length) * 2); w.B(type); w.BStr(nv); w.BStr(ov); }
        void EnvBytes(int type, byte[] nv, byte[] ov) { w.B(0xE3); w.U16(3 + nv.Length + ov.Length); w.B(type); w.B(nv.Length); w.Bytes(nv); w.B(ov.Length); w.Bytes(ov); }
        void MsgTok(int tok, int num, int state, int cls, string msg, string proc, int line)
        {
            if (msg.Length > 4000) msg = msg.Substring(0, 4000);
            string srv = Environment.MachineName; proc = proc ?? "";
            if (srv.Length > 128) srv = srv.Substring(0, 128);
            if (proc.Length > 128) proc = proc.Substring(0, 128);
            w.B(tok); w.U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + srv.Length * 2 + 1 + proc.Length * 2 + 4);
            w.I32(num); w.B(state); w.B(cls); w.UStr(msg); w.BStr(srv); w.BStr(proc); w.I32(line);
        }
        void ErrorTok(SqlErr e) => MsgTok(0xAA, e.Num, e.State, e.Cls, e.Message, e.Proc, e.Line);
        void InfoTok(int num, string msg, int cls) => MsgTok(0xAB, num, 1, cls, msg, "", 1);

        // ---- ISink ----
        public void Rows(ResultSet rs, bool inProc, bool count)
        {
            int n = rs.Types.Count;
            w.B(0x81); w.U16(n);
            for (int i = 0; i < n; i++) { w.I32(0); w.U16(1); w.TypeInfo(rs.Types[i]); w.BStr(rs.Names[i] ?? ""); }
            foreach (var row in rs.Rows)
            {
                w.B(0xD1);
                for (int i = 0; i < n; i++) w.Value(rs.Types[i], row[i]);
            }
            DoneTok(rpc || inProc ? 0xFF : 0xFD, 1 | (count ? 0x10 : 0), 0xC1, rs.Rows.Count);
        }
        public void Done(long n, int cmd, bool inProc, bool count) => DoneTok(rpc || inProc ? 0xFF : 0xFD, 1 | (count ? 0x10 : 0), cmd, n);
        public void Info(int num, string msg, int cls) => InfoTok(num, msg, cls);
        public void DbChanged(string db, string old)
        {
            EnvStr(1, db, old);
            InfoTok(5701, "Changed database context to '" + db + "'.", 0);
        }
    }
}
