// Stand-in for the worksheet host's API, which can't be had here: only the members that the plug-in
// and the example host use. The host program itself (worksheet, evaluation, file format) is not
// rebuilt; the example in example/ does its part for one region.
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using SMath.Manager;

namespace SMath.Manager
{
    public class SessionProfile
    {
    }

    public static class GlobalProfile
    {
        public static char DecimalSymbolStandard = '.';
    }

    public class FileParsingContext
    {
    }

    public class StorageWriter
    {
        private readonly XmlWriter _writer;

        public StorageWriter(XmlWriter writer)
        {
            _writer = writer;
        }

        public XmlWriter GetXmlWriter()
        {
            return _writer;
        }
    }

    public class StorageReader
    {
        private readonly XmlReader _reader;

        public StorageReader(XmlReader reader)
        {
            _reader = reader;
        }

        public XmlReader GetXmlReader()
        {
            return _reader;
        }
    }

    /// <summary>
    /// The class the host loads from a plug-in to make a new region on the worksheet.
    /// </summary>
    public interface IRegionPlugin
    {
        SMath.Controls.RegionBase CreateRegion(SessionProfile sessionProfile);
    }
}

namespace SMath.Math
{
    public class Store
    {
    }
}

namespace SMath.Controls
{
    public class KeyEventOptions
    {
        public bool Shift { get; set; }

        public bool Control { get; set; }
    }

    public class MouseEventOptions
    {
        public MouseButtons Button { get; set; }

        public Point Location { get; set; }

        public int X
        {
            get { return Location.X; }
        }

        public int Y
        {
            get { return Location.Y; }
        }
    }

    /// <summary>
    /// The host's drawing surface; Unwrap gives the System.Drawing.Graphics behind it.
    /// </summary>
    public class HostGraphics
    {
        private readonly Graphics _graphics;

        public HostGraphics(Graphics graphics)
        {
            _graphics = graphics;
        }

        public T Unwrap<T>()
        {
            return (T)(object)_graphics;
        }
    }

    public class PaintEventOptions
    {
        public HostGraphics Graphics { get; set; }

        public Rectangle ClipRectangle { get; set; }
    }

    public abstract class RegionBase
    {
        private Size _size;

        /// <summary>
        /// Raised by Invalidate; the host repaints the region.
        /// </summary>
        public event EventHandler Invalidated;

        public virtual Size Size
        {
            get
            {
                return _size;
            }

            set
            {
                _size = value;
                Resize();
            }
        }

        public Color BackColor { get; set; }

        public bool Focused { get; set; }

        protected virtual void Resize()
        {
        }

        public void Invalidate()
        {
            if (Invalidated != null)
                Invalidated(this, EventArgs.Empty);
        }

        public abstract RegionBase Clone();

        /// <summary>
        /// The host writes the region element and its geometry itself, so nothing is added here.
        /// </summary>
        public virtual void ToXml(StorageWriter storage, FileParsingContext parsingContext)
        {
        }

        public virtual void FromXml(StorageReader storage, FileParsingContext parsingContext)
        {
        }

        public virtual void OnKeyDown(KeyEventOptions e)
        {
        }

        public virtual void OnKeyUp(KeyEventOptions e)
        {
        }

        public virtual void OnMouseDown(MouseEventOptions e)
        {
        }

        public virtual void OnMouseMove(MouseEventOptions e)
        {
        }

        public virtual void OnMouseUp(MouseEventOptions e)
        {
        }

        public virtual bool OnMouseWheel(MouseEventOptions e, int wheelDelta)
        {
            return false;
        }

        public virtual void OnPaint(PaintEventOptions e)
        {
        }
    }

    public abstract class RegionEvaluable : RegionBase
    {
        protected RegionEvaluable(SessionProfile sessionProfile)
        {
        }

        protected RegionEvaluable(RegionEvaluable region)
        {
            Size = region.Size;
            BackColor = region.BackColor;
        }

        public bool InEvaluation { get; set; }

        public abstract void OnEvaluation(SMath.Math.Store store);
    }
}
