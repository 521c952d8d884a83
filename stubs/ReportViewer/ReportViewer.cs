// Stand-in for Microsoft.Reporting.WebForms (the ReportViewer library is not served here). A plain
// renderer, not a report engine: it does not read the .rdlc file named by ReportPath (the path is
// only kept). The control renders each data source as an HTML table (column headers + rows,
// HTML-encoded), and LocalReport.Render returns that same HTML as UTF-8 bytes, whatever format is
// asked for. Only the members the project's code uses are here.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Reporting.WebForms
{
    public enum ProcessingMode
    {
        Local,
        Remote
    }

    /// <summary>One named data set of a report; here always a DataTable (null renders an empty table).</summary>
    public sealed class ReportDataSource
    {
        public ReportDataSource(string name, DataTable dataSourceValue)
        {
            Name = name;
            Value = dataSourceValue;
        }

        internal string Name { get; }
        internal DataTable Value { get; }
    }

    public sealed class ReportDataSourceCollection : Collection<ReportDataSource>
    {
    }

    public sealed class LocalReport
    {
        private readonly ReportDataSourceCollection dataSources = new ReportDataSourceCollection();

        /// <summary>Kept only; the file is never opened, so it need not exist.</summary>
        public string ReportPath { get; set; }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ReportDataSourceCollection DataSources => dataSources;

        /// <summary>Nothing is cached, so there is nothing to refresh.</summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// Returns the report's HTML (the tables the control shows, in a minimal UTF-8 document) as
        /// UTF-8 bytes. The format ("Excel", "PDF", ...) is not honoured: the bytes are always HTML.
        /// </summary>
        public byte[] Render(string format)
        {
            using (var text = new StringWriter(CultureInfo.InvariantCulture))
            using (var writer = new HtmlTextWriter(text))
            {
                writer.Write("<!DOCTYPE html><html><head><meta charset=\"utf-8\" /></head><body>");
                WriteTables(writer);
                writer.Write("</body></html>");
                writer.Flush();
                return Encoding.UTF8.GetBytes(text.ToString());
            }
        }

        internal void WriteTables(HtmlTextWriter writer)
        {
            foreach (ReportDataSource source in dataSources)
            {
                WriteTable(writer, source);
            }
        }

        private static void WriteTable(HtmlTextWriter writer, ReportDataSource source)
        {
            DataTable table = source?.Value;
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "1");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);

            writer.RenderBeginTag(HtmlTextWriterTag.Caption);
            writer.WriteEncodedText(source?.Name ?? "");
            writer.RenderEndTag();

            if (table != null)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Thead);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                foreach (DataColumn column in table.Columns)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    writer.WriteEncodedText(column.Caption ?? column.ColumnName);
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    foreach (DataColumn column in table.Columns)
                    {
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        object value = row[column];
                        writer.WriteEncodedText(value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.CurrentCulture));
                        writer.RenderEndTag();
                    }
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }

            writer.RenderEndTag();
        }
    }

    /// <summary>
    /// The report viewer control, usable in markup (<c>&lt;LocalReport ReportPath="..."&gt;</c> as an
    /// inner property) and in code. It renders a div holding one table per data source; there is no
    /// toolbar, paging or asynchronous loading, so AsyncRendering and ShowToolBar are only kept.
    /// </summary>
    [ParseChildren(true), PersistChildren(false)]
    public class ReportViewer : WebControl
    {
        private readonly LocalReport localReport = new LocalReport();

        public ProcessingMode ProcessingMode { get; set; } = ProcessingMode.Local;

        public bool AsyncRendering { get; set; } = true;

        public bool ShowToolBar { get; set; } = true;

        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public LocalReport LocalReport => localReport;

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

        protected override void RenderContents(HtmlTextWriter writer)
        {
            localReport.WriteTables(writer);
        }
    }
}
