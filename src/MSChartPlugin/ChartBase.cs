/*
 * Hosts a Windows Forms chart inside a SMath region. It draws the chart to a bitmap on paint and
 * routes mouse and key events to pluggable interaction objects that pan and zoom the axes.
 * Initialize builds the chart with one chart area, X and Y axes and a hidden legend, and the
 * XAxis, YAxis, Series and ChartAreas properties expose parts of it to the property grid through
 * converters and editors. Saving and loading walk the properties marked XmlSerializable by
 * reflection: the Chart property goes through the chart's own XML serializer, and other values
 * become nested elements or converter strings addressed by dotted paths that GetPropValue
 * resolves.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using SMath.Controls;
using SMath.Manager;
using System.Text;
using System.Drawing.Design;
using System.Linq;
using System.Xml;

namespace MSChartPlugin
{    
    /// <summary>
    /// Marker attribute: ToXml and FromXml persist only public properties that carry it, here Chart
    /// and Points.
    /// </summary>
    public class XmlSerializable : Attribute
    {
        
    }

    /// <summary>
    /// Lets the property grid expand a value by listing the properties described for type T,
    /// whatever the runtime type of the value being shown.
    /// </summary>
    public class TypeConverterOf<T> : TypeConverter
    {
        /// <summary>
        /// Returning true is what makes the grid offer an expand box for the value.
        /// </summary>
        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            return new PropertyDescriptorCollection
                (TypeDescriptor.GetProperties(typeof(T)).Cast<PropertyDescriptor>().ToArray());
        }
    }

    /// <summary>
    /// Shows a collection-valued property as fixed placeholder text in the grid, while editing goes
    /// through the Editor attribute on the property.
    /// </summary>
    class CollectionTypeConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return (destType == typeof(string));
        }

        /// <summary>
        /// The value is ignored, so neither the item count nor the contents ever appear in the
        /// text.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            return "< List... >";
        }
    }
        
    /// <summary>
    /// Applied to XAxis and YAxis so the grid expands the axis settings in place.
    /// </summary>
    public class AxisTypeConverter : TypeConverterOf<Axis> { }

    /// <summary>
    /// A worksheet region that owns one Chart control and an ordered list of interactions. Both
    /// constructors run Initialize first, and the Size setter enforces a minimum of 200x150 pixels.
    /// </summary>
    public class ChartBase : RegionEvaluable
    {       
        /// <summary>
        /// The starting size comes from the 200x200 chart that Initialize creates, which passes the
        /// Size setter's minimums unchanged.
        /// </summary>
        public ChartBase(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
            Initialize();

            Size = new Size(_chart.Width, _chart.Height);
        }

        /// <summary>
        /// Copy constructor used by Clone. It builds a fresh default chart instead of copying the
        /// source's chart, and besides what the base constructor copies it carries over only Points
        /// and Size.
        /// </summary>
        public ChartBase(ChartBase region)
            : base(region)
        {
            Initialize();

            Points = region.Points;

            Size = region.Size;
        }

        /// <summary>
        /// Builds the default chart: one chart area filling the whole control (positions are
        /// percentages, so 0,0,100,100), an X axis of -5..5 and a Y axis of -1..1 with dashed
        /// light-gray grids and G4 labels, a disabled legend, and the three default interactions.
        /// Many members index ChartAreas[0], so that area must exist.
        /// </summary>
        private void Initialize()
        {
            _lastKeyEventArgs = new KeyEventOptions();
            // Defaults to 100; this class only copies and serializes the value.
            Points = 100;

            // The GhostWhite background matters: OnPaint turns exactly that color transparent in
            // the rendered bitmap.
            _chart = new Chart
            {
                BackColor = Color.GhostWhite,
                Location = new Point(0, 0),
                Name = "chart1",
                TabIndex = 0,
                Text = "",
                Margin = new Padding(0, 0, 0, 0),
                Padding = new Padding(0, 0, 0, 0),
                Size = new Size(200, 200),
                AntiAliasing = AntiAliasingStyles.Graphics
            };

            // Auto is off so the area keeps the fixed percentage rectangle that the interactions
            // use to hit-test and scale mouse movement.
            ChartArea chartArea = new ChartArea
            {
                Name = "ChartArea1",
                Position = { Auto = false, X = 0, Y = 0, Width = 100, Height = 100 }
            };

            Axis axisX = new Axis(chartArea, AxisName.X)
            {
                MajorGrid =
                    {
                        LineDashStyle = ChartDashStyle.Dash,
                        LineColor = Color.LightGray
                    },
                LabelAutoFitStyle = LabelAutoFitStyles.None,
                LabelStyle = { Font = new Font("Arial", 8, FontStyle.Regular), Format = "G4" },
                Title = "",
                Minimum = -5,
                Maximum = 5
            };

            chartArea.AxisX = axisX;

            Axis axisY = new Axis(chartArea, AxisName.Y)
            {
                MajorGrid =
                    {
                        LineDashStyle = ChartDashStyle.Dash,
                        LineColor = Color.LightGray
                    },
                LabelAutoFitStyle = LabelAutoFitStyles.None,
                LabelStyle = { Font = new Font("Arial", 8, FontStyle.Regular), Format = "G4" },
                Title = "",
                Minimum = -1,
                Maximum = 1                                    
            };

            chartArea.AxisY = axisY;

            Legend legend = new Legend
            {
                Name = "Legend1",
                Enabled = false
            };

            _chart.ChartAreas.Add(chartArea);
            _chart.Legends.Add(legend);

            // Events are dispatched in this order, and each interaction object keeps its own drag
            // state between events.
            _interactions = new ArrayList
            {
                new Interactions.HorizontalDrag(),
                new Interactions.VerticalDrag(),
                new Interactions.MouseZoom()
            };
        }

        /// <summary>
        /// Holds Interactions.Interaction objects; an ArrayList so DoMouseUp can iterate over a
        /// Clone of it.
        /// </summary>
        private ArrayList _interactions;
        /// <summary>
        /// Most recent key event, read by the wheel zoom for the Shift and Control state; it starts
        /// as a fresh object, so it is never null before the first key.
        /// </summary>
        private KeyEventOptions _lastKeyEventArgs;

        private Chart _chart;

        /// <summary>
        /// Reads the element the reader sits on into result. Chart hands the whole element to the
        /// chart serializer; a type with qualifying writable properties recurses into matching
        /// child elements; any other type parses the element text with its TypeConverter. path is
        /// the dotted path from this region, such as "Points", used to fetch each child's current
        /// value before filling it.
        /// </summary>
        private void DeserializeProperty(XmlReader reader, FileParsingContext parsingContext, PropertyInfo info, ref object result, ref string path)
        {                          
            if (info.Name == "Chart")
            {
                // Data points are excluded, so loading restores chart, series and axis settings
                // but no plotted points; IsResetWhenLoading false keeps settings absent from the
                // XML at their current values.
                _chart.Serializer.Format = SerializationFormat.Xml;
                _chart.Serializer.Content = SerializationContents.Default;
                _chart.Serializer.IsResetWhenLoading = false;
                _chart.Serializer.NonSerializableContent = "Series.DataPoints,DataPoint.*";
                _chart.Serializer.SerializableContent = "*.*";
                
                // ReadOuterXml consumes the whole element and leaves the reader after it; empty
                // default-namespace declarations are removed from the text before it is reparsed.
                string str = reader.ReadOuterXml().Replace("xmlns=\"\"", "");

                // The text is turned into UTF-8 bytes in a memory stream for the serializer's
                // stream-based Load.
                var mem = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(str));
                _chart.Serializer.Load(mem);
            }
            else
            {
                Type t = info.PropertyType;

                // For value types every readable and writable property qualifies; for classes only
                // those with at least one custom attribute do.
                List<PropertyInfo> props = t.GetProperties()
                                            .Where(p => (!t.IsClass || p.GetCustomAttributes(false).Any()) && p.CanRead && p.CanWrite).ToList();

                if (props.Any())
                {
                    // Moves from any attribute back to the element itself so IsEmptyElement and
                    // Name describe the element being read.
                    reader.MoveToElement();
                    if (!reader.IsEmptyElement)
                    {
                        // Remembered so the loop can recognise this element's closing tag.
                        string parentName = reader.Name;

                        while (reader.Read())
                        {
                            // Skips whitespace and comments so the checks below see a real element
                            // or end tag.
                            reader.MoveToContent();

                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Child elements whose names match no qualifying property are
                                // skipped.
                                if (props.Select(p => p.Name).Contains(reader.Name))
                                {
                                    PropertyInfo pinfo = props.Find(p => p.Name == reader.Name);

                                    string childPath = path + "." + pinfo.Name;

                                    // A failure while reading one child drops only that child, and
                                    // the loop goes on with the next node.
                                    try
                                    {
                                        // The current child value is read through the full path
                                        // from this region, not from result.
                                        object prop = Extensions.GetPropValue(this, childPath);                                  

                                        // The recursive call advances the reader through the child
                                        // element, and this loop continues from wherever it stops.
                                        DeserializeProperty(reader, parsingContext, pinfo, ref prop, ref childPath);

                                        // When result is a boxed struct, the change lands in that
                                        // box, which the caller then assigns back through its own
                                        // SetValue.
                                        pinfo.SetValue(result, prop, null);
                                    }
                                    catch { }
                                }
                            }

                            // Stops once this element's own end tag is reached.
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals(parentName))
                                break;
                        }
                    }
                }
                else
                {
                    // Invariant culture with the decimal separator set to SMath's standard symbol,
                    // the same culture SerializeProperty writes with, so numbers round-trip.
                    var culture = new System.Globalization.CultureInfo("") { NumberFormat = { NumberDecimalSeparator = GlobalProfile.DecimalSymbolStandard.ToString() } };

                    TypeConverter converter = TypeDescriptor.GetConverter(t);
                    // ReadString returns the element text; for example <Points>100</Points> yields
                    // "100", which the Int32 converter turns into 100.
                    result = converter.ConvertFromString(null, culture, reader.ReadString());
                }               
            }
        }

        /// <summary>
        /// Writes one property as an element named after it. Chart is written by the chart's own
        /// serializer; a class with Color, Font, Int32, Single or Double properties becomes one
        /// child element per such property, recursively; any other value becomes its converter
        /// string.
        /// </summary>
        private void SerializeProperty(XmlWriter writer, FileParsingContext parsingContext, PropertyInfo info, ref string path)
        { 
            // Records whether a start tag exists so the finally block closes it even when a later
            // step throws, keeping the XML nesting balanced.
            bool elementIsWrited = false;

            // Any exception ends this property quietly; the finally block still closes its element
            // if one was opened.
            try
            {
                if (info.Name == "Chart")
                {
                    // The same settings as in DeserializeProperty, so saved files never contain
                    // data points.
                    _chart.Serializer.Format = SerializationFormat.Xml;
                    _chart.Serializer.Content = SerializationContents.Default;
                    _chart.Serializer.NonSerializableContent = "Series.DataPoints,DataPoint.*";
                    _chart.Serializer.SerializableContent = "*.*";
                    
                    // The serializer writes its own element for the chart, so no start tag is
                    // written here.
                    _chart.Serializer.Save(writer);
                }
                else
                {
                    object prop = Extensions.GetPropValue(this, path);
                    // A null value throws here, before any start tag, so the catch drops the
                    // property and writes nothing.
                    Type t = prop.GetType();

                    writer.WriteStartElement(info.Name);                    
                    elementIsWrited = true;

                    string[] simpletypes = new string[] { "Color", "Font", "Int32", "Single", "Double" };
                    // Matching is by type-name suffix, for example Color, Font or Double. It
                    // applies only when t is a class; a struct such as Color is written below as a
                    // single converter string.
                    List<PropertyInfo> props = t.GetProperties().Where(p => simpletypes.Any(p1 => p.PropertyType.Name.EndsWith(p1))).ToList();

                    if (t.IsClass && props.Any())
                    {
                        foreach (PropertyInfo pinfo in props)
                        {
                            string childPath = path + "." + pinfo.Name;

                            SerializeProperty(writer, parsingContext, pinfo, ref childPath);
                        }
                    }
                    else
                    {
                        var culture = new System.Globalization.CultureInfo("") { NumberFormat = { NumberDecimalSeparator = GlobalProfile.DecimalSymbolStandard.ToString() } };

                        TypeConverter converter = TypeDescriptor.GetConverter(t);
                        // A null string leaves the element empty.
                        string str = converter.ConvertToString(null, culture, prop);

                        if (str != null)
                            writer.WriteString(str);
                    }
                }
            }
            catch { return; }
            finally
            {
                if (elementIsWrited)
                {
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Produces a region with a fresh default chart through the copy constructor.
        /// </summary>
        public override RegionBase Clone()
        {
            return new ChartBase(this);
        }

        /// <summary>
        /// Guards against a null chart, which the public Chart setter allows.
        /// </summary>
        public void Update()
        {
            if (_chart != null)
                _chart.Update();
        }
        
        public void Refresh()
        {
            if (_chart != null)
                _chart.Refresh();
        }

        /// <summary>
        /// Keeps the chart control the same pixel size as the region; the Size setter has already
        /// applied the minimums.
        /// </summary>
        protected override void Resize()
        {
            if (_chart != null)
                _chart.Size = Size;
           
            Update();
        }

        public void AddInteraction(Interactions.Interaction i)
        {
            _interactions.Add(i);
        }

        public void RemoveInteraction(Interactions.Interaction i)
        {
            _interactions.Remove(i);
        }
      
        /// <summary>
        /// Offers the event to the interactions in list order, then redraws once if any reported a
        /// change.
        /// </summary>
        public void DoMouseDown(MouseEventOptions e)
        {
            bool needUpdate = false;

            foreach (Interactions.Interaction i in _interactions)
            {
                i.DoMouseDown(e, this);
                needUpdate |= i.DoMouseDown(e, this);
            }

            if (needUpdate)
            {
                // Update redraws the chart control, and the region is then invalidated so OnPaint
                // draws the new state.
                Update();
                Invalidate();
            }
        }

        /// <summary>
        /// ctr is passed to the interactions, which cast it to ChartBase.
        /// </summary>
        public void DoMouseMove(MouseEventOptions e, RegionEvaluable ctr)
        {
            bool needUpdate = false;

            foreach (Interactions.Interaction i in _interactions)
            {
                i.DoMouseMove(e, ctr, _lastKeyEventArgs);
                needUpdate |= i.DoMouseMove(e, ctr, _lastKeyEventArgs);
            }

            if (needUpdate)
            {
                Update();
                Invalidate();
            }
        }

        public void DoMouseUp(MouseEventOptions e, RegionEvaluable ctr)
        {
            bool needUpdate = false;

            // Iterates over a copy so an interaction can add or remove interactions during
            // mouse-up without breaking the enumeration.
            foreach (Interactions.Interaction i in (ArrayList)_interactions.Clone())
            {
                needUpdate |= i.DoMouseUp(e, ctr);
            }

            if (needUpdate)
            {
                Update();
                Invalidate();
            }
        }

        /// <summary>
        /// Passes the cached key event so the zoom can read the modifier keys.
        /// </summary>
        public void DoMouseWheel(MouseEventOptions e, RegionEvaluable ctr, int wheelDelta)
        {
            bool needUpdate = false;

            foreach (Interactions.Interaction i in _interactions)
            {
                needUpdate |= i.DoMouseWheel(e, ctr, _lastKeyEventArgs, wheelDelta);
            }

            if (needUpdate)
            {
                Update();
                Invalidate();
            }
        }

        /// <summary>
        /// Container for the interaction types; the protected constructor and abstract modifier
        /// mean it is never instantiated.
        /// </summary>
        public abstract class Interactions
        {
            protected Interactions() { }

            /// <summary>
            /// Base interaction whose handlers do nothing and return false; a true return tells
            /// ChartBase to update and invalidate.
            /// </summary>
            public class Interaction
            {
                public virtual bool DoMouseDown(MouseEventOptions e, RegionEvaluable ctr)
                {
                    return false;
                }
                public virtual bool DoMouseUp(MouseEventOptions e, RegionEvaluable ctr)
                {
                    return false;
                }
                public virtual bool DoMouseMove(MouseEventOptions e, RegionEvaluable ctr, KeyEventOptions lastKeyEventArgs)
                {
                    return false;
                }
                public virtual bool DoMouseWheel(MouseEventOptions e, RegionEvaluable ctr, KeyEventOptions lastKeyEventArgs, int wheelDelta)
                {
                    return false;
                }
                public virtual bool DoMouseLeave(EventArgs e, RegionEvaluable ctr)
                {
                    return false;
                }
                public virtual void DoPaint(PaintEventOptions pe, int width, int height)
                {

                }
            }

            /// <summary>
            /// Pans the X axis while the left button drags, provided the press started inside the
            /// plot area.
            /// </summary>
            public class HorizontalDrag : Interaction
            {
                private bool _dragInitiated;

                public override bool DoMouseDown(MouseEventOptions e, RegionEvaluable ctr) 
                {
                    ChartBase chart = (ChartBase)ctr;
                    // The area position is in percent of the chart size, so it is scaled by 1% of
                    // the width and height; for example an area of 0,0,100,100 on a 400x300 region
                    // becomes the pixel rectangle 0,0,400,300.
                    RectangleF region = chart.ChartAreas[0].Position.ToRectangleF();
                    float w = chart.Size.Width * 0.01f;
                    float h = chart.Size.Height * 0.01f;
                    using (Region rect = new Region(new RectangleF(region.X * w, region.Y * h, region.Width * w, region.Height * h)))
                    if (rect.IsVisible(e.Location))
                    {
                        _dragInitiated = true;
                        _lastPoint = e.Location;
                    }

                    // A press alone changes no axis, so no redraw is requested.
                    return false;
                }

                public override bool DoMouseMove(MouseEventOptions e, RegionEvaluable ctr, KeyEventOptions lastKeyEventArgs)
                {
                    ChartBase chart = (ChartBase)ctr;

                    if (e.Button == MouseButtons.Left && _dragInitiated)
                    {
                        // Converts pixel movement to axis units as span divided by plot width. For
                        // example a span of 10 over 400 px gives 0.025 per pixel, so a 40 px move
                        // right gives p = 1 and -5..5 becomes -6..4, moving the content with the
                        // mouse.
                        double p = (chart.XAxis.Maximum - chart.XAxis.Minimum) /
                            (0.01f * chart.ChartAreas[0].Position.Width * chart.Size.Width) * (e.X - _lastPoint.X);
                        chart.XAxis.Minimum -= p;
                        chart.XAxis.Maximum -= p;

                        // Updated on every handled move, so the next delta is measured from here.
                        _lastPoint = e.Location;

                        return true;
                    }

                    return false;
                }
                
                /// <summary>
                /// Ends the drag only when the left button is released.
                /// </summary>
                public override bool DoMouseUp(MouseEventOptions e, RegionEvaluable ctr)
                {
                    if (e.Button == MouseButtons.Left && _dragInitiated)
                    {
                        _lastPoint = _unset;
                        _dragInitiated = false;
                    }

                    return false;
                }

                /// <summary>
                /// Position of the last handled mouse event; (-1,-1) marks that no drag is active.
                /// </summary>
                private PointF _lastPoint = new Point(-1, -1);
                private Point _unset = new Point(-1, -1);
            }

            /// <summary>
            /// Pans the Y axis while the left button drags, provided the press started inside the
            /// plot area.
            /// </summary>
            public class VerticalDrag : Interaction
            {
                private bool _dragInitiated;

                public override bool DoMouseDown(MouseEventOptions e, RegionEvaluable ctr)
                {
                    ChartBase chart = (ChartBase)ctr;
                    RectangleF region = chart.ChartAreas[0].Position.ToRectangleF();
                    float w = chart.Size.Width * 0.01f;
                    float h = chart.Size.Height * 0.01f;
                    using (Region rect = new Region(new RectangleF(region.X * w, region.Y * h, region.Width * w, region.Height * h)))
                    if (rect.IsVisible(e.Location))
                    {
                        _dragInitiated = true;
                        _lastPoint = e.Location;
                    }

                    return false;
                }

                public override bool DoMouseMove(MouseEventOptions e, RegionEvaluable ctr, KeyEventOptions lastKeyEventArgs)
                {
                    ChartBase chart = (ChartBase)ctr;

                    if (e.Button == MouseButtons.Left && _dragInitiated)
                    {
                        // Same conversion using the height. Screen Y grows downward, so a downward
                        // move raises both limits; for example a span of 2 over 300 px and a 30 px
                        // move down add 0.2, turning -1..1 into -0.8..1.2.
                        var p = (chart.YAxis.Maximum - chart.YAxis.Minimum) /
                            (0.01f * chart.ChartAreas[0].Position.Height * chart.Size.Height) * (e.Y - _lastPoint.Y);
                        chart.YAxis.Minimum += p;
                        chart.YAxis.Maximum += p;

                        _lastPoint = e.Location;

                        return true;
                    }

                    return false;
                }

                public override bool DoMouseUp(MouseEventOptions e, RegionEvaluable ctr)
                {
                    if (e.Button == MouseButtons.Left && _dragInitiated)
                    {                                                
                        _lastPoint = _unset;
                        _dragInitiated = false;
                    }
                    
                    return false;
                }

                private PointF _lastPoint = new PointF(-1, -1);
                private Point _unset = new Point(-1, -1);
            }

            /// <summary>
            /// Zooms about the centre of the current axis ranges by a fixed step per wheel event.
            /// </summary>
            public class MouseZoom : Interaction
            {
                public override bool DoMouseWheel(MouseEventOptions e, RegionEvaluable ctr, KeyEventOptions lastKeyEventArgs, int wheelDelta)
                {
                    ChartBase chart = (ChartBase)ctr;

                    RectangleF region = chart.ChartAreas[0].Position.ToRectangleF();
                    float w = chart.Size.Width * 0.01f;
                    float h = chart.Size.Height * 0.01f;
                    using (Region rect = new Region(new RectangleF(region.X * w, region.Y * h, region.Width * w, region.Height * h)))
                    if (rect.IsVisible(e.Location))
                    {
                        // Math.Sign makes the step independent of the delta size. A positive delta
                        // pulls each limit inward by 10% of the span, so X -5..5 becomes -4..4; a
                        // negative delta widens it.
                        double deltax = 0.1f * Math.Sign(wheelDelta) * (chart.XAxis.Maximum - chart.XAxis.Minimum);
                        double deltay = 0.1f * Math.Sign(wheelDelta) * (chart.YAxis.Maximum - chart.YAxis.Minimum);

                        // Shift alone zooms only X, Control alone only Y, and neither zooms both;
                        // with both held no axis changes, though true is still returned.
                        if (lastKeyEventArgs.Shift && !lastKeyEventArgs.Control)
                        {
                            chart.XAxis.Minimum += deltax;
                            chart.XAxis.Maximum -= deltax;
                        }
                        else if (lastKeyEventArgs.Control && !lastKeyEventArgs.Shift)
                        {
                            chart.YAxis.Minimum += deltay;
                            chart.YAxis.Maximum -= deltay;
                        }
                        else if (!lastKeyEventArgs.Control && !lastKeyEventArgs.Shift)
                        {
                            chart.XAxis.Minimum += deltax;
                            chart.XAxis.Maximum -= deltax;

                            chart.YAxis.Minimum += deltay;
                            chart.YAxis.Maximum -= deltay;
                        }

                        // Returns true whenever the pointer is inside the plot area, so the caller
                        // redraws.
                        return true;
                    }

                    return false;
                }
            }
        }

        #region RegionDeclarations

        /// <summary>
        /// Clamps to at least 200x150 pixels, so for example 120x400 becomes 200x400. Update only
        /// redraws the chart, while Resize sets the chart control's size.
        /// </summary>
        public override Size Size
        {
            get
            {
                return base.Size;
            }

            set
            {
                int w = (value.Width < 200) ? 200 : value.Width;
                int h = (value.Height < 150) ? 150 : value.Height;

                base.Size = new Size(w, h);
                
                Update();
            }
        }
                     
        #region Properties

        /// <summary>
        /// Persisted as a whole through the chart's XML serializer; the axes, series and
        /// interactions all reach the chart through this field.
        /// </summary>
        [XmlSerializable]
        public Chart Chart
        {
            get
            {
                return _chart;
            }
            set
            {
                _chart = value;
            }
        }

        /// <summary>
        /// Persisted as a plain Int32 element.
        /// </summary>
        [XmlSerializable]
        [Browsable(true)]
        [Description("Number of points.")]
        [Category("Appearance")]
        public int Points
        {
            get;
            set;
        }
        
        /// <summary>
        /// Always the first chart area's X axis; HorizontalDrag and MouseZoom change its Minimum
        /// and Maximum.
        /// </summary>
        [Browsable(true)]
        [DisplayName("X-Axis")]
        [Category("Appearance")]
        [TypeConverter(typeof(AxisTypeConverter))]
        public Axis XAxis
        {
            get
            {
                return _chart.ChartAreas[0].AxisX;
            }
        }
        
        /// <summary>
        /// Always the first chart area's Y axis; VerticalDrag and MouseZoom change its Minimum and
        /// Maximum.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Y-Axis")]
        [Category("Appearance")]
        [TypeConverter(typeof(AxisTypeConverter))]
        public Axis YAxis
        {
            get
            {
                return _chart.ChartAreas[0].AxisY;
            }
        }
        
        /// <summary>
        /// Edited in the grid with a collection editor and shown there as placeholder text.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Series")]
        [Category("Appearance")]
        [Editor(typeof(MyCollectionEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(CollectionTypeConverter))]
        public SeriesCollection Series
        {
            get
            {
                return _chart.Series;
            }
        }

        [Browsable(true)]
        [DisplayName("ChartAreas")]
        [Category("Appearance")]
        [Editor(typeof(MyCollectionEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(CollectionTypeConverter))]
        public ChartAreaCollection ChartAreas
        {
            get
            {
                return _chart.ChartAreas;
            }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Reads the child elements of the region element whose names match XmlSerializable
        /// properties, then resizes and lets the base class read the rest.
        /// </summary>
        public override void FromXml(StorageReader storage, FileParsingContext parsingContext)
        {
            XmlReader reader = storage.GetXmlReader();

            if (!reader.IsEmptyElement)
            {                                                                
                string parentName = reader.Name;

                var props = this.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(XmlSerializable), false).Any()).ToList();                

                while (reader.Read())
                {
                    reader.MoveToContent();

                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (props.Select(p => p.Name).Contains(reader.Name))
                        {
                            PropertyInfo info = props.Find(p => p.Name == reader.Name);

                            string path = info.Name;

                            try
                            {
                                // The current value is fetched first so nested values can be
                                // filled into the existing object.
                                object prop = Extensions.GetPropValue(this, path);                              

                                DeserializeProperty(reader, parsingContext, info, ref prop, ref path);

                                // For Chart this assigns back the same chart object that the
                                // serializer loaded into.
                                info.SetValue(this, prop, null);
                            }
                            catch { }                            
                        }
                    }                                     
                    
                    // Stops at an element named input or at the region's own end tag, and leaves
                    // the reader at that node when base.FromXml runs.
                    if (reader.Name == "input" || (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals(parentName)))
                        break;
                }
            }

            // Pushes the region's Size onto the chart control and updates it after loading.
            Resize();

            base.FromXml(storage, parsingContext);
        }

        /// <summary>
        /// Writes every XmlSerializable property as an element, then lets the base class write its
        /// part.
        /// </summary>
        public override void ToXml(StorageWriter storage, FileParsingContext parsingContext)
        {
            XmlWriter writer = storage.GetXmlWriter();            

            var props = this.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(XmlSerializable), false).Any()).ToList();

            // A failure stops the remaining properties, but the base part is still written.
            try
            {
                if (props.Any())
                {
                    foreach (PropertyInfo info in props)
                    {                        
                        string path = info.Name;

                        SerializeProperty(writer, parsingContext, info, ref path);
                    }
                }
            }
            catch { }

            base.ToXml(storage, parsingContext);
        }

        #endregion

        #endregion

        #region Handlers

        public override void OnEvaluation(SMath.Math.Store store)
        {
        }

        /// <summary>
        /// Key down and key up both replace the cached event, so the wheel zoom sees the state from
        /// the latest key event.
        /// </summary>
        public override void OnKeyDown(KeyEventOptions e)
        {
            _lastKeyEventArgs = e;
        }

        public override void OnKeyUp(KeyEventOptions e)
        {
            _lastKeyEventArgs = e;
        }

        /// <summary>
        /// Interactions see the event before the base region handles it.
        /// </summary>
        public override void OnMouseDown(MouseEventOptions e)
        {
            DoMouseDown(e);

            base.OnMouseDown(e);            
        }

        public override void OnMouseMove(MouseEventOptions e)
        {
            DoMouseMove(e, this);

            base.OnMouseMove(e);
        }

        public override void OnMouseUp(MouseEventOptions e)
        {          
            DoMouseUp(e, this);

            base.OnMouseUp(e);
        }

        public override bool OnMouseWheel(MouseEventOptions e, int wheelDelta)
        {
            DoMouseWheel(e, this, wheelDelta);            

            return base.OnMouseWheel(e, wheelDelta);
        }

        /// <summary>
        /// Skipped during evaluation. Renders the chart offscreen to a region-sized bitmap, makes
        /// its GhostWhite background transparent and draws it at the clip rectangle origin; saving
        /// and restoring the graphics state keeps the translation from affecting later painting.
        /// </summary>
        public override void OnPaint(PaintEventOptions e)
        {
            if (InEvaluation) return;                        

            Graphics g = e.Graphics.Unwrap<Graphics>();

            float geomX = e.ClipRectangle.Location.X;
            float geomY = e.ClipRectangle.Location.Y;

            System.Drawing.Drawing2D.GraphicsState gs = g.Save();
            g.TranslateTransform(geomX, geomY);

            // When the region has focus and a non-transparent background, that background is
            // painted first so it shows through the transparent pixels.
            if (Focused && BackColor != Color.Transparent)
                using (SolidBrush brush = new SolidBrush(BackColor))
                    g.FillRectangle(brush, _chart.ClientRectangle);

            Bitmap bmp = new Bitmap(Size.Width, Size.Height);
            _chart.DrawToBitmap(bmp, new Rectangle(new Point(0, 0), _chart.Size));
            // Any GhostWhite pixel becomes transparent, including series or labels drawn in that
            // color.
            bmp.MakeTransparent(Color.GhostWhite);
            g.DrawImage(bmp, new Point(0, 0));
            bmp.Dispose();

            g.Restore(gs);
        }

        #endregion
    }

    public static class Extensions
    {
        /// <summary>
        /// Resolves a dotted path one public property at a time by reflection. A single name is
        /// read directly and throws if the property is missing; in a longer path, a missing
        /// property or a null intermediate value returns null. For example "XAxis.Minimum" on a new
        /// ChartBase returns -5.
        /// </summary>
        public static object GetPropValue(this object obj, string propName)
        {
            string[] nameParts = propName.Split('.');
            if (nameParts.Length == 1)
            {
                return obj.GetType().GetProperty(propName).GetValue(obj, null);
            }

            foreach (string part in nameParts)
            {
                if (obj == null) { return null; }

                PropertyInfo info = obj.GetType().GetProperty(part);

                if (info == null) { return null; }

                obj = info.GetValue(obj, null);
            }
            return obj;
        }
    }
}
