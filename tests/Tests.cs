using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using gdGCS;
using gdGCS.GDMavlink;
using GMap.NET;
using MavLinkNet;
using RtkInjectPlugin;
using RtkInjectPlugin.GpsDriver;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using Icons = RtkInjectPlugin.Properties.Resources;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The host stand-in with the plug-in, started as the example starts it, on a UI thread of its own.
static class Host
{
    public static readonly RtkInject Plugin = new RtkInject();
    /// <summary>
    /// Plugin is declared above View, so it is initialized first; with the two lines swapped, Start
    /// would get null.
    /// </summary>
    public static readonly MainView View = Start(Plugin);

    // Only locals here: the UI thread must not wait for this class to be initialized.
    static MainView Start(RtkInject plugin)
    {
        MainView view = null;
        ManualResetEvent loaded = new ManualResetEvent(false);
        Thread ui = new Thread(() =>
        {
            view = MainView.GetInstance();
            view.Load += (s, e) =>
            {
                plugin.RunOnStart();
                // Set only after RunOnStart returns, so WaitOne releases the caller once the
                // plug-in has added its toolbar item and map overlay.
                loaded.Set();
            };
            Application.Run(view);
        }) { IsBackground = true };
        ui.Start();
        loaded.WaitOne();
        return view;
    }

    public static RtkControl Rtk => (RtkControl)View.TopMenuToolStrip.Items["RTK"];
    public static string Text => Rtk.RtkText;
    /// <summary>
    /// Reflection reads the plug-in's private field si, so Feed reaches the very SerialInject whose
    /// events the plug-in handles; renaming that field breaks every test that uses Si.
    /// </summary>
    public static SerialInject Si => (SerialInject)typeof(RtkInject).GetField("si", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);
    /// <summary>
    /// Single throws unless there is exactly one overlay holding exactly one marker.
    /// </summary>
    public static PointLatLng Marker => MainView._dockMap.GDMap.MapControl.Overlays.Single().Markers.Single().Position;

    /// <summary>
    /// Each chunk is one Read call, so a frame split over two chunks checks that the readers keep
    /// their state between calls.
    /// </summary>
    public static void Feed(params byte[][] chunks)
    {
        foreach (byte[] chunk in chunks)
            Si.Read(chunk, chunk.Length);
    }

    // The number after a label in the toolbar text.
    public static double Value(string label) => double.Parse(Text.Split('\n').Single(l => l.StartsWith(label)).Substring(label.Length));

    /// <summary>
    /// Polls until the condition holds; false when the time runs out.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        return SpinWait.SpinUntil(condition, seconds * 1000);
    }
}

// Runs the tests of a class in the order of their names.
public class ByName : ITestCaseOrderer
{
    /// <summary>
    /// Name order is why the HostTests methods begin with A_ to E_.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(t => t.TestMethod.Method.Name);
}

public class RtkMavlinkTests
{
    [Fact]
    public void RtcmGoesInFlaggedFragmentsAndOtherDataInInjectMessages()
    {
        MAVConnection link = new MAVConnection { SystemId = 7, ComponentId = 9 };
        byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        // 400 bytes give 180 + 180 + 40; 360 bytes give 180 + 180, then an empty third fragment;
        // 1000 bytes give only four fragments of 180 (720 bytes); 100 bytes go as one message.
        foreach (ushort length in new ushort[] { 400, 360, 1000, 100 })
            Assert.True(RtkMavlink.InjectGpsData(link, data, length));
        UasGpsRtcmData[] rtcm = link.Sent.Cast<UasGpsRtcmData>().ToArray();
        // 360 bytes end with an empty fragment, 1000 are cut at four, 100 go unfragmented.
        Assert.Equal(new[] { 180, 180, 40, 180, 180, 0, 180, 180, 180, 180, 100 }, rtcm.Select(m => (int)m.Len));
        // Bit 0 marks a fragmented message and bits 1 and 2 hold the fragment number, so 1, 3, 5,
        // 7 are fragments 0 to 3; 0 is unfragmented.
        Assert.Equal(new[] { 1, 3, 5, 1, 3, 5, 1, 3, 5, 7, 0 }, rtcm.Select(m => m.Flags & 7));
        // The sequence in bits 3 to 7 is compared relative to the first message's, as its starting
        // value is not fixed; it grows by one for each call and wraps at 32.
        Assert.Equal(new[] { 0, 0, 0, 1, 1, 1, 2, 2, 2, 2, 3 }.Select(s => (rtcm[0].Flags >> 3) + s & 31), rtcm.Select(m => m.Flags >> 3));
        Assert.Equal(data.Skip(360).Take(40), rtcm[2].Data.Take(40));

        link.Sent.Clear();
        // With false, the data goes in GPS_INJECT_DATA messages of at most 110 bytes (250 = 110 +
        // 110 + 30), addressed to the link's system and component.
        Assert.True(RtkMavlink.InjectGpsData(link, data, 250, false));
        UasGpsInjectData[] inject = link.Sent.Cast<UasGpsInjectData>().ToArray();
        Assert.Equal(new[] { 110, 110, 30 }, inject.Select(m => (int)m.Len));
        Assert.All(inject, m => Assert.Equal(new byte[] { 7, 9 }, new[] { m.TargetSystem, m.TargetComponent }));
        Assert.Equal(data[249], inject[2].Data[29]);
        Assert.False(RtkMavlink.InjectGpsData(null, data, 250));
    }
}

public class RtkControlTests
{
    class Painted : RtkControl
    {
        public int WidthFor(string text)
        {
            RtkText = text;
            using (Bitmap bitmap = new Bitmap(400, 40))
            using (Graphics g = Graphics.FromImage(bitmap))
                OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, 400, 40)));
            return Width;
        }
    }

    [Fact]
    public void LinesGoTwoToAColumnAndTheWidthFollowsTheColumns()
    {
        Painted control = new Painted();
        int one = control.WidthFor("Accuracy");
        // Icon and margins take 26 pixels, each column its text and 10.
        Assert.Equal(one, control.WidthFor("Accuracy\nAccuracy"));
        // With w the text width, one = 26 + w + 10; three lines need two columns, 26 + 2(w + 10) =
        // 2 * one - 26, and five lines need three, 3 * one - 52.
        Assert.Equal(2 * one - 26, control.WidthFor("Accuracy\nAccuracy\nAccuracy"));
        Assert.Equal(3 * one - 52, control.WidthFor("Accuracy\nAccuracy\nAccuracy\nAccuracy\nAccuracy"));
    }
}

[TestCaseOrderer("ByName", "Tests")]
public class HostTests
{
    // X, Y, Z in cm (or lat, lon in 1e-7 degree, height in cm), then their 0.1 mm (1e-9 degree) parts.
    // Ecef is 47.3977419 N, 8.5455938 E, 488 m.
    static readonly int[] Ecef = { 427755117, 64276466, 467216867, 92 | 25 << 8 | 80 << 16 }, None = new int[4];

    /// <summary>
    /// The fourth value of Ecef packs the three signed high-precision bytes into one int, and it
    /// lands at offset + 12, which is byte 24 for NAV-SVIN and 16 for CFG-TMODE3, where Precise
    /// reads them.
    /// </summary>
    static byte[] Put(byte[] payload, int offset, params int[] values)
    {
        for (int i = 0; i < values.Length; i++)
            BitConverter.GetBytes(values[i]).CopyTo(payload, offset + 4 * i);
        return payload;
    }

    /// <summary>
    /// dur goes at 8, ECEF at 12 to 27, then acc at 28 and obs at 32; valid | active &lt;&lt; 8
    /// puts valid at byte 36 and active at 37.
    /// </summary>
    static byte[] Svin(int dur, int acc, int obs, int valid, int active, int[] ecef) =>
        ubx_m8p.Generate(0x01, 0x3B, Put(Put(Put(new byte[40], 8, dur), 12, ecef), 28, acc, obs, valid | active << 8));

    /// <summary>
    /// flags &lt;&lt; 16 written at 0 puts the flags in bytes 2 and 3, where ubx_cfg_tmode3.flags
    /// reads them.
    /// </summary>
    static byte[] Tmode3(int flags, int[] position) => ubx_m8p.Generate(0x06, 0x71, Put(Put(new byte[40], 0, flags << 16), 4, position));

    [Fact]
    public void A_StartShowsTheGreyItemBeforeMissionWarningAndFollowsDayAndNight()
    {
        ToolStripItemCollection items = Host.View.TopMenuToolStrip.Items;
        Assert.Equal(items.IndexOf(items["MissionWarning"]) - 1, items.IndexOf(Host.Rtk));
        Assert.Same(Icons.sat_grey, Host.Rtk.RtkImage);
        Assert.Equal("RTK not found", Host.Text);
        Host.View.Invoke((Action)items["DayNight"].PerformClick);
        Assert.Equal(Color.Black, Host.Rtk.TextColor);
        Host.View.Invoke((Action)items["DayNight"].PerformClick);
        Assert.Equal(Color.White, Host.Rtk.TextColor);
    }

    [Fact]
    public void B_SurveyInShowsItsStatusThenTheSurveyedPosition()
    {
        // Mode 1 is survey-in, so the base position is Zero. NAV-PVT has 85000000 at 24 (longitude
        // 8.5), 475000000 at 28 (latitude 47.5) and 500250 mm at 36. The 0xD3 in dur stays with
        // the UBX reader, since Read checks ubx.Busy first. acc 25000 is 0.1 mm units, so 25000 /
        // 10000 = 2.50 m.
        Host.Feed(Tmode3(1, None), ubx_m8p.Generate(0x01, 0x07, Put(new byte[92], 24, 85000000, 475000000, 0, 500250)), Svin(211, 25000, 60, 0, 1, None)); // 211 is 0xD3, the RTCM3 preamble
        Assert.Equal("Status: In Progress\nDuration: 211\nObservations: 60\nAccuracy: 2.50\n", Host.Text);
        Assert.Same(Icons.sat_red, Host.Rtk.RtkImage);
        Assert.Equal(new PointLatLng(47.5, 8.5), Host.Marker);

        bool offUi = false;
        // The marker collection must change on the UI thread even though Feed runs on the test
        // thread.
        MainView._dockMap.GDMap.MapControl.Overlays.Single().Markers.CollectionChanged += (s, e) => offUi |= Host.View.InvokeRequired;
        Host.Feed(Svin(120, 90, 240, 1, 0, Ecef));
        Assert.False(offUi);
        Assert.Equal(47.3977419, Host.Value("Lat/X: "), 7);
        Assert.Equal(8.5455938, Host.Value("Lng/Y: "), 7);
        Assert.Equal(488, Host.Value("Alt/Z: "), 3);
        Assert.Same(Icons.sat_green, Host.Rtk.RtkImage);
        Assert.Equal(47.3977419, Host.Marker.Lat, 7);
    }

    [Fact]
    public void C_FixedModeShowsTheBasePositionFromLatLngOrEcef()
    {
        // 0x102 is FixedMode with LLA. Latitude 471234567e-7 plus 89e-9 gives 47.123456789;
        // longitude -85455938e-7 plus (sbyte)244 = -12, so -12e-9, gives -8.545593812; height
        // 48812 cm plus 34e-4 m gives 488.1234 m. The text changes only on NAV-SVIN, hence the
        // Svin after each mode.
        Host.Feed(Tmode3(0x102, new[] { 471234567, -85455938, 48812, 89 | 244 << 8 | 34 << 16 }), Svin(0, 0, 0, 0, 0, Ecef));
        Assert.StartsWith("Using FixedMode, LLA\n", Host.Text);
        Assert.Equal(47.123456789, Host.Value("Lat /X: "), 9);
        Assert.Equal(-8.545593812, Host.Marker.Lng, 9);
        Assert.Equal(488.1234, Host.Value("Alt/Z: "), 6);

        // Without the LLA bit the same fields are ECEF and go through ecef2pos.
        Host.Feed(Tmode3(2, Ecef), Svin(0, 0, 0, 0, 0, Ecef));
        Assert.StartsWith("Using FixedMode\n", Host.Text);
        Assert.Equal(488, Host.Value("Alt/Z: "), 3);
    }

    [Fact]
    public void D_RtcmFramesSplitBetweenTextReachTheVehicleAndBadChecksumsAreDropped()
    {
        // The message 1005 example of RTCM 10403.
        byte[] frame = { 0xD3, 0x00, 0x13, 0x3E, 0xD7, 0xD3, 0x02, 0x02, 0x98, 0x0E, 0xDE, 0xEF, 0x34, 0xB4, 0xBD, 0x62, 0xAC, 0x09, 0x41, 0x98, 0x6F, 0x33, 0x36, 0x0B, 0x98 };
        byte[] text = Encoding.ASCII.GetBytes("$GNGGA,,,,,,0,00,,,M,,M,,*66\r\n");
        List<int> seen = new List<int>();
        Host.Si.OnRTCMSeen += (s, e) => seen.Add(e.seen);
        List<UasMessage> sent = Host.View.Connection.Sent;
        int count = sent.Count;
        string shown = Host.Text;
        byte[] bad = (byte[])frame.Clone(), badSvin = Svin(5, 0, 0, 0, 1, Ecef);
        bad[12] ^= 1;
        badSvin[20] ^= 1;
        // NMEA text, then the good frame split after 10 bytes, then a copy with a flipped bit (its
        // CRC fails) and a NAV-SVIN whose checksum fails; only the good frame may be seen and
        // sent, and the text must not change.
        Host.Feed(text.Concat(frame.Take(10)).ToArray(), frame.Skip(10).Concat(text).Concat(bad).ToArray(), badSvin);
        Assert.Equal(new[] { 1005 }, seen);
        Assert.Equal(count + 1, sent.Count);
        UasGpsRtcmData message = (UasGpsRtcmData)sent.Last();
        Assert.Equal(frame, message.Data.Take(message.Len));
        Assert.Equal(shown, Host.Text);
    }

    [Fact]
    public void E_TheReceiverIsFoundReadAndLost()
    {
        // Needs python3 and the receiver script beside the stubs; the waits below allow for the
        // script's run.
        Process receiver = Process.Start("python3", Path.GetDirectoryName(typeof(Host).Assembly.Location) + "/../../../../stubs/receiver/receiver.py --survey 2 --seconds 12");
        Assert.True(Host.WaitFor(() => Host.Text.StartsWith("Lat/X: 47.39774"), 15), Host.Text);
        int count = Host.View.Connection.Sent.Count;
        Assert.True(Host.WaitFor(() => Host.View.Connection.Sent.Count > count, 3));
        Assert.True(receiver.WaitForExit(15000));
        Assert.True(Host.WaitFor(() => Host.Text == "RTK Not found", 5), Host.Text);
        Assert.Same(Icons.sat_grey, Host.Rtk.RtkImage);
    }
}
