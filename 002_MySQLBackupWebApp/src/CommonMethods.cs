using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public static class CommonMethods
    {
        /// <summary>
        /// One value of the application, by key: a monitoring job's setting in AlertMe (the job's id
        /// first), whether a server already has an Azure SQL managed database monitoring job, the
        /// number of monitored instances (SUBSCRIPTION licences) or servers, else the
        /// ApplicationConfiguration value named by the key. "" when there is none.
        /// </summary>
        public static string get_scalar_value_for_application(string ID, string KEY, string EXTRA)
        {
            string sqlText;
            switch (KEY)
            {
                case "SQL_HOSTED_OSTYPE":
                    sqlText = "select top 1 [SQL_Hosted_OSType] from [AlertMe] where [JobID] = @ID";
                    break;
                case "AZUREMANAGEDSQLDB_NAME":
                    sqlText = "select top 1 [AzureManagedSQLDB_Name] from [AlertMe] where [JobID] = @ID";
                    break;
                case "PULL_QRY_PLAN_DATA":
                    sqlText = "select top 1 case when [PULL_QRY_PLAN_DATA] = 1 then 'YES' else 'NO' end from [AlertMe] where [JobID] = @ID";
                    break;
                case "IS_AZURE_SQLMDB_MONITORING_EXISTS":
                    sqlText = "select case when exists (select 1 from [AlertMe] where [ServerAddress] = @ID and [SQL_Hosted_OSType] = 'SQL Database (ManagedDB)' and isnull([IsDeleted], 0) = 0) then 'YES' else 'NO' end";
                    break;
                case "NO_OF_INSTANCE_MNTR":
                    sqlText = "select distinct [ServerAddress] from [BackupJobConfiguration] union select distinct [ServerAddress] from [AlertMe]";
                    break;
                default:
                    sqlText = "select top 1 [val] from [ApplicationConfiguration] where [ParameterDetails] = @KEY";
                    break;
            }

            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                SqlCommand cmd = new SqlCommand(sqlText, conn);
                cmd.Parameters.AddWithValue("@ID", ID ?? "");
                cmd.Parameters.AddWithValue("@KEY", KEY ?? "");
                conn.Open();
                if (KEY != "NO_OF_INSTANCE_MNTR")
                {
                    return Convert.ToString(cmd.ExecuteScalar());
                }

                // A SUBSCRIPTION licence counts SQL Server instances, the others count servers (the
                // host part of Server\Instance).
                HashSet<string> monitored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string address = dr[0].ToString();
                        monitored.Add(EXTRA == "SUBSCRIPTION" ? address : address.Split('\\')[0]);
                    }
                }
                return monitored.Count.ToString();
            }
        }

        public static string get_specific_sql_auth_conn_string(string Login_Authentication_Type, string ServerAddress, string DBName, string UserID, string PWD)
        {
            if (Login_Authentication_Type == "Azure Active Directory - Password")
            {
                return string.Format("Data Source={0};Authentication=Active Directory Password; Initial Catalog={1}; User ID={2};Password={3};", ServerAddress, DBName, UserID, PWD);
            }
            if (Login_Authentication_Type == "Azure Active Directory - Integrated")
            {
                return string.Format("Data Source={0}; Authentication=Active Directory Integrated; Initial Catalog={1}; ", ServerAddress, DBName);
            }
            if (Login_Authentication_Type == "Windows Authentication")
            {
                return string.Format("Data Source={0}; Integrated Security=true; Initial Catalog={1}; ", ServerAddress, DBName);
            }
            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerAddress, DBName, UserID, PWD);
        }
    }
}
