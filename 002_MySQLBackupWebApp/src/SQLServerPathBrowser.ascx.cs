using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class SQLServerPathBrowser : UserControl
    {
        protected void Page_Init(object sender, EventArgs e)
        {
            // The password label is kept in view state, so the page's view state is encrypted.
            Page.RegisterRequiresViewStateEncryption();
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // On first load start with an empty, hidden browser
            if (!IsPostBack)
            {
                tvwItems.Nodes.Clear();
                updatePanel1.Visible = false;
                ButtonSavePath.Visible = false;
            }

            // Only bind roots when we actually have authentication info stored in Session.
            if (!IsPostBack && Session["BrowseServer"] != null && !string.IsNullOrEmpty(Session["BrowseServer"].ToString())
                && (Session["UserID"] != null & Session["Pwd"] != null))
            {
                // This runs on the first request only; on postbacks the tree keeps the nodes
                // that were loaded earlier.
                BindRoots();
            }
        }

        public string Labelserver1
        {
            get { return Labelserver.Text; }
            set { Labelserver.Text = value; }
        }

        public string LabelUID1
        {
            get { return LabelUID.Text; }
            set { LabelUID.Text = value; }
        }

        public string LabelPwd1
        {
            get { return LabelPWD.Text; }
            set { LabelPWD.Text = value; }
        }

        public string TextBoxServerDiskSelectedPath
        {
            get { return TextBoxSelPath.Text.ToString(); }
        }

        public string TextBoxServerDiskSelectedPath_Edit
        {
            get { return TextBoxSelPath.Text.ToString(); }
            set
            {
                this.TextBoxSelPath.Text = value;
                tvwItems.CollapseAll();

                updatePanel1.Visible = false;
                ButtonSavePath.Visible = false;
            }
        }

        private void Page_PreRender(object sender, EventArgs e)
        {
            // resultNodes is cleared before each path build.
            resultNodes.Clear();
            tvwItems.Attributes.Add("OnClick", "client_OnTreeNodeChecked(event)");
        }

        private void BindRoots()
        {
            tvwItems.Nodes.Clear();
            try
            {
                // xp_fixeddrives gives letters without a colon, so ":" is appended to each letter
                // to make the root text.
                string str = "Declare @DriveList table(ID INT IDENTITY(1, 1), DriveName nvarchar(5), MBFree numeric(16, 2)) " +
                             "Insert into @DriveList(DriveName, MBFree) EXEC master..xp_fixeddrives " +
                             "select ID, DriveName+':' from @DriveList";

                SqlDataReader dr = GetData(str);

                // Loop over the returned drives and add them as root nodes
                while (dr.Read())
                {
                    TreeNode node = new TreeNode(dr[1].ToString(), dr[0].ToString());
                    tvwItems.Nodes.Add(node);
                }

                dr.Close();
            }
            catch (Exception ex)
            {
                // Show error using AJAX-compatible alert so message appears in client
                string message = new JavaScriptSerializer().Serialize( ex.Message.ToString());
                string script = $"alert({message});";
                // The key is empty, so a second registration of the same script in one request is
                // skipped.
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        private void BindChilds(TreeNode node, int parentNodeID, string fullpath)
        {
            // List the child directories of the provided full path; the path is passed as a parameter.
            string str = "Declare @DirNames table(ID INT IDENTITY(1, 1), DriveName nvarchar(500), Depth int, Is_File int) " +
                         "insert into @DirNames EXEC master.dbo.xp_dirtree @folderpath, 1, 1 select ID, DriveName " +
                         "from @DirNames  where Is_File = 0";

            // The path is sent as a parameter, not concatenated into the SQL text.
            SqlDataReader dr = GetData(str, new SqlParameter("@folderpath", SqlDbType.NVarChar, 4000) { Value = fullpath.ToString() });
            while (dr.Read())
            {
                TreeNode childNode = new TreeNode(dr[1].ToString(), dr[0].ToString());
                node.ChildNodes.Add(childNode);
            }
            dr.Close();
        }

        private void GetNodesToRoot(TreeNode node)
        {
            if (node == null)
                return;

            resultNodes.Add(node.Text);
            // The list is filled leaf first, so callers read it backwards to build the path from
            // the root.
            GetNodesToRoot(node.Parent);
        }

        protected void tvwItems_SelectedNodeChanged(object sender, System.EventArgs e)
        {
            // Only populate children when selected node has none yet
            if (tvwItems.SelectedNode.ChildNodes.Count <= 0)
            {
                resultNodes.Clear();
                // Collect nodes up to root so we can build the full path from root -> node
                GetNodesToRoot(tvwItems.SelectedNode);

                int statusNodeCountMinusOne = 0;
                bool flag = true;
                // Build the node path into Session so other code (selected path textbox) can read it
                Session["nodepath1"] = "";

                // Iterate the collected nodes in reverse so we compose from root to leaf
                for (int i = resultNodes.Count; i > 0; i--)
                {
                    if (flag)
                    {
                        statusNodeCountMinusOne = resultNodes.Count - 1;
                        flag = false;
                    }

                    if (statusNodeCountMinusOne >= 0)
                    {
                        Session["nodepath1"] = Session["nodepath1"].ToString() + resultNodes[statusNodeCountMinusOne] + "\\";
                        statusNodeCountMinusOne--;
                    }
                }

                // Populate the child nodes for the selected folder
                BindChilds(tvwItems.SelectedNode, Convert.ToInt32(tvwItems.SelectedNode.Value), Session["nodepath1"].ToString());
                // Expand to reveal the newly added children
                tvwItems.SelectedNode.Expand();
            }
        }

        private SqlDataReader GetData(string commandText, params SqlParameter[] parameters)
        {
            // Open a direct connection to the target SQL instance to run discovery queries.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = Labelserver.Text.ToString();
            builder.InitialCatalog = "master";
            builder.UserID = LabelUID.Text.ToString();
            builder.Password = LabelPWD.Text.ToString();
            SqlConnection conn = new SqlConnection(builder.ConnectionString);

            // The connection stays open for the reader. CommandBehavior.CloseConnection closes it
            // when the reader is closed.
            conn.Open();

            SqlCommand cmd = new SqlCommand(commandText, conn);
            cmd.Parameters.AddRange(parameters);

            // The caller is responsible for closing the returned SqlDataReader (we do that in BindRoots/BindChilds)
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        protected void tvwItems_TreeNodeCheckChanged(object sender,
                                                     System.Web.UI.WebControls.TreeNodeEventArgs e)
        {
            resultNodes.Clear();
            string nodetext = e.Node.Text.ToString();

            // Only compose the selected path when a node is checked and it matches expected text
            if (e.Node.Checked && e.Node.Text.ToString() == nodetext.ToString())
            {
                Session["path"] = "";
                // Collect nodes from root to the current node so we can build full path: root -> ... -> node
                GetNodesToRoot(e.Node);

                int statusNodeCountMinusOne = 0;
                bool flag = true;

                // Reverse index growth loop to append node texts in root->leaf order
                for (int i = resultNodes.Count; i > 0; i--)
                {
                    if (flag)
                    {
                        statusNodeCountMinusOne = resultNodes.Count - 1;
                        flag = false;
                    }

                    if (statusNodeCountMinusOne >= 0)
                    {
                        // Append with backslash separator like Windows paths
                        Session["path"] = Session["path"].ToString() + resultNodes[statusNodeCountMinusOne] + "\\";
                        statusNodeCountMinusOne--;
                    }
                }
            }
        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            // Show the tree and the save button, then bind the root nodes on demand
            updatePanel1.Visible = true;
            ButtonSavePath.Visible = true;
            tvwItems.Visible = true;

            try
            {
                BindRoots();
            }
            catch (Exception ex)
            {
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = $"alert({message});";
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        protected void Button_SavePath(object sender, EventArgs e)
        {
            // Copy the composed path from Session into the user-visible textbox
            this.TextBoxSelPath.Text = Convert.ToString(Session["path"]);
            tvwItems.CollapseAll();

            // Hide the browser UI once user commits the path
            updatePanel1.Visible = false;
            ButtonSavePath.Visible = false;
        }

        public List<string> resultNodes = new List<string>();
    }
}
