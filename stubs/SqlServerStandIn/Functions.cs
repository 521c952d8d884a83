// SqlServerStandIn (stand-in for SQL Server on SQLite): value conversions with T-SQL semantics and the SQLite
// functions that T-SQL built-ins are rewritten to (__t('NAME', args...), __add, __sub, __udf).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Conv
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        public const string DtFmt = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly DateTime D1900 = new DateTime(1900, 1, 1);
        static readonly Regex DateRx = new Regex(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}(:\d{2}(\.\d{1,7})?)?)?$", RegexOptions.Compiled);
        static readonly Regex GuidRx = new Regex(@"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$", RegexOptions.Compiled);
        public static bool IsDateText(object v) => v is string s && s.Length >= 10 && DateRx.IsMatch(s);
        public static bool IsGuidText(object v) => v is string s && s.Length == 36 && GuidRx.IsMatch(s);
        public static string Dt(DateTime d) => d.ToString(DtFmt, Inv);
        public static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

        /// <summary>.NET value to what is stored in SQLite (long, double, string, byte[] or null).</summary>
        public static object Native(object v)
        {
            switch (v)
            {
                case null: return null;
                case DBNull _: return null;
                case string s: return s;
                case long l: return l;
                case int i: return (long)i;
                case short sh: return (long)sh;
                case byte b: return (long)b;
                case sbyte sb: return (long)sb;
                case uint ui: return (long)ui;
                case ushort us: return (long)us;
                case ulong ul: return (long)ul;
                case bool bo: return bo ? 1L : 0L;
                case decimal de: return de == decimal.Truncate(de) && Math.Abs(de) < long.MaxValue ? (object)(long)de : (double)de;
                case double d: return d;
                case float f: return (double)f;
                case DateTime dt: return Dt(dt);
                case DateTimeOffset dto: return Dt(dto.DateTime);
                case TimeSpan ts: return new DateTime(1900, 1, 1).Add(ts).ToString("HH:mm:ss.fff", Inv);
                case Guid g: return g.ToString("D").ToUpperInvariant();
                case byte[] bytes: return bytes;
                case char c: return c.ToString();
                default: return Convert.ToString(v, Inv);
            }
        }

        static SqlErr ConvErr(object v, string type) =>
            new SqlErr(245, "Conversion failed when converting the " + (v is string ? "nvarchar" : "value") + " value '" + ToStr(v) + "' to data type " + type + ".");

        public static bool TryNum(object v, out object n)
        {
            n = null;
            switch (v)
            {
                case long _: case double _: n = v; return true;
                case int i: n = (long)i; return true;
                case bool b: n = b ? 1L : 0L; return true;
                case decimal d: n = (double)d; return true;
                case string s:
                    s = s.Trim();
                    if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out var l)) { n = l; return true; }
                    if (double.TryParse(s, NumberStyles.Float, Inv, out var d2)) { n = d2; return true; }
                    return false;
            }
            return false;
        }

        public static long ToLong(object v)
        {
            switch (v)
            {
                case long l: return l;
                case double d: return (long)Math.Truncate(d);
                case decimal m: return (long)decimal.Truncate(m);
                case bool b: return b ? 1 : 0;
                case string s:
                    if (long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out var r)) return r;
                    throw ConvErr(v, "int");
                case DateTime dt: return (long)(dt - D1900).TotalDays;
                case byte[] bytes: { long x = 0; foreach (var b in bytes) x = (x << 8) | b; return x; }
                default: return Convert.ToInt64(v, Inv);
            }
        }
        public static double ToDouble(object v)
        {
            switch (v)
            {
                case double d: return d;
                case long l: return l;
                case string s:
                    if (double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var r)) return r;
                    throw new SqlErr(8114, "Error converting data type nvarchar to float.");
                case bool b: return b ? 1 : 0;
                default: return Convert.ToDouble(v, Inv);
            }
        }
        public static decimal ToDecimal(object v)
        {
            switch (v)
            {
                case decimal m: return m;
                case double d: return (decimal)d;
                case long l: return l;
                case string s:
                    if (decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var r)) return r;
                    throw new SqlErr(8114, "Error converting data type nvarchar to numeric.");
                case bool b: return b ? 1 : 0;
                default: return Convert.ToDecimal(v, Inv);
            }
        }
        public static bool ToBool(object v)
        {
            if (v is bool b) return b;
            if (v is string s)
            {
                s = s.Trim();
                if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                if (!TryNum(s, out var n)) throw ConvErr(v, "bit");
                v = n;
            }
            return ToDouble(v) != 0;
        }
        public static Guid ToGuid(object v)
        {
            if (v is Guid g) return g;
            if (v is byte[] b && b.Length == 16) return new Guid(b);
            if (v is string s && Guid.TryParse(s.Trim(), out var r)) return r;
            throw new SqlErr(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
        }
        public static byte[] ToBytes(object v)
        {
            switch (v)
            {
                case byte[] b: return b;
                case string s: return Encoding.Unicode.GetBytes(s);
                case Guid g: return g.ToByteArray();
                case long l: { var b = BitConverter.GetBytes((int)l); Array.Reverse(b); return b; }
                default: return Encoding.Unicode.GetBytes(ToStr(v));
            }
        }
        public static string ToStr(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return s;
                case double d: return d.ToString("G15", Inv);
                case float f: return f.ToString("G7", Inv);
                case DateTime dt: return Dt(dt);
                case Guid g: return g.ToString("D").ToUpperInvariant();
                case bool b: return b ? "1" : "0";
                case byte[] bytes: return Latin1.GetString(bytes);
                case TimeSpan ts: return ts.ToString(@"hh\:mm\:ss\.fffffff", Inv);
                default: return Convert.ToString(v, Inv);
            }
        }

        static readonly string[] Formats = {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-ddTHH:mm:ssK", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
            "yyyyMMdd HH:mm:ss.FFF", "yyyyMMdd HH:mm", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "yyyy.MM.dd", "MM/dd/yyyy", "M/d/yyyy",
            "M/d/yyyy H:mm", "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm:ss tt", "M/d/yyyy h:mm tt", "MM-dd-yyyy", "MMM d yyyy h:mmtt",
            "MMM d yyyy h:mm:ss:ffftt", "MMM d yyyy", "d MMM yyyy", "MMM d, yyyy", "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz" };
        static readonly string[] DmyFormats = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd.MM.yyyy", "dd-MM-yyyy", "dd/MM/yy" };
        static readonly string[] TimeFormats = { "HH:mm:ss", "HH:mm:ss.FFFFFFF", "HH:mm", "h:mm tt", "h:mmtt" };

        public static bool TryDate(object v, out DateTime d, int style = 0)
        {
            d = default;
            switch (v)
            {
                case DateTime dt: d = dt; return true;
                case DateTimeOffset dto: d = dto.DateTime; return true;
                case long l: d = D1900.AddDays(l); return true;
                case double f: d = D1900.AddDays(f); return true;
                case string s0:
                    {
                        string s = Regex.Replace(s0.Trim(), @"\s+", " ");
                        if (s == "") { d = D1900; return true; }
                        if ((style % 100 >= 3 && style % 100 <= 5) && DateTime.TryParseExact(s, DmyFormats, Inv, DateTimeStyles.None, out d)) return true;
                        if (DateTime.TryParseExact(s, Formats, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) { if (d.Kind == DateTimeKind.Local) d = DateTime.SpecifyKind(d, DateTimeKind.Unspecified); return true; }
                        if (DateTime.TryParseExact(s, TimeFormats, Inv, DateTimeStyles.None, out d)) { d = D1900.Add(d.TimeOfDay); return true; }
                        return DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out d);
                    }
            }
            return false;
        }
        public static DateTime ToDate(object v, int style = 0)
        {
            if (TryDate(v, out var d, style)) return d;
            throw new SqlErr(241, "Conversion failed when converting date and/or time from character string.");
        }

        public static string FormatDate(DateTime d, int style)
        {
            string f;
            switch (style)
            {
                case 0: case 100: return d.ToString("MMM", Inv) + " " + d.Day.ToString(Inv).PadLeft(2) + " " + d.Year.ToString(Inv) + " " + d.ToString("%h", Inv).PadLeft(2) + d.ToString(":mmtt", Inv);
                case 1: f = "MM/dd/yy"; break;
                case 101: f = "MM/dd/yyyy"; break;
                case 2: f = "yy.MM.dd"; break;
                case 102: f = "yyyy.MM.dd"; break;
                case 3: f = "dd/MM/yy"; break;
                case 103: f = "dd/MM/yyyy"; break;
                case 4: f = "dd.MM.yy"; break;
                case 104: f = "dd.MM.yyyy"; break;
                case 5: f = "dd-MM-yy"; break;
                case 105: f = "dd-MM-yyyy"; break;
                case 6: f = "dd MMM yy"; break;
                case 106: f = "dd MMM yyyy"; break;
                case 7: f = "MMM dd, yy"; break;
                case 107: f = "MMM dd, yyyy"; break;
                case 8: case 108: case 24: f = "HH:mm:ss"; break;
                case 9: case 109: f = "MMM dd yyyy h:mm:ss:ffftt"; break;
                case 10: f = "MM-dd-yy"; break;
                case 110: f = "MM-dd-yyyy"; break;
                case 11: f = "yy/MM/dd"; break;
                case 111: f = "yyyy/MM/dd"; break;
                case 12: f = "yyMMdd"; break;
                case 112: f = "yyyyMMdd"; break;
                case 14: case 114: f = "HH:mm:ss:fff"; break;
                case 20: case 120: f = "yyyy-MM-dd HH:mm:ss"; break;
                case 21: case 121: case 25: f = "yyyy-MM-dd HH:mm:ss.fff"; break;
                case 23: f = "yyyy-MM-dd"; break;
                case 126: case 127: f = "yyyy-MM-ddTHH:mm:ss.fff"; break;
                default: f = DtFmt; break;
            }
            return d.ToString(f, Inv);
        }

        static void ParseType(string type, out string name, out int a1, out int a2)
        {
            var m = Regex.Match(type.Trim().ToLowerInvariant(), @"^([a-z_0-9 ]+?)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?$");
            name = m.Success ? m.Groups[1].Value : type.ToLowerInvariant();
            string s1 = m.Success ? m.Groups[2].Value : "";
            a1 = s1 == "" ? -2 : s1 == "max" ? -1 : int.Parse(s1);
            a2 = m.Success && m.Groups[3].Value != "" ? int.Parse(m.Groups[3].Value) : -1;
        }

        /// <summary>T-SQL CONVERT/CAST of an SQLite value to a T-SQL type; the result is again an SQLite value.</summary>
        public static object To(string type, object v, int style = 0, bool tryMode = false, bool fromCast = true)
        {
            if (v == null || v is DBNull) return null;
            if (type == null) return Native(v);
            ParseType(type, out var n, out var a1, out var a2);
            try
            {
                switch (n)
                {
                    case "int": case "integer": case "bigint": case "smallint": case "tinyint":
                        {
                            if (v is string s && !long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out _)) throw ConvErr(v, n);
                            long r = ToLong(v is DateTime || v is long || v is double || v is string || v is byte[] ? v : Native(v));
                            bool ok = n == "bigint" || (n == "smallint" ? r >= short.MinValue && r <= short.MaxValue : n == "tinyint" ? r >= 0 && r <= 255 : r >= int.MinValue && r <= int.MaxValue);
                            if (!ok) throw new SqlErr(8115, "Arithmetic overflow error converting expression to data type " + n + ".");
                            return r;
                        }
                    case "bit": return ToBool(v) ? 1L : 0L;
                    case "decimal": case "numeric": case "dec": case "money": case "smallmoney":
                        {
                            int scale = n.EndsWith("money") ? 4 : a2 >= 0 ? a2 : 0;
                            var d = Math.Round(ToDecimal(v is string ? v : Native(v)), scale, MidpointRounding.AwayFromZero);
                            return d == decimal.Truncate(d) && Math.Abs(d) < long.MaxValue ? (object)(long)d : (double)d;
                        }
                    case "float": case "real": case "double": return ToDouble(Native(v));
                    case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname": case "xml":
                        {
                            string s;
                            if (v is string vs && style != 0 && IsDateText(vs)) s = FormatDate(ToDate(vs), style);
                            else if (v is DateTime dt) s = FormatDate(dt, style == 0 ? 121 : style);
                            else if (v is double dd && style == 0) s = dd.ToString("0.######", Inv);
                            else if (v is byte[] hb && style == 1) s = "0x" + BitConverter.ToString(hb).Replace("-", "");
                            else s = ToStr(Native(v));
                            int len = a1 == -2 ? (fromCast ? 30 : -1) : n == "sysname" ? 128 : a1;
                            if (len > 0 && s.Length > len) s = s.Substring(0, len);
                            if ((n == "char" || n == "nchar") && len > 0 && s.Length < len) s = s.PadRight(len);
                            return s;
                        }
                    case "datetime": case "smalldatetime": case "datetime2": case "datetimeoffset":
                        {
                            var d = ToDate(v, style);
                            if (n == "smalldatetime") d = new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0).AddMinutes(d.Second >= 30 ? 1 : 0);
                            return Dt(d);
                        }
                    case "date": return ToDate(v, style).ToString("yyyy-MM-dd", Inv);
                    case "time": return ToDate(v, style).ToString("HH:mm:ss.fff", Inv);
                    case "uniqueidentifier": return ToGuid(v).ToString("D").ToUpperInvariant();
                    case "binary": case "varbinary": case "image": case "timestamp": case "rowversion":
                        if (v is string hx && style == 1) { var hs = hx.Substring(2); return Enumerable.Range(0, hs.Length / 2).Select(k => Convert.ToByte(hs.Substring(2 * k, 2), 16)).ToArray(); }
                        return ToBytes(v);
                    case "sql_variant": return Native(v);
                    default: throw new SqlErr(243, "Type " + type + " is not a defined system type.");
                }
            }
            catch (SqlErr) when (tryMode) { return null; }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                if (tryMode) return null;
                throw ConvErr(v, n);
            }
        }

        // ---- date parts ----
        public static string Part(string p)
        {
            switch (p.ToLowerInvariant())
            {
                case "yy": case "yyyy": case "year": return "year";
                case "qq": case "q": case "quarter": return "quarter";
                case "mm": case "m": case "month": return "month";
                case "dy": case "y": case "dayofyear": return "dayofyear";
                case "dd": case "d": case "day": return "day";
                case "wk": case "ww": case "week": return "week";
                case "dw": case "w": case "weekday": return "weekday";
                case "hh": case "hour": return "hour";
                case "mi": case "n": case "minute": return "minute";
                case "ss": case "s": case "second": return "second";
                case "ms": case "millisecond": return "millisecond";
                case "mcs": case "microsecond": return "microsecond";
                case "ns": case "nanosecond": return "nanosecond";
                case "isowk": case "isoww": case "iso_week": return "iso_week";
            }
            throw new SqlErr(155, "'" + p + "' is not a recognized datepart option.");
        }
        public static DateTime DateAdd(string part, long n, DateTime d)
        {
            switch (Part(part))
            {
                case "year": return d.AddYears((int)n);
                case "quarter": return d.AddMonths((int)n * 3);
                case "month": return d.AddMonths((int)n);
                case "week": return d.AddDays(7 * n);
                case "hour": return d.AddHours(n);
                case "minute": return d.AddMinutes(n);
                case "second": return d.AddSeconds(n);
                case "millisecond": return d.AddMilliseconds(n);
                case "microsecond": return d.AddTicks(n * 10);
                case "nanosecond": return d.AddTicks(n / 100);
                default: return d.AddDays(n);
            }
        }
        static DateTime Trunc(DateTime d, long unit) => new DateTime(d.Ticks - d.Ticks % unit);
        public static long DateDiff(string part, DateTime a, DateTime b)
        {
            switch (Part(part))
            {
                case "year": return b.Year - a.Year;
                case "quarter": return (b.Year * 4 + (b.Month - 1) / 3) - (a.Year * 4 + (a.Month - 1) / 3);
                case "month": return (b.Year * 12 + b.Month) - (a.Year * 12 + a.Month);
                case "week": return ((b.Date.AddDays(-(int)b.DayOfWeek)) - (a.Date.AddDays(-(int)a.DayOfWeek))).Days / 7;
                case "hour": return (Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).Ticks / TimeSpan.TicksPerHour;
                case "minute": return (Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).Ticks / TimeSpan.TicksPerMinute;
                case "second": return (Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).Ticks / TimeSpan.TicksPerSecond;
                case "millisecond": return (Trunc(b, TimeSpan.TicksPerMillisecond) - Trunc(a, TimeSpan.TicksPerMillisecond)).Ticks / TimeSpan.TicksPerMillisecond;
                case "microsecond": return (b - a).Ticks / 10;
                case "nanosecond": return (b - a).Ticks * 100;
                default: return (b.Date - a.Date).Days;
            }
        }
        public static long DatePart(string part, DateTime d)
        {
            switch (Part(part))
            {
                case "year": return d.Year;
                case "quarter": return (d.Month - 1) / 3 + 1;
                case "month": return d.Month;
                case "dayofyear": return d.DayOfYear;
                case "week": return (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1;
                case "weekday": return (int)d.DayOfWeek + 1;
                case "hour": return d.Hour;
                case "minute": return d.Minute;
                case "second": return d.Second;
                case "millisecond": return d.Millisecond;
                case "microsecond": return d.Ticks % TimeSpan.TicksPerSecond / 10;
                case "nanosecond": return d.Ticks % TimeSpan.TicksPerSecond * 100;
                case "iso_week": return Inv.Calendar.GetWeekOfYear(d.AddDays(d.DayOfWeek == DayOfWeek.Sunday ? -3 : 3 - ((int)d.DayOfWeek - 1)), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                default: return d.Day;
            }
        }
    }

    [SqliteFunction(Name = "__t", Arguments = -1, FuncType = FunctionType.Scalar)]
    public sealed class TFn : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            try
            {
                var a = new object[args.Length - 1];
                for (int i = 1; i < args.Length; i++) a[i - 1] = args[i] is DBNull ? null : args[i];
                return Functions.Call((string)args[0], a) ?? (object)DBNull.Value;
            }
            catch (Exception e) { Session.Fail(e); return DBNull.Value; }
        }
    }

    [SqliteFunction(Name = "__add", Arguments = 2, FuncType = FunctionType.Scalar)]
    public sealed class AddFn : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            try { return Functions.Arith(a[0] is DBNull ? null : a[0], a[1] is DBNull ? null : a[1], true) ?? (object)DBNull.Value; }
            catch (Exception e) { Session.Fail(e); return DBNull.Value; }
        }
    }

    [SqliteFunction(Name = "__sub", Arguments = 2, FuncType = FunctionType.Scalar)]
    public sealed class SubFn : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            try { return Functions.Arith(a[0] is DBNull ? null : a[0], a[1] is DBNull ? null : a[1], false) ?? (object)DBNull.Value; }
            catch (Exception e) { Session.Fail(e); return DBNull.Value; }
        }
    }

    [SqliteFunction(Name = "__udf", Arguments = -1, FuncType = FunctionType.Scalar)]
    public sealed class UdfFn : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            try
            {
                var a = new object[args.Length - 1];
                for (int i = 1; i < args.Length; i++) a[i - 1] = args[i] is DBNull ? null : args[i];
                return Session.Cur.CallFunction((string)args[0], a) ?? (object)DBNull.Value;
            }
            catch (Exception e) { Session.Fail(e); return DBNull.Value; }
        }
    }

    static class Functions
    {
        static readonly Random Rnd = new Random();
        public static void Register()
        {
            SqliteFunction.RegisterFunction(typeof(TFn));
            SqliteFunction.RegisterFunction(typeof(AddFn));
            SqliteFunction.RegisterFunction(typeof(SubFn));
            SqliteFunction.RegisterFunction(typeof(UdfFn));
        }

        public static object Arith(object a, object b, bool add)
        {
            if (a == null || b == null) return null;
            if (add && a is string sa && b is string sb) return sa + sb;
            if (add && a is byte[] ba && b is byte[] bb) return ba.Concat(bb).ToArray();
            if (Conv.IsDateText(a) && (b is long || b is double))
                return Conv.Dt(Conv.ToDate(a).AddDays((add ? 1 : -1) * Conv.ToDouble(b)));
            if (add && Conv.IsDateText(b) && (a is long || a is double))
                return Conv.Dt(Conv.ToDate(b).AddDays(Conv.ToDouble(a)));
            if (!add && Conv.IsDateText(a) && Conv.IsDateText(b))
                return Conv.Dt(new DateTime(1900, 1, 1) + (Conv.ToDate(a) - Conv.ToDate(b)));
            // A string operand such as '1.5' is parsed as a double here and the sum succeeds. SQL
            // Server converts the string to int and raises error 245.
            if (!Conv.TryNum(a, out var x)) throw new SqlErr(245, "Conversion failed when converting the varchar value '" + Conv.ToStr(a) + "' to data type int.");
            if (!Conv.TryNum(b, out var y)) throw new SqlErr(245, "Conversion failed when converting the varchar value '" + Conv.ToStr(b) + "' to data type int.");
            if (x is long lx && y is long ly)
            {
                // Two int values that overflow the int range are added here as 64-bit longs, so an
                // error arises only past the bigint range. SQL Server raises error 8115 for int
                // overflow.
                try { return checked(add ? lx + ly : lx - ly); }
                catch (OverflowException) { throw new SqlErr(8115, "Arithmetic overflow error converting expression to data type bigint."); }
            }
            return add ? Conv.ToDouble(x) + Conv.ToDouble(y) : Conv.ToDouble(x) - Conv.ToDouble(y);
        }

        static string S(object[] a, int i) => i < a.Length ? Conv.ToStr(a[i]) : null;
        static long L(object[] a, int i) => Conv.ToLong(a[i]);
        static bool AnyNull(object[] a, int n) { for (int i = 0; i < n && i < a.Length; i++) if (a[i] == null) return true; return false; }
        static object DateOut(object input, DateTime d) => input is string s && s.Length == 10 ? d.ToString("yyyy-MM-dd", Conv.Inv) : Conv.Dt(d);

        public static object Call(string name, object[] a)
        {
            var s = Session.Cur;
            switch (name)
            {
                case "GETDATE": return Conv.Dt(DateTime.Now);
                case "GETUTCDATE": return Conv.Dt(DateTime.UtcNow);
                case "NEWID": return Guid.NewGuid().ToString("D").ToUpperInvariant();
                case "CONVERT": case "TRY_CONVERT":
                    return Conv.To((string)a[0], a[1], a.Length > 2 && a[2] != null ? (int)Conv.ToLong(a[2]) : 0, name == "TRY_CONVERT");
                case "DATEADD":
                    if (AnyNull(a, 3)) return null;
                    return DateOut(a[2], Conv.DateAdd((string)a[0], L(a, 1), Conv.ToDate(a[2])));
                case "DATEDIFF": case "DATEDIFF_BIG":
                    if (AnyNull(a, 3)) return null;
                    // DATEDIFF returns the full 64-bit count in this stub, the same as
                    // DATEDIFF_BIG. SQL Server's DATEDIFF returns int and raises an error when the
                    // count overflows it.
                    return Conv.DateDiff((string)a[0], Conv.ToDate(a[1]), Conv.ToDate(a[2]));
                case "DATEPART":
                    if (AnyNull(a, 2)) return null;
                    return Conv.DatePart((string)a[0], Conv.ToDate(a[1]));
                case "DATENAME":
                    {
                        if (AnyNull(a, 2)) return null;
                        var d = Conv.ToDate(a[1]); var p = Conv.Part((string)a[0]);
                        return p == "month" ? d.ToString("MMMM", Conv.Inv) : p == "weekday" ? d.DayOfWeek.ToString() : Conv.DatePart(p, d).ToString(Conv.Inv);
                    }
                case "EOMONTH":
                    {
                        if (a[0] == null) return null;
                        var d = Conv.ToDate(a[0]).AddMonths(a.Length > 1 && a[1] != null ? (int)L(a, 1) : 0);
                        return new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)).ToString("yyyy-MM-dd", Conv.Inv);
                    }
                case "DATEFROMPARTS":
                    if (AnyNull(a, 3)) return null;
                    return new DateTime((int)L(a, 0), (int)L(a, 1), (int)L(a, 2)).ToString("yyyy-MM-dd", Conv.Inv);
                case "DATETIMEFROMPARTS":
                    if (AnyNull(a, 7)) return null;
                    return Conv.Dt(new DateTime((int)L(a, 0), (int)L(a, 1), (int)L(a, 2), (int)L(a, 3), (int)L(a, 4), (int)L(a, 5), (int)L(a, 6)));
                case "ISDATE": return a[0] is string && Conv.TryDate(a[0], out _) ? 1L : 0L;
                case "ISNUMERIC": return a[0] is long || a[0] is double || (a[0] is string ns && double.TryParse(ns.Trim(), NumberStyles.Any, Conv.Inv, out _)) ? 1L : 0L;
                case "LEN": return a[0] == null ? null : (object)(long)Conv.ToStr(a[0]).TrimEnd(' ').Length;
                // This gives 8 for every integer, since all integers are stored as long, and two
                // bytes per character for every string. SQL Server gives 4 for an int and one byte
                // per character for a varchar.
                case "DATALENGTH": return a[0] == null ? null : a[0] is byte[] db ? db.Length : a[0] is long ? 8L : a[0] is double ? 8L : (object)(long)Encoding.Unicode.GetByteCount(Conv.ToStr(a[0]));
                // A negative length counts as zero in this stub. SQL Server raises an "Invalid
                // length parameter" error for LEFT and RIGHT.
                case "LEFT": { if (AnyNull(a, 2)) return null; var x = S(a, 0); int n = (int)Math.Max(0, L(a, 1)); return x.Length <= n ? x : x.Substring(0, n); }
                case "RIGHT": { if (AnyNull(a, 2)) return null; var x = S(a, 0); int n = (int)Math.Max(0, L(a, 1)); return x.Length <= n ? x : x.Substring(x.Length - n); }
                case "CHARINDEX":
                    {
                        if (AnyNull(a, 2)) return null;
                        string f = S(a, 0), x = S(a, 1); int st = a.Length > 2 && a[2] != null ? (int)Math.Max(1, L(a, 2)) : 1;
                        if (st > x.Length) return 0L;
                        return (long)(x.IndexOf(f, st - 1, StringComparison.OrdinalIgnoreCase) + 1);
                    }
                case "PATINDEX":
                    {
                        if (AnyNull(a, 2)) return null;
                        var m = Regex.Match(S(a, 1), LikeToRegex(S(a, 0)), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        return m.Success ? (long)(m.Index + 1) : 0L;
                    }
                // A negative count gives an empty string in this stub. SQL Server's REPLICATE
                // returns NULL for a negative count.
                case "REPLICATE": { if (AnyNull(a, 2)) return null; var sb = new StringBuilder(); for (long i = 0; i < L(a, 1); i++) sb.Append(S(a, 0)); return sb.ToString(); }
                case "SPACE": return a[0] == null ? null : new string(' ', (int)Math.Max(0, L(a, 0)));
                case "STUFF":
                    {
                        if (AnyNull(a, 3)) return null;
                        string x = S(a, 0); int st = (int)L(a, 1), n = (int)L(a, 2);
                        if (st < 1 || st > x.Length || n < 0) return null;
                        n = Math.Min(n, x.Length - st + 1);
                        return x.Substring(0, st - 1) + (S(a, 3) ?? "") + x.Substring(st - 1 + n);
                    }
                case "REVERSE": return a[0] == null ? null : new string(S(a, 0).Reverse().ToArray());
                case "QUOTENAME":
                    {
                        if (a[0] == null) return null;
                        // Input longer than 128 characters is quoted anyway in this stub. SQL
                        // Server's QUOTENAME returns NULL for such input.
                        string q = a.Length > 1 && a[1] != null ? S(a, 1) : "[";
                        if (q == "[" || q == "]") return "[" + S(a, 0).Replace("]", "]]") + "]";
                        return q + S(a, 0).Replace(q, q + q) + q;
                    }
                case "STR":
                    {
                        if (a[0] == null) return null;
                        int len = a.Length > 1 && a[1] != null ? (int)L(a, 1) : 10, dec = a.Length > 2 && a[2] != null ? (int)L(a, 2) : 0;
                        var r = Math.Round(Conv.ToDouble(a[0]), dec, MidpointRounding.AwayFromZero).ToString("F" + dec, Conv.Inv);
                        return r.Length > len ? new string('*', len) : r.PadLeft(len);
                    }
                case "FORMAT":
                    {
                        if (AnyNull(a, 2)) return null;
                        var ci = a.Length > 2 && a[2] != null ? new CultureInfo(S(a, 2)) : CultureInfo.GetCultureInfo("en-US");
                        if (Conv.IsDateText(a[0])) return Conv.ToDate(a[0]).ToString(S(a, 1), ci);
                        if (a[0] is long fl) return fl.ToString(S(a, 1), ci);
                        if (a[0] is double fd) return fd.ToString(S(a, 1), ci);
                        return S(a, 0);
                    }
                case "CONCAT": return string.Concat(a.Select(x => Conv.ToStr(x) ?? ""));
                case "CONCAT_WS": return a[0] == null ? null : string.Join(S(a, 0), a.Skip(1).Where(x => x != null).Select(Conv.ToStr));
                case "CHOOSE": { if (a[0] == null) return null; long i = L(a, 0); return i >= 1 && i < a.Length ? a[i] : null; }
                case "ROUND":
                    {
                        if (AnyNull(a, 2)) return null;
                        int d = (int)L(a, 1); bool trunc = a.Length > 2 && a[2] != null && L(a, 2) != 0;
                        if (a[0] is long rl) { if (d >= 0) return rl; long f = (long)Math.Pow(10, -d); return trunc ? rl / f * f : (long)Math.Round((double)rl / f, MidpointRounding.AwayFromZero) * f; }
                        double v = Conv.ToDouble(a[0]);
                        if (!trunc) return d >= 0 ? Math.Round(v, Math.Min(d, 15), MidpointRounding.AwayFromZero) : Math.Round(v / Math.Pow(10, -d), MidpointRounding.AwayFromZero) * Math.Pow(10, -d);
                        double p = Math.Pow(10, d); return Math.Truncate(v * p) / p;
                    }
                case "SQUARE": return a[0] == null ? null : (object)(Conv.ToDouble(a[0]) * Conv.ToDouble(a[0]));
                case "LOG": return AnyNull(a, 2) ? null : (object)(Math.Log(Conv.ToDouble(a[0])) / Math.Log(Conv.ToDouble(a[1])));
                // A seed argument is ignored, so RAND(seed) never gives a repeatable value in this
                // stub. In SQL Server the same seed gives the same result.
                case "RAND": lock (Rnd) return Rnd.NextDouble();
                case "SPLITJSON":
                    {
                        if (a[0] == null) return "[]";
                        var parts = S(a, 0).Split(new[] { S(a, 1) ?? "," }, StringSplitOptions.None);
                        return "[" + string.Join(",", parts.Select(x => "\"" + x.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"")) + "]";
                    }
                case "OBJID": return a[0] == null ? null : (object)(long)Session.ObjHash(S(a, 0));
                case "OBJECT_ID": return a[0] == null ? null : s.ObjectId(S(a, 0), a.Length > 1 ? S(a, 1) : null);
                case "OBJECT_NAME": return a[0] == null ? null : s.ObjectName(L(a, 0));
                case "COL_LENGTH": return AnyNull(a, 2) ? null : s.ColLength(S(a, 0), S(a, 1));
                case "IDENT_CURRENT": return a[0] == null ? null : s.IdentCurrent(S(a, 0));
                case "DB_NAME": return a.Length == 0 ? s.Db : a[0] == null ? null : s.DbName(L(a, 0));
                case "DB_ID": return (long)(Session.ObjHash(a.Length == 0 || a[0] == null ? s.Db : S(a, 0)) % 32000);
                // This always gives "dbo" whatever id is passed. SQL Server's SCHEMA_NAME returns
                // the name of the schema with that id, and NULL for an unknown id.
                case "SCHEMA_NAME": return "dbo";
                case "SUSER_NAME": case "SUSER_SNAME": case "USER_NAME": return s.User;
                case "HOST_NAME": return s.Host;
                case "APP_NAME": return s.App;
                case "SERVERPROPERTY": return a[0] == null ? null : s.ServerProperty(S(a, 0));
                case "SERVERNAME": return s.ServerProperty("ServerName");
                case "VERSION":
                    return "Microsoft SQL Server " + (s.ServerProperty("ProductVersion") ?? "") + " - SqlServerStandIn (a stand-in running on SQLite " + s.SqliteVersion + ")";
                case "ERROR_MESSAGE": return s.Caught.Count > 0 ? s.Caught.Peek().Message : null;
                case "ERROR_NUMBER": return s.Caught.Count > 0 ? (object)(long)s.Caught.Peek().Num : null;
                case "ERROR_SEVERITY": return s.Caught.Count > 0 ? (object)(long)s.Caught.Peek().Cls : null;
                case "ERROR_STATE": return s.Caught.Count > 0 ? (object)(long)s.Caught.Peek().State : null;
                case "ERROR_LINE": return s.Caught.Count > 0 ? (object)(long)s.Caught.Peek().Line : null;
                case "ERROR_PROCEDURE": return s.Caught.Count > 0 ? s.Caught.Peek().Proc : null;
            }
            throw new SqlErr(195, "'" + name + "' is not a recognized built-in function name.");
        }

        public static string LikeToRegex(string p)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[') { int j = p.IndexOf(']', i + 1); if (j < 0) { sb.Append("\\["); continue; } var cls = p.Substring(i + 1, j - i - 1); sb.Append('[').Append(cls.StartsWith("^") ? "^" + Regex.Escape(cls.Substring(1)).Replace("\\-", "-") : Regex.Escape(cls).Replace("\\-", "-")).Append(']'); i = j; }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.Append('$').ToString().Replace("^.*", "").Replace(".*$", "");
        }
    }
}
