using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Lets MySql.Data 6.9 work with MariaDB 10.10+ (and MySQL 8.0.30+). While opening a
    /// connection the client reads SHOW COLLATION; it fails on the collations MariaDB lists with
    /// a NULL Id, and later on every column whose character set is named "utf8mb3", a name it does
    /// not know. Named in the connection string's CommandInterceptors, this interceptor answers
    /// that query from information_schema without the NULL rows and with "utf8mb3" called "utf8"
    /// (the same character set under its older name).
    /// </summary>
    internal sealed class MySqlCollationInterceptor : BaseCommandInterceptor
    {
        /// <summary>Value for the CommandInterceptors connection string option.</summary>
        internal static string TypeName
        {
            get { return typeof(MySqlCollationInterceptor).FullName + ", " + typeof(MySqlCollationInterceptor).Assembly.GetName().Name; }
        }

        public override bool ExecuteReader(string sql, CommandBehavior behavior, ref MySqlDataReader returnValue)
        {
            if (sql == null || !sql.Trim().Equals("SHOW COLLATION", StringComparison.OrdinalIgnoreCase)) return false;
            var cmd = new MySqlCommand(
                "SELECT COLLATION_NAME AS Collation, IF(CHARACTER_SET_NAME = 'utf8mb3', 'utf8', CHARACTER_SET_NAME) AS Charset, ID AS Id " +
                "FROM information_schema.COLLATIONS WHERE ID IS NOT NULL", ActiveConnection);
            returnValue = cmd.ExecuteReader(behavior);
            return true;
        }
    }
}
