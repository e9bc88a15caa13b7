// Stand-in for the chart control library (System.Windows.Forms.DataVisualization.Charting). Mono's
// build of it is an empty skeleton and NuGet serves none for net48, so this holds only what the
// plug-in, its collection editor and the property grid use. It is no renderer: the chart paints its
// background, a border around each chart area and the axis lines x = 0 and y = 0. It holds no data
// points; the serializer saves and loads chart areas, series and legends as plain XML.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum AntiAliasingStyles
    {
        Graphics
    }

    public enum AxisName
    {
        X,
        Y
    }

    /// <summary>
    /// Takes the values of the matching DashStyle, so a grid's pen can use it directly.
    /// </summary>
    public enum ChartDashStyle
    {
        Dash = (int)DashStyle.Dash
    }

    public enum LabelAutoFitStyles
    {
        None
    }

    public enum SerializationFormat
    {
        Xml
    }

    public enum SerializationContents
    {
        Default
    }

    /// <summary>
    /// Position and size in percent of the chart.
    /// </summary>
    public class ElementPosition
    {
        public bool Auto { get; set; } = true;

        public float X { get; set; }

        public float Y { get; set; }

        public float Width { get; set; } = 100;

        public float Height { get; set; } = 100;

        public RectangleF ToRectangleF()
        {
            return new RectangleF(X, Y, Width, Height);
        }
    }

    public class Grid
    {
        public ChartDashStyle LineDashStyle { get; set; }

        public Color LineColor { get; set; } = Color.Black;
    }

    public class LabelStyle
    {
        public Font Font { get; set; }

        public string Format { get; set; }
    }

    public class Axis
    {
        public Axis(ChartArea chartArea, AxisName axisTypeName)
        {
        }

        public Grid MajorGrid { get; set; } = new Grid();

        public LabelAutoFitStyles LabelAutoFitStyle { get; set; }

        public LabelStyle LabelStyle { get; set; } = new LabelStyle();

        public string Title { get; set; } = "";

        public double Minimum { get; set; }

        public double Maximum { get; set; }
    }

    public class ChartArea
    {
        public ChartArea()
        {
            AxisX = new Axis(this, AxisName.X);
            AxisY = new Axis(this, AxisName.Y);
        }

        public string Name { get; set; } = "";

        public ElementPosition Position { get; } = new ElementPosition();

        public Axis AxisX { get; set; }

        public Axis AxisY { get; set; }
    }

    public class Legend
    {
        public string Name { get; set; } = "";

        public bool Enabled { get; set; } = true;
    }

    public class Series
    {
        public string Name { get; set; } = "";
    }

    public class ChartAreaCollection : Collection<ChartArea>
    {
    }

    public class SeriesCollection : Collection<Series>
    {
    }

    public class LegendCollection : Collection<Legend>
    {
    }

    public class ChartSerializer
    {
        private readonly Chart _chart;

        public ChartSerializer(Chart chart)
        {
            _chart = chart;
        }

        public SerializationFormat Format { get; set; }

        public SerializationContents Content { get; set; }

        /// <summary>
        /// When false, Load keeps what the chart holds and updates the elements of the same name.
        /// </summary>
        public bool IsResetWhenLoading { get; set; }

        public string NonSerializableContent { get; set; }

        public string SerializableContent { get; set; }

        /// <summary>
        /// Writes one Chart element; numbers go through XmlConvert, so they round-trip.
        /// </summary>
        public void Save(XmlWriter writer)
        {
            var chart = new XElement("Chart",
                _chart.ChartAreas.Select(a => new XElement("ChartArea",
                    new XAttribute("Name", a.Name),
                    new XAttribute("X", a.Position.X),
                    new XAttribute("Y", a.Position.Y),
                    new XAttribute("Width", a.Position.Width),
                    new XAttribute("Height", a.Position.Height),
                    SaveAxis("AxisX", a.AxisX),
                    SaveAxis("AxisY", a.AxisY))),
                _chart.Series.Select(s => new XElement("Series", new XAttribute("Name", s.Name))),
                _chart.Legends.Select(l => new XElement("Legend",
                    new XAttribute("Name", l.Name),
                    new XAttribute("Enabled", l.Enabled))));

            chart.WriteTo(writer);
        }

        private static XElement SaveAxis(string name, Axis axis)
        {
            return new XElement(name,
                new XAttribute("Minimum", axis.Minimum),
                new XAttribute("Maximum", axis.Maximum),
                new XAttribute("Title", axis.Title));
        }

        public void Load(Stream stream)
        {
            XElement chart = XElement.Load(stream);

            if (IsResetWhenLoading)
            {
                _chart.ChartAreas.Clear();
                _chart.Series.Clear();
                _chart.Legends.Clear();
            }

            foreach (XElement e in chart.Elements("ChartArea"))
            {
                string name = (string)e.Attribute("Name");
                ChartArea area = _chart.ChartAreas.FirstOrDefault(a => a.Name == name);
                if (area == null)
                    _chart.ChartAreas.Add(area = new ChartArea { Name = name });

                area.Position.X = (float)e.Attribute("X");
                area.Position.Y = (float)e.Attribute("Y");
                area.Position.Width = (float)e.Attribute("Width");
                area.Position.Height = (float)e.Attribute("Height");
                LoadAxis(area.AxisX, e.Element("AxisX"));
                LoadAxis(area.AxisY, e.Element("AxisY"));
            }

            foreach (XElement e in chart.Elements("Series"))
            {
                string name = (string)e.Attribute("Name");
                if (!_chart.Series.Any(s => s.Name == name))
                    _chart.Series.Add(new Series { Name = name });
            }

            foreach (XElement e in chart.Elements("Legend"))
            {
                string name = (string)e.Attribute("Name");
                Legend legend = _chart.Legends.FirstOrDefault(l => l.Name == name);
                if (legend == null)
                    _chart.Legends.Add(legend = new Legend { Name = name });

                legend.Enabled = (bool)e.Attribute("Enabled");
            }
        }

        private static void LoadAxis(Axis axis, XElement e)
        {
            axis.Minimum = (double)e.Attribute("Minimum");
            axis.Maximum = (double)e.Attribute("Maximum");
            axis.Title = (string)e.Attribute("Title");
        }
    }

    public class Chart : Control
    {
        public Chart()
        {
            Serializer = new ChartSerializer(this);
        }

        public AntiAliasingStyles AntiAliasing { get; set; }

        public ChartAreaCollection ChartAreas { get; } = new ChartAreaCollection();

        public LegendCollection Legends { get; } = new LegendCollection();

        public SeriesCollection Series { get; } = new SeriesCollection();

        public ChartSerializer Serializer { get; }

        /// <summary>
        /// Fills BackColor, then draws each chart area's border and, where they fall inside the
        /// axis ranges, the lines x = 0 and y = 0 in the axes' major grid style.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);

            foreach (ChartArea area in ChartAreas)
            {
                RectangleF p = area.Position.ToRectangleF();
                var rect = new RectangleF(p.X * Width / 100f, p.Y * Height / 100f, p.Width * Width / 100f, p.Height * Height / 100f);

                e.Graphics.DrawRectangle(Pens.DarkGray, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);

                float fraction;
                if (ZeroAt(area.AxisX, out fraction))
                {
                    float x = rect.X + fraction * rect.Width;
                    DrawGridLine(e.Graphics, area.AxisX.MajorGrid, x, rect.Top, x, rect.Bottom - 1);
                }

                if (ZeroAt(area.AxisY, out fraction))
                {
                    float y = rect.Bottom - fraction * rect.Height;
                    DrawGridLine(e.Graphics, area.AxisY.MajorGrid, rect.Left, y, rect.Right - 1, y);
                }
            }
        }

        /// <summary>
        /// Where 0 lies in the axis range, as a fraction from Minimum; false when outside it.
        /// </summary>
        private static bool ZeroAt(Axis axis, out float fraction)
        {
            fraction = (float)(-axis.Minimum / (axis.Maximum - axis.Minimum));
            return fraction >= 0 && fraction <= 1;
        }

        private static void DrawGridLine(Graphics g, Grid grid, float x1, float y1, float x2, float y2)
        {
            using (var pen = new Pen(grid.LineColor) { DashStyle = (DashStyle)grid.LineDashStyle })
            {
                g.DrawLine(pen, x1, y1, x2, y2);
            }
        }
    }
}
