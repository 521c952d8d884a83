// Tests of the two engines without a page: SchemaComparison.Engine (schema compare and sync
// script) and DatabaseManager (database browser). They need a PostgreSQL and a MySQL/MariaDB
// server, found through PGHOST/PGPORT/PGUSER/PGPASSWORD and MYSQL_HOST/MYSQL_PORT/MYSQL_USER/
// MYSQL_PASSWORD (defaults 127.0.0.1:5432 postgres/postgres and 127.0.0.1:3306 root/root). Each
// test makes its own databases under unique names and drops them afterwards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using DM = DatabaseManager.Core;
using DMP = DatabaseManager.Providers;
using SC = SchemaComparison.Engine;

namespace Tests
{
    internal static class EngineServers
    {
        public static DM.ConnectionInfo Pg
        {
            get { return Server("postgresql", "PGHOST", "PGPORT", "PGUSER", "PGPASSWORD", 5432, "postgres", "postgres"); }
        }

        public static DM.ConnectionInfo My
        {
            get { return Server("mysql", "MYSQL_HOST", "MYSQL_PORT", "MYSQL_USER", "MYSQL_PASSWORD", 3306, "root", "root"); }
        }

        private static DM.ConnectionInfo Server(string tech, string host, string port, string user, string pwd, int defPort, string defUser, string defPwd)
        {
            return new DM.ConnectionInfo
            {
                Technology = tech,
                Host = Env(host, "127.0.0.1"),
                Port = int.Parse(Env(port, defPort.ToString())),
                Username = Env(user, defUser),
                Password = Env(pwd, defPwd)
            };
        }

        private static string Env(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            // An empty variable falls back too, not only an unset one.
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        public static SC.ConnectionInfo Schema(DM.ConnectionInfo server, string database)
        {
            return new SC.ConnectionInfo { Host = server.Host, Port = server.Port, Username = server.Username, Password = server.Password, Database = database };
        }

        /// <summary>Runs SQL through the DatabaseManager provider and fails the test on any error.</summary>
        public static void Run(DM.ConnectionInfo server, string database, string sql)
        {
            // The multi-statement call is used so that setup SQL with several semicolon-separated
            // statements runs in one go. It passes no cancel token.
            var r = ((DM.IAdvancedProvider)DMP.ProviderFactory.GetProvider(server)).ExecuteQueryMulti(database, sql, 10, null);
            Assert.True(r.Error == null, sql + " -> " + r.Error);
        }
    }

    /// <summary>A database with a unique name, filled by setupSql and dropped on Dispose.</summary>
    internal sealed class TempDb : IDisposable
    {
        private readonly DM.ConnectionInfo _server;
        /// <summary>
        /// Guid format "N" gives lowercase hex with no hyphens. The name, for example
        /// "eng_3f2a9c1b7d04", is 16 characters and needs no quoting on either server.
        /// </summary>
        public readonly string Name = "eng_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public TempDb(DM.ConnectionInfo server, string setupSql)
        {
            _server = server;
            // A null database connects at server level, which CREATE and DROP DATABASE need.
            EngineServers.Run(server, null, "CREATE DATABASE " + Name);
            if (setupSql != null) EngineServers.Run(server, Name, setupSql);
        }

        public void Dispose()
        {
            // FORCE closes the pooled connections PostgreSQL would otherwise refuse to drop under.
            EngineServers.Run(_server, null, "DROP DATABASE IF EXISTS " + Name + (_server.Technology == "postgresql" ? " WITH (FORCE)" : ""));
        }
    }

    public class SchemaComparisonEngineTests
    {
        /// <summary>
        /// Single throws if the name matches no difference or more than one.
        /// </summary>
        private static SC.ObjectDifference Find(SC.ComparisonResult r, string name)
        {
            return r.Differences.Single(d => d.Name == name);
        }

        /// <summary>Reads both databases, compares, writes the script, runs it on the target and compares again.</summary>
        private static Tuple<SC.ComparisonResult, string, SC.ComparisonResult> CompareAndSync(SC.DbPlatform platform, DM.ConnectionInfo server, string source, string target, SC.ComparisonOptions opts = null)
        {
            opts = opts ?? new SC.ComparisonOptions();
            SC.ISchemaProvider p = SC.ProviderFactory.Create(platform);
            SC.SchemaModel s = p.ReadSchema(EngineServers.Schema(server, source), opts);
            SC.SchemaModel t = p.ReadSchema(EngineServers.Schema(server, target), opts);
            SC.ComparisonResult before = new SC.SchemaComparer(opts).Compare(s, t, SC.ProviderFactory.DisplayName(platform));
            // The script is built from the first comparison, so the order of reads and compare
            // matters.
            string script = p.GenerateSyncScript(s, t, before, opts);
            p.ExecuteScript(EngineServers.Schema(server, target), script);
            // The original source model is compared with a fresh read of the target. After a
            // correct sync, every difference is Identical.
            SC.ComparisonResult after = new SC.SchemaComparer(opts).Compare(s, p.ReadSchema(EngineServers.Schema(server, target), opts), "again");
            return Tuple.Create(before, script, after);
        }

        [Fact]
        public void PostgreSql_FindsTheMissingColumnAndIndex_AndTheScriptAddsThem()
        {
            const string common = "CREATE TABLE customers (id serial PRIMARY KEY, name text); CREATE VIEW v_c AS SELECT id FROM customers;";
            // The using blocks dispose the target before the source; each drops its own database.
            using (var src = new TempDb(EngineServers.Pg, common + "CREATE TABLE orders (id serial PRIMARY KEY, name varchar(50) NOT NULL, note text); CREATE INDEX ix_orders_name ON orders (name DESC); CREATE TABLE events (id bigserial PRIMARY KEY); CREATE VIEW v_orders AS SELECT id, name FROM orders; CREATE FUNCTION f_one() RETURNS int LANGUAGE sql AS 'SELECT 1';"))
            using (var tgt = new TempDb(EngineServers.Pg, common + "CREATE TABLE orders (id serial PRIMARY KEY, name varchar(40) NOT NULL);"))
            {
                var run = CompareAndSync(SC.DbPlatform.PostgreSql, EngineServers.Pg, src.Name, tgt.Name);
                SC.ObjectDifference orders = Find(run.Item1, "public.orders");
                Assert.Equal(SC.DiffStatus.Different, orders.Status);
                Assert.Contains("Column added: note", orders.Details);
                Assert.Contains("Index added: ix_orders_name", orders.Details);
                Assert.Contains("Column 'name' type changed: character varying(50) -> character varying(40)", orders.Details);
                // Same objects read the same way in two databases: serial columns, their sequences, views.
                Assert.Equal(SC.DiffStatus.Identical, Find(run.Item1, "public.customers").Status);
                Assert.Equal(SC.DiffStatus.Identical, Find(run.Item1, "public.v_c").Status);
                // Serial columns create sequences on both sides. Those sequences must match, not
                // show up as differences.
                Assert.DoesNotContain(run.Item1.Differences, d => d.Kind == SC.DbObjectKind.Sequence);
                // A table, a view and a routine that only the source has.
                Assert.Equal(SC.DiffStatus.OnlyInSource, Find(run.Item1, "public.events").Status);
                Assert.Equal(SC.DiffStatus.OnlyInSource, Find(run.Item1, "public.v_orders").Status);
                Assert.Contains(run.Item1.Differences, d => d.Name.StartsWith("public.f_one") && d.Status == SC.DiffStatus.OnlyInSource);
                Assert.Contains("ALTER TABLE \"public\".\"orders\" ADD COLUMN \"note\" text NULL;", run.Item2);
                Assert.Contains("CREATE INDEX \"ix_orders_name\" ON \"public\".\"orders\" (\"name\" DESC);", run.Item2);
                Assert.Contains("ALTER COLUMN \"name\" TYPE character varying(50);", run.Item2);
                // A new table's serial column must bring its sequence, or the script cannot run.
                Assert.Contains("\"id\" bigserial NOT NULL", run.Item2);
                Assert.All(run.Item3.Differences, d => Assert.Equal(SC.DiffStatus.Identical, d.Status));
            }
        }

        [Fact]
        public void MariaDb_FindsTheMissingColumnAndIndex_AndTheScriptAddsThem()
        {
            // The default holds an escaped quote. It must read the same way in both databases, or
            // customers would not be Identical.
            const string common = "CREATE TABLE customers (id int AUTO_INCREMENT PRIMARY KEY, label varchar(10) DEFAULT 'a''b'); CREATE VIEW v_c AS SELECT id FROM customers;";
            using (var src = new TempDb(EngineServers.My, common + "CREATE TABLE orders (id int PRIMARY KEY, name varchar(50) NOT NULL, note text, KEY ix_orders_name (name, id)); CREATE TABLE events (id int PRIMARY KEY); CREATE VIEW v_orders AS SELECT id, name FROM orders; CREATE FUNCTION f_one() RETURNS int DETERMINISTIC RETURN 1;"))
            using (var tgt = new TempDb(EngineServers.My, common + "CREATE TABLE orders (id int PRIMARY KEY, name varchar(40) NOT NULL);"))
            {
                var run = CompareAndSync(SC.DbPlatform.MySql, EngineServers.My, src.Name, tgt.Name);
                SC.ObjectDifference orders = Find(run.Item1, "orders");
                Assert.Equal(SC.DiffStatus.Different, orders.Status);
                Assert.Contains("Column added: note", orders.Details);
                Assert.Contains("Index added: ix_orders_name", orders.Details);
                // Only the start of the message is pinned; MySQL may add more text after the
                // types.
                Assert.Contains(orders.Details, d => d.StartsWith("Column 'name' type changed: varchar(50) -> varchar(40)"));
                // The view text names its database; it must still compare equal across two databases.
                Assert.Equal(SC.DiffStatus.Identical, Find(run.Item1, "v_c").Status);
                Assert.Equal(SC.DiffStatus.Identical, Find(run.Item1, "customers").Status);
                Assert.Equal(SC.DiffStatus.OnlyInSource, Find(run.Item1, "events").Status);
                Assert.Equal(SC.DiffStatus.OnlyInSource, Find(run.Item1, "v_orders").Status);
                Assert.Contains(run.Item1.Differences, d => d.Name.StartsWith("f_one") && d.Status == SC.DiffStatus.OnlyInSource);
                // The script switches to the target database itself.
                Assert.Contains("USE `" + tgt.Name + "`;", run.Item2);
                Assert.Contains("ADD COLUMN `note` text", run.Item2);
                Assert.Contains("ADD INDEX `ix_orders_name` (`name`, `id`)", run.Item2);
                Assert.Contains("MODIFY COLUMN `name` varchar(50)", run.Item2);
                Assert.All(run.Item3.Differences, d => Assert.Equal(SC.DiffStatus.Identical, d.Status));
            }
        }

        [Fact]
        public void MariaDb_AChangedOrMissingPrimaryKey_IsSyncedByTheScript()
        {
            // order_lines moves from a one-column key to a two-column key, while notes has no key
            // in the target. Both must end up matching the source.
            using (var src = new TempDb(EngineServers.My, "CREATE TABLE order_lines (id int, no int NOT NULL, PRIMARY KEY (id, no)); CREATE TABLE notes (id int PRIMARY KEY);"))
            using (var tgt = new TempDb(EngineServers.My, "CREATE TABLE order_lines (id int PRIMARY KEY, no int NOT NULL); CREATE TABLE notes (id int NOT NULL);"))
            {
                var run = CompareAndSync(SC.DbPlatform.MySql, EngineServers.My, src.Name, tgt.Name);
                Assert.Contains("ADD PRIMARY KEY (`id`, `no`)", run.Item2);
                Assert.All(run.Item3.Differences, d => Assert.Equal(SC.DiffStatus.Identical, d.Status));
            }
        }

        [Fact]
        public void PostgreSql_ANewTableUsingANewSequence_IsCreatedAfterIt_AndExcludedTablesAreNotDropped()
        {
            // The table's default calls nextval on a sequence that is also new, so the script must
            // create the sequence first.
            using (var src = new TempDb(EngineServers.Pg, "CREATE SEQUENCE invoice_no; CREATE TABLE invoices (id int PRIMARY KEY DEFAULT nextval('invoice_no'));"))
            using (var tgt = new TempDb(EngineServers.Pg, "CREATE TABLE archive_2024 (id int);"))
            {
                var opts = new SC.ComparisonOptions { IncludeDropsForTargetOnlyObjects = true };
                // Drops are switched on, but the excluded table must neither be dropped nor named
                // in the script.
                opts.ExcludedObjects.Add("public.archive_*");
                var run = CompareAndSync(SC.DbPlatform.PostgreSql, EngineServers.Pg, src.Name, tgt.Name, opts);
                Assert.All(run.Item3.Differences, d => Assert.Equal(SC.DiffStatus.Identical, d.Status));
                Assert.DoesNotContain("archive_2024", run.Item2);
                // Running after the sync proves the sequence default works and that archive_2024
                // still exists.
                EngineServers.Run(EngineServers.Pg, tgt.Name, "INSERT INTO invoices DEFAULT VALUES; SELECT id FROM archive_2024");
            }
        }

        private static SC.SchemaModel Model(string db, params SC.TableModel[] tables)
        {
            var m = new SC.SchemaModel { DatabaseName = db };
            // Keys are the lowercased qualified name, matching the names Find looks up, such as
            // "public.only_src".
            foreach (SC.TableModel t in tables) m.Tables[t.QualifiedName.ToLowerInvariant()] = t;
            return m;
        }

        private static SC.TableModel Table(string schema, string name, string idType = "integer")
        {
            var t = new SC.TableModel { Schema = schema, Name = name };
            t.Columns.Add(new SC.ColumnModel { Name = "id", OrdinalPosition = 1, DataType = idType });
            return t;
        }

        [Fact]
        public void ObjectsOnOneSide_AreReported_AndDroppedOnlyWhenAsked()
        {
            SC.SchemaModel src = Model("a", Table("public", "only_src"), Table("public", "both", "bigint"));
            SC.SchemaModel tgt = Model("b", Table("public", "only_tgt"), Table("public", "both"));
            var opts = new SC.ComparisonOptions();
            SC.ComparisonResult r = new SC.SchemaComparer(opts).Compare(src, tgt, "PostgreSQL");
            Assert.Equal(SC.DiffStatus.OnlyInSource, Find(r, "public.only_src").Status);
            Assert.Equal(SC.DiffStatus.OnlyInTarget, Find(r, "public.only_tgt").Status);
            // Details read source type first, then target: bigint in the source, integer in the
            // target.
            Assert.Equal(new[] { "Column 'id' type changed: bigint -> integer" }, Find(r, "public.both").Details);

            SC.ISchemaProvider p = SC.ProviderFactory.Create(SC.DbPlatform.PostgreSql);
            string safe = p.GenerateSyncScript(src, tgt, r, opts);
            Assert.Contains("CREATE TABLE \"public\".\"only_src\"", safe);
            Assert.Contains("ALTER TABLE \"public\".\"both\" ALTER COLUMN \"id\" TYPE bigint;", safe);
            Assert.DoesNotContain("DROP TABLE", safe);
            opts.IncludeDropsForTargetOnlyObjects = true;
            // With the option on, the same comparison now yields the drop.
            Assert.Contains("DROP TABLE IF EXISTS \"public\".\"only_tgt\";", p.GenerateSyncScript(src, tgt, r, opts));
            // The units always hold the drop; the option only filters the joined script.
            Assert.Contains(p.GenerateScriptUnits(src, tgt, r, new SC.ComparisonOptions()), u => u.Key == "Table::public.only_tgt");
        }

        [Fact]
        public void Options_ExcludeObjectsAndKinds_AndFoldWhitespace()
        {
            SC.SchemaModel src = Model("a", Table("public", "audit_2024"));
            SC.SchemaModel tgt = Model("b");
            // Extra spaces, a trailing newline and letter case all differ from the target text.
            // Under default options these still compare equal.
            src.Views["public.v"] = new SC.ModuleModel { Kind = SC.DbObjectKind.View, Schema = "public", Name = "v", Definition = "SELECT  1\n" };
            tgt.Views["public.v"] = new SC.ModuleModel { Kind = SC.DbObjectKind.View, Schema = "public", Name = "v", Definition = "select 1" };

            var opts = new SC.ComparisonOptions();
            Assert.Equal(SC.DiffStatus.Identical, Find(new SC.SchemaComparer(opts).Compare(src, tgt, "x"), "public.v").Status);
            opts.IgnoreWhitespaceInDefinitions = false;
            Assert.Equal(SC.DiffStatus.Different, Find(new SC.SchemaComparer(opts).Compare(src, tgt, "x"), "public.v").Status);

            // The pattern is written in upper case, so exclusion matching ignores case. The *
            // covers the year suffix.
            opts.ExcludedObjects.Add("PUBLIC.audit_*");
            // Removing View from the included kinds hides v even though it differs.
            opts.IncludedKinds.Remove(SC.DbObjectKind.View);
            Assert.Empty(new SC.SchemaComparer(opts).Compare(src, tgt, "x").Differences);
            opts.ExcludedObjects.Clear();
            // Excluding the whole schema hides every object in it, with no object pattern needed.
            opts.ExcludedSchemas.Add("public");
            Assert.Empty(new SC.SchemaComparer(opts).Compare(src, tgt, "x").Differences);
        }

        [Fact]
        public void SqlServerScript_DropsTheOldDefaultBeforeAlteringTheColumn_AndReplacesModules()
        {
            SC.TableModel s = Table("dbo", "T", "int"), t = Table("dbo", "T", "int");
            s.Columns.Add(new SC.ColumnModel { Name = "Qty", OrdinalPosition = 2, DataType = "int", DefaultDefinition = "((1))", DefaultConstraintName = "DF_T_Qty" });
            t.Columns.Add(new SC.ColumnModel { Name = "Qty", OrdinalPosition = 2, DataType = "smallint", IsNullable = true, DefaultDefinition = "((0))", DefaultConstraintName = "DF_Old" });
            SC.SchemaModel src = Model("Src", s), tgt = Model("Tgt", t);
            src.Views["dbo.v"] = new SC.ModuleModel { Kind = SC.DbObjectKind.View, Schema = "dbo", Name = "v", Definition = "CREATE VIEW dbo.v AS SELECT 1 AS x" };
            tgt.Views["dbo.v"] = new SC.ModuleModel { Kind = SC.DbObjectKind.View, Schema = "dbo", Name = "v", Definition = "CREATE VIEW dbo.v AS SELECT 2 AS x" };
            var opts = new SC.ComparisonOptions();
            string script = SC.ProviderFactory.Create(SC.DbPlatform.SqlServer).GenerateSyncScript(src, tgt, new SC.SchemaComparer(opts).Compare(src, tgt, "x"), opts);

            // SQL Server refuses to alter a column while a default constraint is bound to it. The
            // old default must go first, then the column is altered, then the new default is
            // added.
            int drop = script.IndexOf("ALTER TABLE [dbo].[T] DROP CONSTRAINT [DF_Old];");
            int alter = script.IndexOf("ALTER TABLE [dbo].[T] ALTER COLUMN [Qty] int NOT NULL;");
            int add = script.IndexOf("ALTER TABLE [dbo].[T] ADD CONSTRAINT [DF_T_Qty] DEFAULT ((1)) FOR [Qty];");
            Assert.True(drop >= 0 && drop < alter && alter < add, script);
            Assert.Contains("USE [Tgt];", script);
            // The source view's CREATE becomes CREATE OR ALTER, ending in a GO batch separator.
            // Line endings are folded so the check holds with CRLF too.
            Assert.Contains("CREATE OR ALTER VIEW dbo.v AS SELECT 1 AS x\nGO", script.Replace("\r\n", "\n"));
        }

        [Fact]
        public void Oracle_WithoutItsClientLibrary_FailsWithAClearMessage()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => SC.ProviderFactory.Create(SC.DbPlatform.Oracle)
                .TestConnection(new SC.ConnectionInfo { Host = "127.0.0.1", ServiceName = "XE", Username = "hr", Password = "x" }));
            Assert.Contains("Oracle.ManagedDataAccess", ex.Message);
            // The DatabaseManager side reports the missing library through return values and the
            // error text instead of throwing.
            DM.IDatabaseProvider dm = DMP.ProviderFactory.GetProvider(new DM.ConnectionInfo { Technology = "Oracle", Host = "127.0.0.1", DefaultDatabase = "XE" });
            Assert.False(dm.TestConnection());
            Assert.Contains("Oracle.ManagedDataAccess", dm.ExecuteQuery("HR", "SELECT 1 FROM dual").Error);
        }
    }

    public class DatabaseManagerEngineTests
    {
        /// <summary>
        /// {0} and {1} hold the function syntax, which differs per platform. PostgreSQL wraps the
        /// body in a quoted SQL string; MySQL uses RETURN. No other braces appear, so string.Format
        /// is safe to use here.
        /// </summary>
        private const string Setup =
            "CREATE TABLE items (id int PRIMARY KEY, name varchar(30) NOT NULL); " +
            "CREATE TABLE tags (item_id int, tag varchar(10), FOREIGN KEY (item_id) REFERENCES items (id)); " +
            "CREATE VIEW v_items AS SELECT id, name FROM items; " +
            "CREATE FUNCTION f_items() RETURNS int {0} (SELECT count(*) FROM items){1}; " +
            "INSERT INTO items VALUES (1, 'a'), (2, 'b'), (3, 'c');";

        [Fact]
        public void PostgreSql_ListsTablesAndColumns_AndRunsQueries()
        {
            using (var db = new TempDb(EngineServers.Pg, string.Format(Setup, "LANGUAGE sql AS 'SELECT", "'")))
            {
                DM.IDatabaseProvider p = DMP.ProviderFactory.GetProvider(EngineServers.Pg);
                Assert.True(p.TestConnection());
                Assert.Contains(p.GetDatabases(), o => o.Name == db.Name && o.Type == "Database");
                // PostgreSQL names come back schema-qualified, while GetColumns below takes the
                // bare table name.
                Assert.Equal(new[] { "public.items", "public.tags" }, p.GetTables(db.Name).Select(o => o.Name));
                Assert.Equal(new[] { "public.v_items" }, p.GetViews(db.Name).Select(o => o.Name));
                Assert.Contains(p.GetProcedures(db.Name), o => o.Name.Contains("f_items"));
                Assert.Contains("v_items", p.GetObjectScript(db.Name, "public.v_items", "View"));
                // The data type is reported without its length, unlike MySQL's varchar(30).
                Assert.Equal(new[] { "id:integer", "name:character varying" }, p.GetColumns(db.Name, "items").Select(c => c.ColumnName + ":" + c.DataType));
                AssertQueries(p, db.Name);
            }
        }

        [Fact]
        public void MySql_ListsTablesAndColumns_AndRunsQueries()
        {
            using (var db = new TempDb(EngineServers.My, string.Format(Setup, "READS SQL DATA RETURN", "")))
            {
                DM.IDatabaseProvider p = DMP.ProviderFactory.GetProvider(EngineServers.My);
                Assert.True(p.TestConnection());
                Assert.Contains(p.GetDatabases(), o => o.Name == db.Name);
                Assert.Equal(new[] { "items", "tags" }, p.GetTables(db.Name).Select(o => o.Name));
                Assert.Equal(new[] { "v_items" }, p.GetViews(db.Name).Select(o => o.Name));
                Assert.Contains(p.GetProcedures(db.Name), o => o.Name.Contains("f_items"));
                List<DM.TableColumn> cols = p.GetColumns(db.Name, "items");
                Assert.Equal(new[] { "id", "name" }, cols.Select(c => c.ColumnName));
                Assert.StartsWith("int", cols[0].DataType);
                Assert.Equal("varchar(30)", cols[1].DataType);
                Assert.Contains("CREATE TABLE `items`", p.GetObjectScript(db.Name, "items", "Table"));
                AssertQueries(p, db.Name);
            }
        }

        /// <summary>Query, limit, error, plan, batches and diagram, the same on every platform.</summary>
        private static void AssertQueries(DM.IDatabaseProvider p, string db)
        {
            // A limit of 2 on 3 rows returns two rows and flags the result as truncated.
            DM.QueryResult q = p.ExecuteQuery(db, "SELECT id, name FROM items ORDER BY id", 2);
            Assert.Null(q.Error);
            Assert.Equal(new[] { "id", "name" }, q.Columns);
            Assert.Equal(2, q.Rows.Count);
            Assert.True(q.Truncated);
            // Second row, second column: id 2 is 'b' because of ORDER BY id.
            Assert.Equal("b", q.Rows[1][1]);

            DM.QueryResult bad = p.ExecuteQuery(db, "SELECT no_such_column FROM items");
            Assert.Contains("no_such_column", bad.Error);
            Assert.Empty(bad.Rows);

            DM.ExplainResult plan = ((DM.IExplainProvider)p).ExplainPlan(db, "SELECT * FROM items WHERE id = 1");
            Assert.Null(plan.Error);
            Assert.Contains("items", plan.Plan);

            var adv = (DM.IAdvancedProvider)p;
            DM.MultiQueryResult multi = adv.ExecuteQueryMulti(db, "SELECT 1 AS a; SELECT name FROM items ORDER BY id", 10, null);
            Assert.Null(multi.Error);
            // One row from the constant select, three from items.
            Assert.Equal(new[] { 1, 3 }, multi.Results.Select(r => r.Rows.Count));
            // id > 1 matches ids 2 and 3, so 2 rows are affected. This renames them, and later
            // checks do not rely on names.
            Assert.Equal(2, adv.ExecuteQueryMulti(db, "UPDATE items SET name = 'z' WHERE id > 1", 10, null).Results.Single().RowsAffected);
            DM.MultiQueryResult failing = adv.ExecuteQueryMulti(db, "SELECT 1 AS a; SELECT no_such_column FROM items", 10, null);
            Assert.Contains("no_such_column", failing.Error);
            // Results from statements before the failing one are kept, so one result comes back
            // with the error.
            Assert.Single(failing.Results);

            Assert.Equal(2, adv.GetCatalog(db, "Tables").Count);
            // Sequences is not a supported catalog here on either platform.
            Assert.Throws<NotSupportedException>(() => adv.GetCatalog(db, "Sequences"));
            DM.DiagramResult diagram = adv.GetDatabaseDiagram(db);
            Assert.Null(diagram.Error);
            Assert.Contains(diagram.Relations, r => r.FromTable == "tags" && r.FromColumn == "item_id" && r.ToTable == "items" && r.ToColumn == "id");
            Assert.True(diagram.Tables.Single(t => t.Name == "items").Columns.Single(c => c.ColumnName == "id").IsPrimaryKey);
            DM.LineageResult lineage = adv.GetObjectLineage(db, "items");
            // Names are matched by suffix because PostgreSQL prefixes them with the schema.
            Assert.Contains(lineage.Downstream, n => n.EndsWith(".tags"));
            Assert.Contains(lineage.Downstream, n => n.EndsWith(".v_items"));
        }

        [Fact]
        public void PostgreSql_APasswordWithASemicolon_LogsIn()
        {
            string role = "eng_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // The semicolon and equals sign are connection-string separators; the login must still
            // succeed with this password.
            EngineServers.Run(EngineServers.Pg, null, "CREATE ROLE " + role + " LOGIN PASSWORD 'pa;ss=word'");
            try
            {
                // Pg builds a new ConnectionInfo on every read, so changing this copy's user and
                // password leaves other tests untouched.
                DM.ConnectionInfo user = EngineServers.Pg;
                user.Username = role;
                user.Password = "pa;ss=word";
                Assert.True(DMP.ProviderFactory.GetProvider(user).TestConnection());
            }
            finally
            {
                // Dropped in finally, so a failed assertion does not leave the role on the server.
                EngineServers.Run(EngineServers.Pg, null, "DROP ROLE " + role);
            }
        }

        [Fact]
        public void WrongPassword_AndCancelledQuery_ComeBackAsErrors()
        {
            // A fresh object from Pg, so the wrong password stays local to this test.
            DM.ConnectionInfo wrong = EngineServers.Pg;
            wrong.Password = "not-the-password";
            DM.IDatabaseProvider bad = DMP.ProviderFactory.GetProvider(wrong);
            Assert.False(bad.TestConnection());
            Assert.NotNull(bad.ExecuteQuery(null, "SELECT 1").Error);

            var p = (DM.IAdvancedProvider)DMP.ProviderFactory.GetProvider(EngineServers.Pg);
            string token = Guid.NewGuid().ToString();
            // A 30-second sleep cannot finish within the 10-second wait below, so only the cancel
            // can end it in time.
            Task<DM.MultiQueryResult> running = Task.Run(() => p.ExecuteQueryMulti(null, "SELECT pg_sleep(30)", 10, token));
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!DMP.AdoProviderBase.CancelQuery(token) && DateTime.UtcNow < deadline) Thread.Sleep(50);
            Assert.True(running.Wait(TimeSpan.FromSeconds(10)));
            Assert.NotNull(running.Result.Error);
            // Once the query has ended, its token is no longer known and a second cancel returns
            // false.
            Assert.False(DMP.AdoProviderBase.CancelQuery(token));
        }
    }
}
