// Stand-in for System.Web.UI.DataVisualization.Charting (the System.Web.DataVisualization chart
// control; Mono lacks it and it is not served here). A plain renderer, not a chart engine: no image
// is drawn. The Chart renders, for each series, an HTML table of its points (series name, X, Y) so
// a page still shows the data; styling members (skin, colours, fonts, legends, chart types) are
// only kept. Only the types and members the project's code uses are here.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum BorderSkinStyle { None, Emboss }

    public enum ChartDashStyle { NotSet, Solid }

    public enum SeriesChartType { Column, Spline }

    public enum LegendStyle { Column, Row, Table }

    public enum LegendTableStyle { Auto, Wide, Tall }

    public enum Docking { Top, Right, Bottom, Left }

    public class BorderSkin
    {
        public BorderSkinStyle SkinStyle { get; set; }
    }

    public class LabelStyle
    {
        /// <summary>Format of the axis labels; the X values of the rendered table use it.</summary>
        public string Format { get; set; }
    }

    public class Axis
    {
        private readonly LabelStyle labelStyle = new LabelStyle();

        /// <summary>Used as the heading of the rendered table's X or Y column.</summary>
        public string Title { get; set; }

        public Font TitleFont { get; set; }

        public LabelStyle LabelStyle => labelStyle;
    }

    public class ChartArea
    {
        internal ChartArea(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public Axis AxisX { get; } = new Axis();

        public Axis AxisY { get; } = new Axis();

        public ChartDashStyle BorderDashStyle { get; set; }

        public int BorderWidth { get; set; } = 1;
    }

    public class Legend
    {
        internal Legend(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public LegendStyle LegendStyle { get; set; } = LegendStyle.Table;

        public LegendTableStyle TableStyle { get; set; }

        public Docking Docking { get; set; } = Docking.Right;
    }

    public class DataPointCollection
    {
        internal readonly List<KeyValuePair<object, object>> Points = new List<KeyValuePair<object, object>>();

        /// <summary>
        /// Replaces the points with pairs taken from the two sequences in step: X from the field
        /// xField of each item of xValue, Y from the field(s) yFields (comma-separated) of each item
        /// of yValue. An empty field name takes the item itself.
        /// </summary>
        public void DataBindXY(IEnumerable xValue, string xField, IEnumerable yValue, string yFields)
        {
            Points.Clear();
            if (xValue == null || yValue == null)
            {
                return;
            }
            IEnumerator xs = xValue.GetEnumerator();
            IEnumerator ys = yValue.GetEnumerator();
            string[] yNames = (yFields ?? "").Split(',');
            while (xs.MoveNext() && ys.MoveNext())
            {
                object x = FieldOf(xs.Current, xField);
                object y;
                if (yNames.Length == 1)
                {
                    y = FieldOf(ys.Current, yNames[0]);
                }
                else
                {
                    var values = new object[yNames.Length];
                    for (int i = 0; i < yNames.Length; i++)
                    {
                        values[i] = FieldOf(ys.Current, yNames[i]);
                    }
                    y = values;
                }
                Points.Add(new KeyValuePair<object, object>(x, y));
            }
        }

        private static object FieldOf(object item, string field)
        {
            field = field?.Trim();
            if (item == null || string.IsNullOrEmpty(field))
            {
                return item;
            }
            // DataRowView (a DataView's items) describes its columns as properties.
            PropertyDescriptor property = TypeDescriptor.GetProperties(item).Find(field, true);
            if (property == null)
            {
                throw new ArgumentException("Field '" + field + "' was not found in the data source.");
            }
            return property.GetValue(item);
        }
    }

    public class Series
    {
        internal Series(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public SeriesChartType ChartType { get; set; }

        public DataPointCollection Points { get; } = new DataPointCollection();

        public bool IsVisibleInLegend { get; set; } = true;

        public bool IsValueShownAsLabel { get; set; }

        public string ToolTip { get; set; }

        public Color Color { get; set; }

        public int BorderWidth { get; set; } = 1;
    }

    public class ChartAreaCollection : Collection<ChartArea>
    {
        public ChartArea Add(string name)
        {
            var area = new ChartArea(name);
            Add(area);
            return area;
        }
    }

    public class LegendCollection : Collection<Legend>
    {
        public Legend Add(string name)
        {
            var legend = new Legend(name);
            Add(legend);
            return legend;
        }
    }

    public class SeriesCollection : Collection<Series>
    {
        public Series Add(string name)
        {
            var series = new Series(name);
            Add(series);
            return series;
        }
    }

    /// <summary>The chart control: a div with one table of points per series.</summary>
    public class Chart : WebControl
    {
        public BorderSkin BorderSkin { get; } = new BorderSkin();

        public Color BorderlineColor { get; set; }

        public int BorderlineWidth { get; set; } = 1;

        public ChartAreaCollection ChartAreas { get; } = new ChartAreaCollection();

        public LegendCollection Legends { get; } = new LegendCollection();

        public SeriesCollection Series { get; } = new SeriesCollection();

        /// <summary>Titles, rendered as lines of text above the tables.</summary>
        public Collection<string> Titles { get; } = new Collection<string>();

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

        protected override void RenderContents(HtmlTextWriter writer)
        {
            Axis axisX = ChartAreas.Count > 0 ? ChartAreas[0].AxisX : null;
            Axis axisY = ChartAreas.Count > 0 ? ChartAreas[0].AxisY : null;
            string xFormat = axisX?.LabelStyle.Format;

            foreach (string title in Titles)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.P);
                writer.WriteEncodedText(title);
                writer.RenderEndTag();
            }

            foreach (Series series in Series)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Border, "1");
                writer.RenderBeginTag(HtmlTextWriterTag.Table);

                writer.RenderBeginTag(HtmlTextWriterTag.Caption);
                writer.WriteEncodedText(series.Name ?? "");
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Thead);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                Cell(writer, HtmlTextWriterTag.Th, "Series");
                Cell(writer, HtmlTextWriterTag.Th, string.IsNullOrEmpty(axisX?.Title) ? "X" : axisX.Title);
                Cell(writer, HtmlTextWriterTag.Th, string.IsNullOrEmpty(axisY?.Title) ? "Y" : axisY.Title);
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
                foreach (KeyValuePair<object, object> point in series.Points.Points)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    Cell(writer, HtmlTextWriterTag.Td, series.Name ?? "");
                    Cell(writer, HtmlTextWriterTag.Td, Text(point.Key, xFormat));
                    Cell(writer, HtmlTextWriterTag.Td, Text(point.Value, null));
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();

                writer.RenderEndTag();
            }
        }

        private static void Cell(HtmlTextWriter writer, HtmlTextWriterTag tag, string text)
        {
            writer.RenderBeginTag(tag);
            writer.WriteEncodedText(text);
            writer.RenderEndTag();
        }

        private static string Text(object value, string format)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            if (value is object[] values)
            {
                var parts = new string[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    parts[i] = Text(values[i], format);
                }
                return string.Join(", ", parts);
            }
            if (!string.IsNullOrEmpty(format) && value is IFormattable formattable)
            {
                return formattable.ToString(format, CultureInfo.CurrentCulture);
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }
}
