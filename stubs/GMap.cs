// Stand-in for the map library GMap.NET: points, overlays and markers, and a map control that is only a
// renderer stand-in (no tiles: each marker is painted at the middle of the control, its position beside it).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GMap.NET
{
    public struct PointLatLng
    {
        public static readonly PointLatLng Empty = new PointLatLng();
        public double Lat, Lng;

        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public static bool operator ==(PointLatLng a, PointLatLng b) => a.Lat == b.Lat && a.Lng == b.Lng;
        public static bool operator !=(PointLatLng a, PointLatLng b) => !(a == b);
    }
}

namespace GMap.NET.WindowsForms
{
    public class GMapOverlay
    {
        public ObservableCollection<GMapMarker> Markers = new ObservableCollection<GMapMarker>();

        /// <summary>
        /// The id is ignored in this stub, unlike GMap.NET, whose overlay keeps it as its Id.
        /// </summary>
        public GMapOverlay(string id)
        {
        }

        public void Clear()
        {
            Markers.Clear();
        }
    }

    public abstract class GMapMarker
    {
        public PointLatLng Position;
        public Point LocalPosition;
        public string ToolTipText;

        protected GMapMarker(PointLatLng pos)
        {
            Position = pos;
        }

        public virtual void OnRender(Graphics g)
        {
        }
    }

    public class GMapControl : Control
    {
        public List<GMapOverlay> Overlays = new List<GMapOverlay>();

        public GMapControl()
        {
            BackColor = Color.DarkSeaGreen;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Point middle = new Point(Width / 2, Height / 2);
            foreach (GMapOverlay overlay in Overlays.ToArray())
            {
                foreach (GMapMarker marker in overlay.Markers.ToArray())
                {
                    marker.LocalPosition = middle;
                    marker.OnRender(e.Graphics);
                    e.Graphics.DrawString(marker.Position.Lat + ", " + marker.Position.Lng, Font, Brushes.Black, middle.X + 14, middle.Y - 6);
                }
            }
        }
    }
}
