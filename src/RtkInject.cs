/*
 * Adds an RTK base-station monitor to the ground station: a status button on the main toolbar, a
 * search for a GNSS receiver on the serial ports, and a map marker, with SerialInject events shown
 * as icon colour, status text and marker position. While nothing is connected, a low-priority
 * background thread polls the serial ports every three seconds. Polling stops once a connection
 * opens, and a closed connection starts it again. SerialInject events arrive off the UI thread, so
 * each change to the button or map goes through MainView's Invoke, which blocks the caller until
 * the UI thread has run it.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using DarkUI.Docking;
using DarkUI.Forms;
using GDPlugin;
using gdGCS;
using System.Collections.Generic;
using RtkInjectPlugin.GpsDriver;
using System.Windows.Forms;
using static RtkInjectPlugin.GpsDriver.ubx_m8p;
using System.Drawing;
using Utilities;
using GMap.NET.WindowsForms;
using GMap.NET;
using RtkInjectPlugin.MapItems;

namespace RtkInjectPlugin
{
    public class RtkInject : IPlugin
    {
        SerialInject si = new SerialInject();
        RtkControl rtkControl;
        GMapOverlay RtkOverlay = new GMapOverlay("RtkOverlay");
        Thread deviceManagerThread;
        /// <summary>
        /// Loop flag for DeviceManager, cleared when a connection opens and set again by each
        /// StartDeviceManager call.
        /// </summary>
        bool deviceManagerThreadRun;
        /// <summary>
        /// Position last sent to the map, used to skip redrawing the marker when it has not moved.
        /// </summary>
        PointLatLngAlt LastValidPosition = PointLatLngAlt.Zero;

        public DarkToolWindow pluginUI { get; set; }
        public bool isWidget { get { return false; } }
        public string Name { get { return "RTKInject"; } }
        public string InsertAfter { get { return ""; } }
        public string MenuPath { get { return ""; } }
        public string gcsVersion { get { return "1.5.0.x"; } }
        public bool isLicenseValidated { get; set; }

        private void StartDeviceManager()
        {
            // Each call creates a new thread, and the flag is set before Start so the loop does
            // not exit on its first check.
            deviceManagerThread = new Thread(DeviceManager);
            deviceManagerThread.IsBackground = true;
            deviceManagerThread.Priority = ThreadPriority.Lowest;
            deviceManagerThread.Name = "Device Manager Thread";
            deviceManagerThreadRun = true;
            deviceManagerThread.Start();
        }

        /// <summary>
        /// Keeps "COM" followed only by the digits after it, so "COM3x" becomes "COM3", and names
        /// not starting with "COM" pass through unchanged.
        /// </summary>
        private static string FixBlueToothPortNameBug(string portName)
        {
            if (!portName.StartsWith("COM"))
                return portName;
            string fix = "COM";
            foreach (char c in portName.Substring(3))
            {
                if (Char.IsDigit(c))
                    fix += c;
            }
            return fix;
        }

        private string[] GetValidPortNames()
        {
            List<string> valid_names = new List<string>();
            try
            {
                // Port names are trimmed and cleaned so they can be found inside the WMI device
                // captions below.
                string[] port_names = SerialPort.GetPortNames().Select(p => p.TrimEnd()).Select(FixBlueToothPortNameBug).ToArray();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // A device qualifies if its description contains "u-blox" or "gnss" in any
                    // letter case, or if its DeviceID contains "VID_1546".
                    if (obj["Description"].ToString().ToLower().Contains("u-blox") || obj["Description"].ToString().ToLower().Contains("gnss") || obj["DeviceID"].ToString().Contains("VID_1546"))
                    {
                        string deviceName = obj["Caption"].ToString();
                        foreach (string port_name in port_names)
                        {
                            // Matching is by substring of the caption, so every port name found in
                            // a qualifying caption is added.
                            if (deviceName.Contains(port_name))
                            {
                                valid_names.Add(port_name);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Any exception during the query ends the search and returns whatever ports were
            // collected before it, possibly none.
            return valid_names.ToArray();
        }

        private void DeviceManager()
        {
            // The set starts empty, so the first pass scans whenever any port exists. After that,
            // ports are scanned again only when the set of port names changes, so a receiver that
            // failed to connect is not retried until a port appears or disappears.
            HashSet<string> previousPorts = new HashSet<string>();
            while (deviceManagerThreadRun)
            {
                if (!si.IsConnected)
                {
                    HashSet<string> currentPorts = new HashSet<string>(SerialPort.GetPortNames().Select(p => p.TrimEnd()));
                    if (!currentPorts.SetEquals(previousPorts))
                    {
                        previousPorts = currentPorts;
                        try
                        {
                            string[] portNames = GetValidPortNames();
                            if (portNames.Length > 0)
                            {
                                foreach (string portName in portNames)
                                {
                                    try
                                    {
                                        // Candidates are tried in order and the first successful
                                        // connection wins, and a Connect that throws counts as a
                                        // failed one.
                                        if (si.Connect(portName, "9600"))
                                        {
                                            break;
                                        }
                                    }
                                    catch
                                    { }
                                }
                                if (si.IsConnected)
                                {
                                    // Leaves the polling loop, which ends the thread;
                                    // OnConnectionClose starts a new one.
                                    break;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                // The sleep runs on every pass, connected or not, so checks are at least three
                // seconds apart.
                Thread.Sleep(3000);
            }
        }

        public void Run()
        {
        }

        public void RunOnClose()
        {
            si.Close();
        }

        public void RunOnStart()
        {
            // The control must exist before the handlers below are attached, since each of them
            // writes to it.
            InitializeControl();
            si.OnDataUpdate += Si_OnDataUpdate;
            si.OnRTCMSeen += Si_OnRTCMSeen;
            si.OnConnectionOpen += (o, a) =>
            {
                ToggleIcon(Properties.Resources.sat_red);
                // Stops the polling loop at its next check.
                deviceManagerThreadRun = false;
            };
            si.OnConnectionClose += (o, a) =>
            {
                ToggleIcon(Properties.Resources.sat_grey);
                MainView.GetInstance().Invoke((MethodInvoker)(() => { ToggleText("RTK Not found"); }));
                // Polling resumes so that a reconnected or different receiver can be found.
                StartDeviceManager();
            };
            StartDeviceManager();
        }

        private void Si_OnDataUpdate(object sender, SerialInject.DataUpdateEventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            PointLatLngAlt pointLatLngAlt = PointLatLngAlt.Zero;
            // A zero base position shows the progress fields dur, obs and ubxsvin, and any other
            // base position shows the mode and position from ubxmode.
            if (e.basepos == PointLatLngAlt.Zero)
            {
                if (!e.valid)
                {
                    ToggleIcon(Properties.Resources.sat_red);
                }
                else
                {
                    ToggleIcon(Properties.Resources.sat_green);
                }

                if (!e.valid)
                {
                    string status = e.active ? "In Progress" : "Complete";
                    sb.AppendLine("Status: " + status);
                    sb.AppendLine(string.Format("Duration: {0}", e.dur));
                    sb.AppendLine(string.Format("Observations: {0}", e.obs));
                    // Resetting LastValidPosition here means the comparison below sees a change
                    // for any nonzero movingBasePoint, so the marker is redrawn on every such
                    // update.
                    LastValidPosition = PointLatLngAlt.Zero;
                    pointLatLngAlt = si.movingBasePoint;
                }
                else
                {
                    double[] pos = new double[3];
                    rtcm3.ecef2pos(e.ubxsvin.getECEF(), ref pos);
                    // The first two entries of pos are multiplied by 180 / π, turning radians into
                    // degrees, for both the text and the plotted point.
                    sb.AppendLine("Lat/X: " + (pos[0] * (180 / Math.PI)));
                    sb.AppendLine("Lng/Y: " + (pos[1] * (180 / Math.PI)));
                    sb.AppendLine("Alt/Z: " + pos[2]);
                    pointLatLngAlt = new PointLatLngAlt(pos[0] * (180 / Math.PI), pos[1] * (180 / Math.PI), pos[2]);
                }
                sb.AppendLine("Accuracy: " + e.acc.ToString("0.00"));
            }
            else
            {
                // The flags value is cast to the modeflags enum so that its name is printed.
                sb.AppendLine("Using " + ((ubx_m8p.ubx_cfg_tmode3.modeflags)e.ubxmode.flags).ToString());
                ToggleIcon(Properties.Resources.sat_green);
                PointLatLngAlt llhpos = e.ubxmode.getPointLatLngAlt();
                // When getPointLatLngAlt returns null, no coordinates are shown and the point
                // stays Zero.
                if (llhpos != null)
                {
                    sb.AppendLine("Lat /X: " + llhpos.Lat);
                    sb.AppendLine("Lng/Y: " + llhpos.Lng);
                    sb.AppendLine("Alt/Z: " + llhpos.Alt);
                    pointLatLngAlt = llhpos;
                }
            }
            if (LastValidPosition != pointLatLngAlt)
            {
                // Invoke waits for the UI thread, so the marker is updated before
                // LastValidPosition is overwritten and the text is set.
                MainView.GetInstance().Invoke((MethodInvoker)(() => { UpdateMapMarkers(pointLatLngAlt); }));
            }
            LastValidPosition = pointLatLngAlt;
            ToggleText(sb.ToString());
        }

        private void ToggleIcon(Bitmap bmp)
        {
            // Invoke blocks the calling thread until the UI thread has applied the change, and the
            // control itself repaints only if the bitmap differs.
            MainView.GetInstance().Invoke((MethodInvoker)(() => { rtkControl.RtkImage = bmp; }));
        }

        private void ToggleText(string text)
        {
            MainView.GetInstance().Invoke((MethodInvoker)(() => { rtkControl.RtkText = text; }));
        }

        private void Si_OnRTCMSeen(object sender, SerialInject.OnRTCMSeenEventArgs e)
        {
            // Every listed message number turns the icon green, while 1007, 1008 and any unlisted
            // number leave it unchanged.
            switch (e.seen)
            {
                case 1001:
                case 1002:
                case 1003:
                case 1004:
                case 1071:
                case 1072:
                case 1073:
                case 1074:
                case 1075:
                case 1076:
                case 1077:
                    ToggleIcon(Properties.Resources.sat_green);
                    break;
                case 1005:
                case 1006:
                case 4072:
                    ToggleIcon(Properties.Resources.sat_green);
                    break;
                case 1009:
                case 1010:
                case 1011:
                case 1012:
                case 1081:
                case 1082:
                case 1083:
                case 1084:
                case 1085:
                case 1086:
                case 1087:
                    ToggleIcon(Properties.Resources.sat_green);
                    break;
                case 1121:
                case 1122:
                case 1123:
                case 1124:
                case 1125:
                case 1126:
                case 1127:
                    ToggleIcon(Properties.Resources.sat_green);
                    break;
                case 1007:
                case 1008:
                    break;
            }
        }

        private void InitializeControl()
        {
            MainView gGCSMainView = MainView.GetInstance();
            // AutoSize is off and the width starts at 120, but each paint resets the width from
            // the text.
            rtkControl = new RtkControl()
            {
                Alignment = ToolStripItemAlignment.Right,
                Name = "RTK",
                Text = "",
                Padding = new Padding(7, 1, 0, 2),
                RtkImage = Properties.Resources.sat_grey,
                ImageScaling = ToolStripItemImageScaling.None,
                ImageTransparentColor = Color.Magenta,
                Visible = true,
                AutoSize = false,
                Width = 120,
                Height = 35,
                Margin = new Padding(7, 1, 0, 2),
                RtkText = "RTK not found"
            };

            // Places the button just before the item named "MissionWarning", or at the end of the
            // toolbar when no such item exists.
            int warning_idx = -1;
            for (int i = 0; i < gGCSMainView.TopMenuToolStrip.Items.Count; i++)
            {
                if (gGCSMainView.TopMenuToolStrip.Items[i].Name == "MissionWarning")
                {
                    warning_idx = i;
                    break;
                }
            }

            if (warning_idx >= 0)
            {
                gGCSMainView.TopMenuToolStrip.Items.Insert(warning_idx, rtkControl);
            }
            else
            {
                gGCSMainView.TopMenuToolStrip.Items.Add(rtkControl);
            }

            // Day mode uses white text and night mode black, and Invalidate is needed because
            // setting TextColor does not repaint.
            MainView.ColorModeSwitched += (s, e) =>
            {
                if (MainView.isDayMode)
                {
                    rtkControl.TextColor = Color.White;
                    rtkControl.Invalidate();
                }
                else
                {
                    rtkControl.TextColor = Color.Black;
                    rtkControl.Invalidate();
                }
            };
        }

        private void UpdateMapMarkers(PointLatLngAlt rtkPosition)
        {
            // The overlay is emptied on every call, so at most one RTK marker is shown.
            RtkOverlay.Clear();

            // The overlay is added to the map only once, on the first update.
            if (!MainView._dockMap.GDMap.MapControl.Overlays.Contains(RtkOverlay))
            {
                MainView._dockMap.GDMap.MapControl.Overlays.Add(RtkOverlay);
            }
            // A position equal to PointLatLng.Empty leaves the overlay empty, which removes the
            // marker.
            if (rtkPosition != PointLatLng.Empty)
            {
                RtkOverlay.Markers.Add(new GMapMarkerRtkHome(rtkPosition, "R", "RTK", Color.White));
            }
        }
    }
}
