using System.Configuration;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// The licence steps of the console program, on the licence code of ExecuteNow.
    /// </summary>
    public static class LicenceValidation
    {
        public static void licence_Professional_Key_Retrieve_DB()
        {
            ExecuteNow.licence_Professional_Key_Retrieve_DB();
        }

        // The dashboards show the value of LICENCE_INFO_TO_USER (followed by LICENCE_EXCEEDED_INFO)
        // to the user; a validated licence sets it back to blank.
        public static void Lic_Display_Warning_Msg_In_SQLPlanner(string message)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                SqlCommand com = new SqlCommand("update [ApplicationConfiguration] set [val] = @val where [ParameterDetails] = 'LICENCE_INFO_TO_USER'", conn);
                com.Parameters.AddWithValue("@val", message);
                conn.Open();
                com.ExecuteNonQuery();
            }
        }

        // Reports this installation (machine, address and the e-mail ids in use) to the licence server.
        public static void Upload_licence_Professional_Usage_Tracking()
        {
            ExecuteNow.upload_lic_update_in_cloud_database(ExecuteNow.Globals.LIC_ID, ExecuteNow.Globals.LIC_GUID, ExecuteNow.GetMachineName(), ExecuteNow.GetIPAddress(), ExecuteNow.Get_All_Unique_EmailID_Used_In_SQLPlanner());
        }
    }
}
