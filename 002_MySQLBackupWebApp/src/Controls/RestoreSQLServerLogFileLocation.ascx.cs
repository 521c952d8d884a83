/*
 * Lets the user pick a path on the SQL Server host's disks by browsing a TreeView that is filled
 * one level at a time, then copies the chosen path into TextBoxSelPath. BindRoots lists the fixed
 * drives through xp_fixeddrives. Selecting a node that has no children runs xp_dirtree on that
 * node's path and adds one level beneath it. Both queries go through GetData, which connects to
 * master with the server, login and password held in the Labelserver, LabelUID and LabelPWD
 * labels. Checking a node writes its full path to Session["path"], and the save button later reads
 * that key, trims the trailing backslash and hides the browser.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp.Controls
{
    public partial class RestoreSQLServerLogFileLocation : System.Web.UI.UserControl
    {
        /// <summary>
        /// The selected node's path segments, held by this control instance for one request; each
        /// handler clears it before filling it.
        /// </summary>
        public List<string> resultNodes = new List<string>();
        /// <summary>
        /// On the first GET the tree is emptied and the browse panel and save button are hidden;
        /// postbacks skip both steps, so the tree is not rebuilt on them.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                RestoreLogFile_tvwItems.Nodes.Clear();
                updatePanel1.Visible = false;
                ButtonSavePath.Visible = false;
            }
            // Root drives are read from the server on the first load once browse credentials are in
            // session.
            if (!IsPostBack && Session["BrowseServer"] != null && !string.IsNullOrEmpty((Session["BrowseServer"].ToString())) && Session["UserID"] != null & Session["Pwd"] != null)
            {
                BindRoots();
            }
        }

        /// <summary>
        /// The caller sets these three label-backed properties; GetData reads the labels directly,
        /// so they must be filled before any tree action that queries the server.
        /// </summary>
        public string Labelserver1
        {
            get
            {
                return this.Labelserver.Text;
            }
            set
            {
                this.Labelserver.Text = value;
            }
        }

        public string LabelUID1
        {
            get
            {
                return this.LabelUID.Text;
            }
            set
            {
                this.LabelUID.Text = value;
            }
        }

        public string LabelPwd1
        {
            get
            {
                return this.LabelPWD.Text;
            }
            set
            {
                this.LabelPWD.Text = value;
            }
        }

        /// <summary>
        /// Returns the text box text, which Button_SavePath fills with the saved path minus its
        /// trailing backslash.
        /// </summary>
        public string TextBoxServerDiskSelectedPath
        {
            get
            {
                return this.TextBoxSelPath.Text.ToString();
            }
        }

        /// <summary>
        /// Runs before each render: empties resultNodes and attaches the client click handler to
        /// the tree's markup, so a click in the tree also calls the named client function.
        /// </summary>
        private void Page_PreRender(object sender, EventArgs e)
        {
            resultNodes.Clear();
            RestoreLogFile_tvwItems.Attributes.Add("OnClick", "client_OnTreeNodeCheckedRestLog(event)");
        }

        /// <summary>
        /// Rebuilds the top level of the tree from the server's fixed drives and discards any
        /// expanded nodes; any failure, including opening the connection, is shown as a browser
        /// alert instead of being thrown.
        /// </summary>
        private void BindRoots()
        {
            RestoreLogFile_tvwItems.Nodes.Clear();
            try
            {
                // xp_fixeddrives returns a drive letter and its free megabytes; the table variable
                // adds an identity ID so each row gets a numeric key, and the select appends a
                // colon, e.g. drive C becomes "C:" with ID 1.
                string strQuery = "Declare @DriveList table(ID INT IDENTITY(1, 1), DriveName nvarchar(5), MBFree numeric(16, 2)) Insert into @DriveList(DriveName, MBFree) EXEC master..xp_fixeddrives select ID, DriveName+':' from @DriveList";
                SqlDataReader reader = this.GetData(strQuery);
                while (reader.Read())
                {
                    // Node text is the display name and path segment ("C:"); node value is the row
                    // ID, which tvwItems_SelectedNodeChanged later converts to an int.
                    TreeNode node = new TreeNode(reader[1].ToString(), reader[0].ToString());
                    RestoreLogFile_tvwItems.Nodes.Add(node);
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                // Serializing the message yields a quoted, escaped JavaScript string literal, so
                // quotes or line breaks in it do not end the alert call early.
                string json = new JavaScriptSerializer().Serialize((ex.Message.ToString()));
                // define the javascript to alert the user
                string script = string.Format("alert({0});", json);
                // add the javascript to the page
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Adds one level of entries under node for the directory fullpath; unlike BindRoots it has
        /// no catch, so a query failure propagates to the selection handler.
        /// </summary>
        private void BindChilds(TreeNode node, int parentNodeID, string fullpath)
        {
            // xp_dirtree with depth 1 and file flag 1 lists the immediate subdirectories and files
            // of @folderpath; each row gets an identity ID as the drives do, and only ID and name
            // are selected.
            string strQuery = "Declare @DirNames table(ID INT IDENTITY(1, 1), DriveName nvarchar(500), Depth int, Is_File int) insert into @DirNames EXEC master.dbo.xp_dirtree @folderpath, 1, 1 select ID, DriveName from @DirNames ";
            // The path goes in as a typed NVarChar(4000) parameter instead of being spliced into
            // the SQL text.
            SqlParameter folderPath = new SqlParameter("@folderpath", SqlDbType.NVarChar, 4000);
            folderPath.Value = fullpath.ToString();
            SqlDataReader reader = this.GetData(strQuery, folderPath);
            while (reader.Read())
            {
                TreeNode node1 = new TreeNode(reader[1].ToString(), reader[0].ToString());
                node.ChildNodes.Add(node1);
            }
            reader.Close();
        }

        /// <summary>
        /// Collects node texts from node up to its root, leaf first; it appends without clearing
        /// resultNodes, so callers clear the list beforehand.
        /// </summary>
        private void GetNodesToRoot(TreeNode node)
        {
            if (node == null)
            {
                return;
            }
            resultNodes.Add(node.Text);
            GetNodesToRoot(node.Parent);
        }
        /// <summary>
        /// A node is queried only while it has no children, so a folder with entries is listed once
        /// and reselecting it does nothing, while an empty folder is queried again on each
        /// selection.
        /// </summary>
        protected void tvwItems_SelectedNodeChanged(object sender, EventArgs e)
        {
            if (RestoreLogFile_tvwItems.SelectedNode.ChildNodes.Count <= 0)
            {
                resultNodes.Clear();
                GetNodesToRoot(RestoreLogFile_tvwItems.SelectedNode);

                // The loop walks resultNodes backwards to build a root-first path with a backslash
                // after each segment; e.g. leaf Logs under D: gives ["Logs","D:"] and then
                // "D:\Logs\".
                int j = 0;
                bool I = true;
                Session["nodepath1"] = "";
                for (int i = resultNodes.Count; i > 0; i--)
                {
                    if (I)
                    {
                        j = resultNodes.Count - 1;
                        I = false;
                    }
                    if (j >= 0)
                    {
                        Session["nodepath1"] = Session["nodepath1"].ToString() + resultNodes[j].ToString() + "\\";
                        j--;
                    }
                }

                // The trailing backslash stays, so xp_dirtree receives a folder path such as
                // "D:\Logs\"; the node value must parse as an int, or Convert.ToInt32 throws
                // before the query runs.
                BindChilds(RestoreLogFile_tvwItems.SelectedNode, Convert.ToInt32(RestoreLogFile_tvwItems.SelectedNode.Value), Session["nodepath1"].ToString());
                RestoreLogFile_tvwItems.SelectedNode.Expand();
            }

        }

        /// <summary>
        /// Opens a new connection to master on every call, using SQL login credentials taken from
        /// the labels.
        /// </summary>
        private SqlDataReader GetData(string commandText, params SqlParameter[] parameters)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = this.Labelserver.Text.ToString();
            builder.InitialCatalog = "master";
            builder.UserID = this.LabelUID.Text.ToString();
            builder.Password = this.LabelPWD.Text.ToString();
            SqlConnection connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            SqlCommand command = new SqlCommand(commandText, connection);
            command.Parameters.AddRange(parameters);
            // CloseConnection ties the connection to the reader, so callers must Close the reader
            // to release it.
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }
        /// <summary>
        /// Records the checked node's full path for Button_SavePath; unchecking writes nothing, so
        /// Session["path"] keeps the last checked path, and the other browse controls write the
        /// same session key.
        /// </summary>
        protected void tvwItems_TreeNodeCheckChanged(object sender, TreeNodeEventArgs e)
        {
            resultNodes.Clear();
            string tCheckValue = e.Node.Text.ToString();
            if (e.Node.Checked == true)
            {
                if (e.Node.Text.ToString() == tCheckValue.ToString())
                {
                    // Reset first so the path comes only from this node; the same leaf-to-root
                    // walk and reverse join as the selection handler then give e.g. "D:\Logs\".
                    Session["path"] = "";
                    GetNodesToRoot(e.Node);

                    int j = 0;
                    bool I = true;

                    for (int i = resultNodes.Count; i > 0; i--)
                    {
                        if (I)
                        {
                            j = resultNodes.Count - 1;
                            I = false;
                        }
                        if (j >= 0)
                        {
                            Session["path"] = Session["path"].ToString() + resultNodes[j].ToString() + "\\";
                            j--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the browser: shows the panel and save button, then reloads the drive list, which
        /// replaces any previously expanded tree.
        /// </summary>
        protected void Button1_Click(object sender, EventArgs e)
        {
            updatePanel1.Visible = true;

            ButtonSavePath.Visible = true;
            try
            {
                BindRoots();
            }
            catch (Exception ex)
            {
                string json = new JavaScriptSerializer().Serialize((ex.Message.ToString()));
                // define the javascript to alert the user
                string script = string.Format("alert({0});", json);
                // add the javascript to the page
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Copies the path recorded by the check handler into the text box, then collapses and
        /// hides the browser; if no path was recorded, the text box keeps its old text.
        /// </summary>
        protected void Button_SavePath(object sender, EventArgs e)
        {
            string path = Session["path"] == null ? "" : Session["path"].ToString();
            if (path.Length > 0)
            {
                // Drops the trailing backslash, e.g. "D:\Logs\" becomes "D:\Logs".
                this.TextBoxSelPath.Text = path.Substring(0, path.Length - 1);
            }
            RestoreLogFile_tvwItems.CollapseAll();
            updatePanel1.Visible = false;
            ButtonSavePath.Visible = false;
        }
    }
}
