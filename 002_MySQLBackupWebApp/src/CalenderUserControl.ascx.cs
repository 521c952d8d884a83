/*
 * A date picker: a text box holds the chosen date as text, and an image button shows or hides a
 * calendar whose selection is written back into the box and closes it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace MySQLBackupWebApp
{
    public class CalenderUserControl : System.Web.UI.UserControl
    {
        protected TextBox TextBoxCalndarValue;
        protected ImageButton ImageButton1;
        protected Calendar Calendar1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs only on the first request, so a postback does not reset the user's chosen date
            // back to today.
            if (((IsPostBack)) != true)
            {
                this.Calendar1.Visible = false;
                DateTime _date = DateTime.Now;
                TextBoxCalndarValue.Text = _date.Date.ToShortDateString();
            }
        }

        protected void ImageButtonCalender_Click(object sender, ImageClickEventArgs e)
        {
            if (Calendar1.Visible)
            {
                Calendar1.Visible = false;
            }
            else
            {
                Calendar1.Visible = true;
            }
        }

        protected void Calendar1_SelectionChanged(object sender, EventArgs e)
        {
            TextBoxCalndarValue.Text = Calendar1.SelectedDate.Date.ToShortDateString();
            Calendar1.Visible = false;
        }
        /// <summary>
        /// Gets and sets the box text as is, with no parsing or checking; the code's own values use
        /// the current culture's short date format.
        /// </summary>
        public string SelectedDate
        {
            get { return TextBoxCalndarValue.Text; }
            set { TextBoxCalndarValue.Text = value; }
        }
    }
}
