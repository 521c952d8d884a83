/*
 * Looks up one email setting by key from the ApplicationConfiguration table of the
 * SQLPlanner_Compact_DB database, using only rows whose ParameterDetails is EMAILSETTING, and
 * returns its value as text.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public class GetEmailCredential
    {
        /// <summary>
        /// Returns an empty string when no row matches the key. A NULL Val also comes back as
        /// empty, because DBNull converts to an empty string. A null KEYNAME throws before any
        /// query runs.
        /// </summary>
        public string GetSMTPServerSetting(string KEYNAME)
        {
            string ReturnStringValue = "";
            using (SqlConnection emailConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {

                // The key is bound as a parameter rather than joined into the SQL text, and TOP 1
                // means the read loop runs at most once.
                SqlCommand cmd1 = new SqlCommand("select top 1 Val from [ApplicationConfiguration] where ParameterDetails = 'EMAILSETTING' and Keys = @KEYNAME ", emailConnection);
                cmd1.Parameters.AddWithValue("@KEYNAME", KEYNAME.ToString());
                try
                {
                    if (emailConnection.State == System.Data.ConnectionState.Closed)
                        emailConnection.Open();
                    cmd1.CommandType = System.Data.CommandType.Text;
                    SqlDataReader dataobj = cmd1.ExecuteReader();
                    if (dataobj.HasRows)
                    {
                        while (dataobj.Read())
                        {
                            ReturnStringValue = dataobj[0].ToString();
                        }
                        dataobj.Close();
                        dataobj.Dispose();
                    }

                }
                catch (Exception error)
                {
                    throw error;
                }
                return ReturnStringValue;
            }
        }
    }
}
