/*
 * Shows disk size and free space for each server drive in a grid that can be sorted by server
 * name, free space or total size. The chosen column and direction live in view state between
 * requests, and Page_Load copies them into two fields on each postback. Each sort button updates
 * both the fields and view state, then LoadDiskStorageData builds the ORDER BY and rebinds the
 * grid. Refresh returns to the default order, server name ascending. Three public helpers turn
 * free and total size into a percentage, its text form and a colour class for a progress bar.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class ServerDiskStorage : Page
    {
        protected System.Web.UI.WebControls.LinkButton lbtnSortByServer;
        protected System.Web.UI.WebControls.LinkButton lbtnSortByFreeSpace;
        protected System.Web.UI.WebControls.LinkButton lbtnSortByTotalSize;
        protected System.Web.UI.WebControls.LinkButton lbtnRefresh;
        protected System.Web.UI.WebControls.GridView GridView_DiskStorage;

        /// <summary>
        /// These fields last for only one request, because a new page object serves each request.
        /// View state carries the values across postbacks.
        /// </summary>
        private string _currentSortBy = "ServerName";
        private string _sortDirection = "ASC";

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                ViewState["SortBy"] = "ServerName";
                ViewState["SortDirection"] = "ASC";
                LoadDiskStorageData();
            }
            else
            {
                // Load runs before button click events, so the click handlers see the sort saved
                // by the previous request.
                _currentSortBy = ViewState["SortBy"].ToString();
                _sortDirection = ViewState["SortDirection"].ToString();
            }
        }

        private void LoadDiskStorageData()
        {
            try
            {
                string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    // Only FreeSpaceGB, FullSizeGB or ServerName, and only ASC or DESC, can reach
                    // the ORDER BY text. Any other stored column falls back to ServerName, and any
                    // other direction falls back to ASC.
                    string sortColumn = (_currentSortBy == "FreeSpaceGB" || _currentSortBy == "FullSizeGB") ? _currentSortBy : "ServerName";
                    string sortDirection = _sortDirection == "DESC" ? "DESC" : "ASC";
					string orderBy = $"{sortColumn} {sortDirection}";

                    //Output format - ALL fields from view:

                    using (SqlCommand cmd = new SqlCommand("SELECT [ServerGuid], [ServerName], [DiskDriveName], [FullSizeGB], [FreeSpaceGB], [UsedSpaceGB], [Timestamp] FROM  [vw_win_all_server_storage_info] ORDER BY  " + orderBy, con))
                    {
                        cmd.CommandType = CommandType.Text;
                        // The timeout is 200 seconds instead of the default 30.
                        cmd.CommandTimeout = 200;

                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        DataTable dt = new DataTable();
                        da.Fill(dt);

                        GridView_DiskStorage.DataSource = dt;
                        GridView_DiskStorage.DataBind();
                    }
                }
            }
            catch (Exception ex)
            {
                // Single quotes in the message are escaped so the message stays inside the quoted
                // alert text, which is registered under the fixed key 'alert'.
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "alert",
                    "alert('ERROR: Failed to load disk storage data.\\n" + ex.Message.Replace("'", "\\'") + "');", true);
            }
        }
        
        protected void SortByServer_Click(object sender, EventArgs e)
        {
            // Clicking the active column flips its direction. Switching to server name from
            // another column starts ascending.
            if (ViewState["SortBy"].ToString() == "ServerName")
            {
                _sortDirection = ViewState["SortDirection"].ToString() == "ASC" ? "DESC" : "ASC";
            }
            else
            {
                _sortDirection = "ASC";
            }

            ViewState["SortBy"] = "ServerName";
            ViewState["SortDirection"] = _sortDirection;
            _currentSortBy = "ServerName";

            LoadDiskStorageData();
        }

        protected void SortByFreeSpace_Click(object sender, EventArgs e)
        {
            if (ViewState["SortBy"].ToString() == "FreeSpaceGB")
            {
                _sortDirection = ViewState["SortDirection"].ToString() == "ASC" ? "DESC" : "ASC";
            }
            else
            {
                // Switching to free space starts descending, largest first. A second click on the
                // same button flips it to ascending.
                _sortDirection = "DESC";
            }

            ViewState["SortBy"] = "FreeSpaceGB";
            ViewState["SortDirection"] = _sortDirection;
            _currentSortBy = "FreeSpaceGB";

            try
            {
                LoadDiskStorageData();
            }
            catch ( Exception ex )
            {
                JavaScriptSerializer jss = new JavaScriptSerializer();
                var u = jss.Serialize(ex.Message.ToString());
                string myjscript = String.Format("alert({0});", u);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", myjscript, true);

            }
        }

        protected void SortByTotalSize_Click(object sender, EventArgs e)
        {

            if (ViewState["SortBy"].ToString() == "FullSizeGB")
            {
                _sortDirection = ViewState["SortDirection"].ToString() == "ASC" ? "DESC" : "ASC";
            }
            else
            {
                // Total size follows the same rule: it starts descending on first selection and
                // toggles on repeat clicks.
                _sortDirection = "DESC";
            }

            ViewState["SortBy"] = "FullSizeGB";
            ViewState["SortDirection"] = _sortDirection;
            _currentSortBy = "FullSizeGB";

            try
            {
                LoadDiskStorageData();
            }
            catch (Exception ex)
            {
                JavaScriptSerializer jss = new JavaScriptSerializer();
                var u = jss.Serialize(ex.Message.ToString());
                string myjscript = String.Format("alert({0});", u);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", myjscript, true);

            }

        }


        protected void Refresh_Click(object sender, EventArgs e)
        {
            // Refresh sets the sort back to the defaults used on first load, then reloads so
            // current disk figures appear.
            ViewState["SortBy"] = "ServerName";
            ViewState["SortDirection"] = "ASC";
            _currentSortBy = "ServerName";
            _sortDirection = "ASC";

            LoadDiskStorageData();
        }
		
		// Returns the free space percentage; used to adjust the progress bar.
		public double GetFreeSpacePercentageValue(double freeSpaceGB,double totalSizeGB)  
				{  if (totalSizeGB == 0 ) 
							{ return 0; }
						else 
							{ return (freeSpaceGB / totalSizeGB) * 100.0;} }

        // Returns the free space percentage as a string.
        public string GetFreeSpacePercentage(double freeSpaceGB, double totalSizeGB)
        {
		// A zero total returns '0' instead of dividing. F0 rounds to a whole number, so 12.6 GB
		// free of 100 GB gives '13'. GetFreeSpacePercentageValue above uses the same zero rule and
		// returns the unrounded value, so 25 free of 100 gives 25.0.
		if (totalSizeGB == 0 ) 
        { return  "0";}
		else 
		{ return ((freeSpaceGB / totalSizeGB) * 100.0).ToString("F0"); }  }  


        // Returns the CSS class indicating the percentage Full. 
		public string GetProgressBarClass(double freeSpaceGB, double totalSizeGB) {
            // A zero total gets green, the same class as a drive with plenty of free space.
            if (totalSizeGB == 0) 
            { return  "green"; }
			else		
			{  var percentageUsed = ((totalSizeGB - freeSpaceGB) / totalSizeGB) * 100;
				// The thresholds use a strict 'greater than' on used space. For a 100 GB drive, 95
				// GB used (5 free) is red, exactly 90 used is yellow, 85 is yellow, and exactly 80
				// is green.
				if (percentageUsed > 90 )  { return "red"; } 
				else  
				{if (percentageUsed > 80) { return "yellow"; } 
				else {  return "green"; }}}} }
}
