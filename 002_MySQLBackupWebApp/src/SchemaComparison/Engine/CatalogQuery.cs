using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Small ADO.NET helpers shared by the schema providers: run a catalog query and read its
    /// rows as object arrays (DBNull becomes null).
    /// </summary>
    internal static class CatalogQuery
    {
        /// <summary>
        /// parameters are name/value pairs, e.g. Rows(conn, sql, "@db", "shop").
        /// </summary>
        public static List<object[]> Rows(DbConnection conn, string sql, params object[] parameters)
        {
            var rows = new List<object[]>();
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.CommandTimeout = 120;
                PrepareCommand(cmd);
                for (int i = 0; i + 1 < parameters.Length; i += 2)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = (string)parameters[i];
                    p.Value = parameters[i + 1] ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        for (int c = 0; c < r.FieldCount; c++)
                            row[c] = r.IsDBNull(c) ? null : r.GetValue(c);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public static void Execute(DbConnection conn, DbTransaction tx, string sql)
        {
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.CommandTimeout = 0;
                cmd.Transaction = tx;
                PrepareCommand(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Oracle's client binds by position and truncates LONG columns unless told otherwise;
        /// both settings are made by name so no client assembly is referenced.
        /// </summary>
        private static void PrepareCommand(DbCommand cmd)
        {
            SetIfPresent(cmd, "BindByName", true);
            SetIfPresent(cmd, "InitialLONGFetchSize", -1);
        }

        private static void SetIfPresent(object target, string property, object value)
        {
            var pi = target.GetType().GetProperty(property);
            if (pi != null && pi.CanWrite) pi.SetValue(target, value, null);
        }

        public static string Str(object v)
        {
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool Bool(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)
                || s.Equals("YES", StringComparison.OrdinalIgnoreCase) || s.Equals("Y", StringComparison.OrdinalIgnoreCase);
        }

        public static long Long(object v)
        {
            return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static int Int(object v)
        {
            return v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Model key: the qualified name in lower case, as the generators look it up.</summary>
        public static string Key(string schema, string name)
        {
            return (string.IsNullOrEmpty(schema) ? name : schema + "." + name).ToLowerInvariant();
        }

        /// <summary>
        /// Splits a script into the batches between lines that hold only the given separator
        /// (e.g. "GO" for T-SQL), ignoring case; empty batches are dropped.
        /// </summary>
        public static List<string> SplitOnSeparatorLines(string script, string separator)
        {
            var batches = new List<string>();
            var current = new System.Text.StringBuilder();
            foreach (string raw in (script ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                if (raw.Trim().Equals(separator, StringComparison.OrdinalIgnoreCase))
                {
                    AddBatch(batches, current.ToString());
                    current.Length = 0;
                    continue;
                }
                current.Append(raw).Append('\n');
            }
            AddBatch(batches, current.ToString());
            return batches;
        }

        private static void AddBatch(List<string> batches, string text)
        {
            foreach (string line in text.Split('\n'))
            {
                string t = line.Trim();
                // A batch of blank and comment lines only is not worth a round trip.
                if (t.Length > 0 && !t.StartsWith("--"))
                {
                    batches.Add(text.Trim());
                    return;
                }
            }
        }
    }
}
