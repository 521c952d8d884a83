// Stand-in for AjaxControlToolkit's tab controls (the toolkit is not served here). A plain
// container: TabContainer renders its TabPanels one after another, each with its header text and
// content; there is no client-side tab switching.
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    [ParseChildren(false), PersistChildren(true)]
    public class TabContainer : WebControl
    {
        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;
    }

    [ParseChildren(true), PersistChildren(false)]
    public class TabPanel : WebControl
    {
        public string HeaderText { get; set; }

        // Single instance, so the controls in the template are fields of the page.
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single), Browsable(false)]
        public ITemplate ContentTemplate { get; set; }

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

        protected override void OnInit(System.EventArgs e)
        {
            ContentTemplate?.InstantiateIn(this);
            base.OnInit(e);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.H3);
            writer.WriteEncodedText(HeaderText ?? "");
            writer.RenderEndTag();
            base.RenderContents(writer);
        }
    }
}
