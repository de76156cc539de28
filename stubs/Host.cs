// Stand-in for the host program (gdGCS, GDPlugin), its DarkUI controls and its Utilities.PointLatLngAlt:
// a plain main window with the toolbar, the map and the vehicle link that the plug-in uses.
using System;
using System.Drawing;
using System.Windows.Forms;
using DarkUI.Docking;
using DarkUI.Forms;
using gdGCS.GDMavlink;
using GMap.NET;
using GMap.NET.WindowsForms;

namespace DarkUI.Forms
{
    public class DarkForm : Form { }
}

namespace DarkUI.Docking
{
    public class DarkToolWindow : UserControl { }
}

namespace GDPlugin
{
    public interface IPlugin
    {
        DarkToolWindow pluginUI { get; set; }
        bool isWidget { get; }
        string Name { get; }
        string InsertAfter { get; }
        string MenuPath { get; }
        string gcsVersion { get; }
        bool isLicenseValidated { get; set; }
        void Run();
        void RunOnStart();
        void RunOnClose();
    }
}

namespace gdGCS
{
    public class MainView : DarkForm
    {
        static MainView instance;
        public static bool isDayMode = true;
        public static event EventHandler ColorModeSwitched;
        public static DockMap _dockMap = new DockMap();
        public ToolStrip TopMenuToolStrip = new ToolStrip { RenderMode = ToolStripRenderMode.System, AutoSize = false, Height = 38 };
        // The vehicle link that the plug-in injects corrections into.
        public MAVConnection Connection = new MAVConnection();

        public static MainView GetInstance()
        {
            return instance ?? (instance = new MainView());
        }

        MainView()
        {
            Text = "Ground control station";
            ClientSize = new Size(800, 500);
            _dockMap.GDMap.MapControl.Dock = DockStyle.Fill;
            Controls.Add(_dockMap.GDMap.MapControl);
            ToolStripButton dayNight = new ToolStripButton("Day/Night") { Name = "DayNight" };
            dayNight.Click += (s, e) =>
            {
                isDayMode = !isDayMode;
                SetColors();
                ColorModeSwitched?.Invoke(this, EventArgs.Empty);
            };
            TopMenuToolStrip.Items.Add(dayNight);
            TopMenuToolStrip.Items.Add(new ToolStripLabel("Mission OK") { Name = "MissionWarning" });
            SetColors();
            Controls.Add(TopMenuToolStrip);
            // Mono neither lays the toolbar out again when an item changes its width, nor repaints the map on
            // Invalidate (and markers change on the plug-in's threads): both are redone twice a second.
            Timer refresh = new Timer { Interval = 500, Enabled = true };
            refresh.Tick += (s, e) =>
            {
                TopMenuToolStrip.PerformLayout();
                _dockMap.GDMap.MapControl.Refresh();
            };
        }

        // A dark toolbar by day and a light one by night, so that the plug-in's text stays readable.
        void SetColors()
        {
            TopMenuToolStrip.BackColor = isDayMode ? Color.FromArgb(60, 63, 65) : Color.Gainsboro;
            TopMenuToolStrip.ForeColor = isDayMode ? Color.White : Color.Black;
        }
    }

    public class DockMap : DarkToolWindow
    {
        public GDMap GDMap = new GDMap();
    }

    public class GDMap
    {
        public GMapControl MapControl = new GMapControl();
    }
}

namespace Utilities
{
    public class PointLatLngAlt
    {
        public static readonly PointLatLngAlt Zero = new PointLatLngAlt(0, 0, 0);
        public double Lat, Lng, Alt;

        public PointLatLngAlt(double lat, double lng, double alt)
        {
            Lat = lat;
            Lng = lng;
            Alt = alt;
        }

        public static bool operator ==(PointLatLngAlt a, PointLatLngAlt b)
        {
            if (a is null || b is null)
                return a is null && b is null;
            return a.Lat == b.Lat && a.Lng == b.Lng && a.Alt == b.Alt;
        }

        public static bool operator !=(PointLatLngAlt a, PointLatLngAlt b) => !(a == b);
        public static implicit operator PointLatLng(PointLatLngAlt p) => new PointLatLng(p.Lat, p.Lng);
    }
}
