/*
 * Checks the chart region made by the plug-in's CreateRegion: its default chart, painting into a
 * bitmap through HostGraphics, size limits, left-drag panning, wheel zoom with modifier keys taken
 * from earlier key events, added interactions, XML round trips, cloning, property-grid metadata
 * and dotted property lookup. The Save and Load helpers wrap ToXml and FromXml the way the host
 * does, so tests see the region element and where the reader stops. Paint draws at a chosen clip
 * location on a 300 by 300 bitmap, so pixel positions can be checked against the region's offset.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using System.Xml.Linq;
using MSChartPlugin;
using SMath.Controls;
using SMath.Manager;
using Xunit;

namespace MSChartPlugin.Tests
{
    public class ChartBaseTests
    {
        /// <summary>
        /// The cast is needed because CreateRegion returns RegionBase, and it throws if the plug-in
        /// returns some other region type.
        /// </summary>
        private static ChartBase NewRegion()
        {
            return (ChartBase)new ChartPlugin().CreateRegion(new SessionProfile());
        }

        private static MouseEventOptions Mouse(int x, int y, MouseButtons button = MouseButtons.Left)
        {
            return new MouseEventOptions { Button = button, Location = new Point(x, y) };
        }

        /// <summary>
        /// Compares to 6 decimal places, so small floating-point error from the pan and zoom
        /// arithmetic, such as -0.8000000000000002, still passes.
        /// </summary>
        private static void AssertRange(Axis axis, double minimum, double maximum)
        {
            Assert.Equal(minimum, axis.Minimum, 6);
            Assert.Equal(maximum, axis.Maximum, 6);
        }

        /// <summary>
        /// Writes the region as the host does: a region element with ToXml inside it.
        /// </summary>
        private static string Save(ChartBase region)
        {
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("region");
                region.ToXml(new StorageWriter(writer), new FileParsingContext());
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads the region as the host does: white space kept, the reader on the region element.
        /// </summary>
        private static XmlReader Load(ChartBase region, string xml)
        {
            // The reader is returned so that tests can check which node FromXml left it on.
            XmlReader reader = XmlReader.Create(new StringReader(xml));
            reader.MoveToContent();
            region.FromXml(new StorageReader(reader), new FileParsingContext());
            return reader;
        }

        private static Bitmap Paint(ChartBase region, Point location)
        {
            // The bitmap is a fixed 300 by 300, so a larger region is cut off; a default 200 by
            // 200 region drawn at (30, 40) still fits.
            var bmp = new Bitmap(300, 300);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                region.OnPaint(new PaintEventOptions
                {
                    Graphics = new HostGraphics(g),
                    ClipRectangle = new Rectangle(location, region.Size)
                });
            }
            return bmp;
        }

        [Fact]
        public void InsertMakesTheDefaultChart()
        {
            ChartBase region = NewRegion();

            Assert.Equal(new Size(200, 200), region.Size);
            ChartArea area = Assert.Single(region.ChartAreas);
            Assert.Equal(new RectangleF(0, 0, 100, 100), area.Position.ToRectangleF());
            AssertRange(region.XAxis, -5, 5);
            AssertRange(region.YAxis, -1, 1);
            Assert.False(region.Chart.Legends.Single().Enabled);
            Assert.Equal(100, region.Points);
        }

        [Fact]
        public void PaintDrawsTheChartWithGhostWhiteTransparentAtTheClipLocation()
        {
            Bitmap bmp = Paint(NewRegion(), new Point(30, 40));

            // The x = 0 line of the default ranges runs down the middle of the region.
            Assert.Equal(255, bmp.GetPixel(30 + 100, 40 + 1).A);
            // This point is a quarter of the way into the region and lies off both axis lines, so
            // alpha 0 shows that the default background is left transparent.
            Assert.Equal(0, bmp.GetPixel(30 + 50, 40 + 50).A);
            // This point lies above the region, which starts at y = 40, so nothing may be drawn
            // there.
            Assert.Equal(0, bmp.GetPixel(100, 1).A);

            // Each repaint frees the region-sized bitmap it draws through: 20 repaints of a
            // 1000 by 1000 region would otherwise hold 4 MB or more each.
            ChartBase large = NewRegion();
            large.Size = new Size(1000, 1000);
            // A warm-up paint before measuring, so that one-time allocations are not counted.
            Paint(large, Point.Empty).Dispose();
            long before = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
            for (int i = 0; i < 20; i++)
                Paint(large, Point.Empty).Dispose();
            // Twenty undisposed bitmaps of 1000 × 1000 × 4 bytes would add about 80 MB, which is
            // well over the 40,000,000-byte bound; the lower bound is long.MinValue, so a working
            // set that shrinks also passes.
            Assert.InRange(System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 - before, long.MinValue, 40000000);
        }

        [Fact]
        public void PaintShowsBackColorWhenFocusedAndNothingInEvaluation()
        {
            ChartBase region = NewRegion();
            region.BackColor = Color.Red;

            // An unfocused region does not paint its BackColor.
            Assert.Equal(0, Paint(region, Point.Empty).GetPixel(50, 50).A);

            region.Focused = true;
            // The point (50, 50) is off both axis lines, which run at 100, so only the background
            // colour can show there.
            Assert.Equal(Color.Red.ToArgb(), Paint(region, Point.Empty).GetPixel(50, 50).ToArgb());

            region.InEvaluation = true;
            // (100, 1) lies on the x = 0 line, so it would be opaque in a normal paint; alpha 0
            // here means nothing at all is drawn during evaluation, BackColor included.
            Assert.Equal(0, Paint(region, Point.Empty).GetPixel(100, 1).A);
        }

        [Fact]
        public void SizeKeepsTheMinimumAndResizesTheChart()
        {
            ChartBase region = NewRegion();

            // A width of 120 is raised to the 200 minimum, and the height of 400 is kept.
            region.Size = new Size(120, 400);

            Assert.Equal(new Size(200, 400), region.Size);
            // The inner chart control follows the region's size.
            Assert.Equal(new Size(200, 400), region.Chart.Size);

            region.Size = new Size(300, 100);
            // A height of 100 is raised to 150, so the minimum is 200 wide by 150 high.
            Assert.Equal(new Size(300, 150), region.Size);
        }

        [Fact]
        public void LeftDragPansBothAxesAndRepaints()
        {
            ChartBase region = NewRegion();
            int repaints = 0;
            region.Invalidated += (s, e) => repaints++;

            // Dragging right 20 px across 200 px, over an X range of 10, shifts the range by 1
            // unit, and a rightward drag lowers it to -6..4.
            region.OnMouseDown(Mouse(100, 100));
            region.OnMouseMove(Mouse(120, 100));
            AssertRange(region.XAxis, -6, 4);
            AssertRange(region.YAxis, -1, 1);

            // Dragging down 20 px, over a Y range of 2, moves the range up by 0.2, to -0.8..1.2.
            region.OnMouseMove(Mouse(120, 120));
            AssertRange(region.XAxis, -6, 4);
            AssertRange(region.YAxis, -0.8, 1.2);
            Assert.True(repaints > 0);

            // Once the button is released, later moves no longer pan.
            region.OnMouseUp(Mouse(120, 120));
            region.OnMouseMove(Mouse(150, 150));
            AssertRange(region.XAxis, -6, 4);
            AssertRange(region.YAxis, -0.8, 1.2);
        }

        [Fact]
        public void DragPansNothingAfterAPressOutsideOrWithAnotherButton()
        {
            ChartBase region = NewRegion();

            // (250, 50) is outside the 200-wide region, so the drag that follows does not pan.
            region.OnMouseDown(Mouse(250, 50));
            region.OnMouseMove(Mouse(270, 70));
            region.OnMouseUp(Mouse(270, 70));

            region.OnMouseDown(Mouse(100, 100));
            // The move carries the right button, so it does not pan even after a left press.
            region.OnMouseMove(Mouse(120, 120, MouseButtons.Right));

            AssertRange(region.XAxis, -5, 5);
            AssertRange(region.YAxis, -1, 1);
        }

        [Fact]
        public void WheelZoomsBothAxesInsideTheChartArea()
        {
            ChartBase region = NewRegion();
            int repaints = 0;
            region.Invalidated += (s, e) => repaints++;

            // (100, 100) maps to 0 on both axes; one notch of 120 shrinks both ranges by a fifth
            // around that point, so -5..5 becomes -4..4 and -1..1 becomes -0.8..0.8.
            region.OnMouseWheel(Mouse(100, 100), 120);

            AssertRange(region.XAxis, -4, 4);
            AssertRange(region.YAxis, -0.8, 0.8);
            Assert.Equal(1, repaints);

            // A wheel turn outside the chart area changes nothing and causes no repaint.
            region.OnMouseWheel(Mouse(250, 100), 120);
            AssertRange(region.XAxis, -4, 4);
            Assert.Equal(1, repaints);
        }

        /// <summary>
        /// Shift alone zooms only X, Control alone zooms only Y, and both together zoom neither
        /// axis.
        /// </summary>
        [Theory]
        [InlineData(true, false, -4, 4, -1, 1)]
        [InlineData(false, true, -5, 5, -0.8, 0.8)]
        [InlineData(true, true, -5, 5, -1, 1)]
        public void WheelModifiersChooseTheAxis(bool shift, bool control, double xMin, double xMax, double yMin, double yMax)
        {
            ChartBase region = NewRegion();

            // The modifiers come from the last key event, because MouseEventOptions carries none.
            region.OnKeyDown(new KeyEventOptions { Shift = shift, Control = control });
            region.OnMouseWheel(Mouse(100, 100), 120);

            AssertRange(region.XAxis, xMin, xMax);
            AssertRange(region.YAxis, yMin, yMax);
        }

        [Fact]
        public void WheelUsesTheModifiersOfTheLastKeyEvent()
        {
            ChartBase region = NewRegion();

            region.OnKeyDown(new KeyEventOptions { Shift = true });
            // The key-up with no modifiers clears Shift; if Shift were still held, the wheel would
            // leave Y unchanged.
            region.OnKeyUp(new KeyEventOptions());
            region.OnMouseWheel(Mouse(100, 100), 120);

            AssertRange(region.YAxis, -0.8, 0.8);
        }

        /// <summary>
        /// Records each call as one letter; only DoMouseUp returns true.
        /// </summary>
        private class Recorder : ChartBase.Interactions.Interaction
        {
            public string Seen = "";

            public override bool DoMouseDown(MouseEventOptions e, RegionEvaluable ctr)
            {
                Seen += "d";
                return false;
            }

            public override bool DoMouseMove(MouseEventOptions e, RegionEvaluable ctr, KeyEventOptions lastKeyEventArgs)
            {
                Seen += "m";
                return false;
            }

            public override bool DoMouseUp(MouseEventOptions e, RegionEvaluable ctr)
            {
                Seen += "u";
                return true;
            }

            public override bool DoMouseWheel(MouseEventOptions e, RegionEvaluable ctr, KeyEventOptions lastKeyEventArgs, int wheelDelta)
            {
                Seen += "w";
                return false;
            }
        }

        [Fact]
        public void AddedInteractionSeesMouseEventsUntilRemoved()
        {
            ChartBase region = NewRegion();
            var recorder = new Recorder();
            int repaints = 0;
            region.Invalidated += (s, e) => repaints++;

            // The presses are at (250, 250), outside the default chart, so built-in panning and
            // zooming stay idle and only the recorder reacts.
            region.AddInteraction(recorder);
            region.OnMouseDown(Mouse(250, 250));
            region.OnMouseMove(Mouse(250, 250));
            // The down and move handlers returned false, so no repaint is expected yet.
            Assert.Equal(0, repaints);
            region.OnMouseUp(Mouse(250, 250));
            // DoMouseUp returned true, so exactly one repaint is expected.
            Assert.Equal(1, repaints);
            region.OnMouseWheel(Mouse(250, 250), 120);

            // Distinct checks that each kind of call arrived, in this order, however many times
            // each one came.
            Assert.Equal("dmuw", new string(recorder.Seen.Distinct().ToArray()));

            string seen = recorder.Seen;
            region.RemoveInteraction(recorder);
            region.OnMouseDown(Mouse(250, 250));
            region.OnMouseUp(Mouse(250, 250));
            // After removal, the recorder receives nothing more.
            Assert.Equal(seen, recorder.Seen);
        }

        [Fact]
        public void ToXmlWritesTheChartThenPoints()
        {
            ChartBase region = NewRegion();

            XElement saved = XElement.Parse(Save(region));

            // The chart comes first and Points second, as direct children of the region element.
            Assert.Equal(new[] { "Chart", "Points" }, saved.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("100", saved.Element("Points").Value);
            // The default chart area is named ChartArea1.
            Assert.Equal("ChartArea1", (string)saved.Element("Chart").Element("ChartArea").Attribute("Name"));
        }

        [Fact]
        public void FromXmlBringsBackWhatToXmlSaved()
        {
            ChartBase source = NewRegion();
            // Pans X to -6..4, so the load shows that a range other than the default came back.
            source.OnMouseDown(Mouse(100, 100));
            source.OnMouseMove(Mouse(120, 100));
            source.Points = 42;
            source.YAxis.Title = "y";
            source.Series.Add(new Series { Name = "Series1" });
            source.Chart.Legends[0].Enabled = true;

            ChartBase region = NewRegion();
            // The size is set before loading, as the host does from the region element; the saved
            // XML carries no size, so the chart must keep 300 by 250.
            region.Size = new Size(300, 250);
            XmlReader reader = Load(region, Save(source));

            AssertRange(region.XAxis, -6, 4);
            Assert.Equal(42, region.Points);
            Assert.Equal("y", region.YAxis.Title);
            Assert.Equal("Series1", region.Series.Single().Name);
            Assert.True(region.Chart.Legends.Single().Enabled);
            // A single area means the loaded ChartArea1 updated the default area rather than being
            // added as a second one.
            Assert.Single(region.ChartAreas);
            Assert.Equal(new Size(300, 250), region.Chart.Size);
            // FromXml leaves the reader on the region's end element.
            Assert.Equal(XmlNodeType.EndElement, reader.NodeType);
            Assert.Equal("region", reader.Name);
        }

        [Fact]
        public void FromXmlSkipsUnknownAndBadElementsAndStopsAtInput()
        {
            ChartBase region = NewRegion();

            // The Unknown element is skipped, Points "abc" fails to parse and leaves 100, the
            // chart is read, and reading stops at input, so the later Points 7 is never seen.
            XmlReader reader = Load(region,
                "<region>\n  <Unknown>1</Unknown>\n  <Points>abc</Points>\n" +
                "  <Chart><ChartArea Name=\"ChartArea1\" X=\"0\" Y=\"0\" Width=\"100\" Height=\"100\">" +
                "<AxisX Minimum=\"-2\" Maximum=\"2\" Title=\"\" /><AxisY Minimum=\"-1\" Maximum=\"1\" Title=\"\" />" +
                "</ChartArea></Chart>\n  <input />\n  <Points>7</Points>\n</region>");

            Assert.Equal(100, region.Points);
            AssertRange(region.XAxis, -2, 2);
            Assert.Equal("input", reader.Name);
        }

        [Fact]
        public void CloneCopiesPointsAndSizeWithADefaultChart()
        {
            ChartBase region = NewRegion();
            region.Points = 7;
            region.Size = new Size(300, 250);
            region.OnMouseDown(Mouse(100, 100));
            // Pans before cloning; the copy still has -5..5, so the clone gets a fresh chart
            // rather than the panned one.
            region.OnMouseMove(Mouse(120, 100));

            ChartBase copy = Assert.IsType<ChartBase>(region.Clone());

            Assert.Equal(7, copy.Points);
            Assert.Equal(new Size(300, 250), copy.Size);
            Assert.Equal(new Size(300, 250), copy.Chart.Size);
            AssertRange(copy.XAxis, -5, 5);
            Assert.NotSame(region.Chart, copy.Chart);
        }

        [Fact]
        public void PropertyGridEditsAxesAndPointsAndListsCollections()
        {
            ChartBase region = NewRegion();
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(region);

            PropertyDescriptor xAxis = props["XAxis"];
            Assert.Equal("X-Axis", xAxis.DisplayName);
            // The XAxis property's converter exposes Axis's own properties, so they can be edited
            // in place.
            PropertyDescriptorCollection axisProps = xAxis.Converter.GetProperties(null, region.XAxis, null);
            axisProps["Maximum"].SetValue(region.XAxis, 8.0);
            Assert.Equal(8.0, region.XAxis.Maximum);

            props["Points"].SetValue(region, 50);
            Assert.Equal(50, region.Points);

            foreach (string name in new[] { "Series", "ChartAreas" })
            {
                // Both collections show as "< List... >" and open in MyCollectionEditor.
                Assert.Equal("< List... >", props[name].Converter.ConvertToString(props[name].GetValue(region)));
                Assert.IsType<MyCollectionEditor>(props[name].GetEditor(typeof(UITypeEditor)));
            }
        }

        [Fact]
        public void GetPropValueFollowsADottedPath()
        {
            ChartBase region = NewRegion();

            // Each dot steps into one property: first XAxis, then its Maximum, which is 5.0.
            Assert.Equal(5.0, region.GetPropValue("XAxis.Maximum"));
            // Tag is null, so the lookup returns null instead of throwing.
            Assert.Null(region.GetPropValue("Chart.Tag.Length"));
            Assert.Null(region.GetPropValue("XAxis.Nope"));
            // An unknown name gives null in a later segment but throws in the first.
            Assert.ThrowsAny<Exception>(() => region.GetPropValue("Nope"));
        }
    }
}
