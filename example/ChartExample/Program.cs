// The example host: does the worksheet program's part for one chart region, which the plug-in
// class makes. It paints the region in a panel, hands it the mouse and keys, shows it in a property
// grid, and reads and writes it in a worksheet file given on the command line.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using MSChartPlugin;
using SMath.Controls;
using SMath.Manager;

namespace ChartExample
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is used, as the worksheet file; with none given, nothing is
            // read or saved.
            string path = args.Length > 0 ? args[0] : null;
            // The region is made the way the host makes it, through the plug-in's CreateRegion.
            RegionBase region = new ChartPlugin().CreateRegion(new SessionProfile());

            if (path != null && File.Exists(path))
            {
                using (XmlReader reader = XmlReader.Create(path))
                {
                    // Puts the reader on the root region element, so GetAttribute reads its width
                    // and height and FromXml starts from there.
                    reader.MoveToContent();
                    // The size comes from the region element and is set before FromXml; int.Parse
                    // throws if either attribute is missing.
                    region.Size = new Size(int.Parse(reader.GetAttribute("width")), int.Parse(reader.GetAttribute("height")));
                    region.FromXml(new StorageReader(reader), new FileParsingContext());
                }
            }

            // A UserControl can take the focus, which brings it the mouse wheel.
            var panel = new UserControl { Location = Point.Empty, Size = region.Size };
            // The grid edits the region object itself, so changes reach its properties directly.
            var grid = new PropertyGrid { Dock = DockStyle.Right, Width = 320, SelectedObject = region };
            // KeyPreview lets the form see Shift and Control whichever control has the focus; the
            // extra 340 px leaves room for the 320-wide grid.
            var form = new Form { Text = "Chart region", KeyPreview = true, ClientSize = new Size(region.Size.Width + 340, 500) };
            form.Controls.Add(panel);
            form.Controls.Add(grid);

            // The clip rectangle starts at the origin because the panel shows the region alone,
            // from its top-left corner.
            panel.Paint += (s, e) => region.OnPaint(new PaintEventOptions
            {
                Graphics = new HostGraphics(e.Graphics),
                ClipRectangle = new Rectangle(Point.Empty, region.Size)
            });
            panel.MouseDown += (s, e) =>
            {
                // Takes the focus on press, so that later wheel turns reach this panel.
                panel.Focus();
                region.OnMouseDown(Options(e));
            };
            panel.MouseMove += (s, e) => region.OnMouseMove(Options(e));
            panel.MouseUp += (s, e) => region.OnMouseUp(Options(e));
            panel.MouseWheel += (s, e) => region.OnMouseWheel(Options(e), e.Delta);
            // Only the modifier state is passed on; the key itself is dropped.
            form.KeyDown += (s, e) => region.OnKeyDown(new KeyEventOptions { Shift = e.Shift, Control = e.Control });
            form.KeyUp += (s, e) => region.OnKeyUp(new KeyEventOptions { Shift = e.Shift, Control = e.Control });

            // The region raises this from Invalidate, for example after a pan or zoom, so both the
            // drawing and the grid values are refreshed.
            region.Invalidated += (s, e) =>
            {
                panel.Invalidate();
                grid.Refresh();
            };
            grid.PropertyValueChanged += (s, e) =>
            {
                // The panel is resized from region.Size rather than from the typed value, since
                // the region may adjust the size it is given.
                panel.Size = region.Size;
                panel.Invalidate();
            };

            form.FormClosed += (s, e) =>
            {
                // With no path, nothing is saved; with one, the file is written on close, even if
                // it did not exist at start.
                if (path == null)
                    return;

                using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
                {
                    // Writes the same region element with width and height that Main reads back,
                    // with the region's own XML inside it.
                    writer.WriteStartElement("region");
                    writer.WriteAttributeString("width", region.Size.Width.ToString());
                    writer.WriteAttributeString("height", region.Size.Height.ToString());
                    region.ToXml(new StorageWriter(writer), new FileParsingContext());
                    writer.WriteEndElement();
                }
            };

            Application.Run(form);
        }

        private static MouseEventOptions Options(MouseEventArgs e)
        {
            return new MouseEventOptions { Button = e.Button, Location = e.Location };
        }
    }
}
