// Stand-in for FreeTextBoxControls.FreeTextBox (the FreeTextBox rich-text editor is not served
// here). A plain stand-in: it renders a <textarea> with no editor toolbar, and the posted value
// round-trips into Text. Only the members the project's code uses are here.
using System.Collections.Specialized;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace FreeTextBoxControls
{
    [ValidationProperty("Text")]
    public class FreeTextBox : WebControl, IPostBackDataHandler
    {
        /// <summary>The editor's content (HTML in the real editor; here whatever the textarea posts).</summary>
        [DefaultValue(""), PersistenceMode(PersistenceMode.Attribute)]
        public string Text
        {
            get => (string)ViewState["Text"] ?? "";
            set => ViewState["Text"] = value;
        }

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Textarea;

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // The name is the UniqueID, so the page hands the posted value to LoadPostData.
            if (UniqueID != null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            }
            writer.AddAttribute(HtmlTextWriterAttribute.Rows, "10");
            writer.AddAttribute(HtmlTextWriterAttribute.Cols, "60");
            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Browsers drop one newline right after <textarea>; writing one keeps a leading newline of Text.
            writer.Write("\r\n");
            writer.WriteEncodedText(Text);
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string posted = postCollection?[postDataKey];
            if (posted == null || posted == Text)
            {
                return false;
            }
            Text = posted;
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
        }
    }
}
