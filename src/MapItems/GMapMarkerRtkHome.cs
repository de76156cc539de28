using System.Drawing;
using GMap.NET.WindowsForms;
using Utilities;

namespace RtkInjectPlugin.MapItems
{
    /// <summary>
    /// Map marker of the RTK base: a small round mark with its label in the given colour, and a tool tip.
    /// </summary>
    public class GMapMarkerRtkHome : GMapMarker
    {
        readonly string label;
        readonly Color color;

        public GMapMarkerRtkHome(PointLatLngAlt position, string label, string toolTipText, Color color) : base(position)
        {
            this.label = label;
            this.color = color;
            ToolTipText = toolTipText;
        }

        public override void OnRender(Graphics g)
        {
            Rectangle mark = new Rectangle(LocalPosition.X - 10, LocalPosition.Y - 10, 20, 20);
            g.FillEllipse(Brushes.DimGray, mark);
            using (Pen pen = new Pen(color, 2))
                g.DrawEllipse(pen, mark);
            using (Font font = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Bold))
            using (Brush brush = new SolidBrush(color))
                g.DrawString(label, font, brush, mark, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }
    }
}
