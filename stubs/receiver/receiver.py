#!/usr/bin/env python3
"""Stand-in for a u-blox base receiver on USB (a device, not rebuilt): a socat pty pair whose plug-in end is
/dev/ttyACM<N>, linked from /dev/serial/by-id as udev names such a receiver. Once a second it writes NAV-PVT,
NAV-SVIN, CFG-TMODE3, NMEA text and, once surveyed or fixed, RTCM3 1005 and 1077 (247 bytes) frames, with
checksums of its own. Stopping it (Ctrl-C, --seconds) removes the links: the receiver is unplugged."""
import argparse, math, os, signal, struct, subprocess, sys, time

p = argparse.ArgumentParser()
p.add_argument('--fixed', nargs=3, type=float, metavar=('LAT', 'LON', 'HEIGHT'), help='play a base in fixed mode')
p.add_argument('--survey', type=int, default=15, help='seconds until the survey-in is valid')
p.add_argument('--seconds', type=float, help='run time')
args = p.parse_args()
LAT, LON, HEIGHT = 47.3977419, 8.5455938, 488.0


def ubx(cls, id, payload):
    a = b = 0
    for c in struct.pack('<BBH', cls, id, len(payload)) + payload:
        a = (a + c) & 255
        b = (b + a) & 255
    return struct.pack('<BBBBH', 0xB5, 0x62, cls, id, len(payload)) + payload + bytes([a, b])


def rtcm(number, size):
    frame = struct.pack('>BHH', 0xD3, size, number << 4) + bytes(size - 2)
    crc = 0
    for c in frame:
        crc ^= c << 16
        for _ in range(8):
            crc = (crc << 1) ^ (0x1864CFB if crc & 0x800000 else 0)
    return frame + crc.to_bytes(3, 'big')


def split(value, unit):
    """The value in 100 * unit, and the rest in unit (the high-precision part)."""
    return divmod(round(value / unit), 100)


f = 1 / 298.257223563
la, lo = math.radians(LAT), math.radians(LON)
n = 6378137.0 / math.sqrt(1 - f * (2 - f) * math.sin(la) ** 2)
ecef = [split(v, 1e-4) for v in ((n + HEIGHT) * math.cos(la) * math.cos(lo), (n + HEIGHT) * math.cos(la) * math.sin(lo), (n * (1 - f) ** 2 + HEIGHT) * math.sin(la))]
acm = 0
while os.path.exists('/dev/ttyACM%d' % acm):
    acm += 1
port, other, byid = '/dev/ttyACM%d' % acm, '/tmp/receiver-ttyACM%d' % acm, '/dev/serial/by-id/usb-u-blox_AG_-_www.u-blox.com_u-blox_GNSS_receiver-if00'
# The by-id link comes first, so that it is there when the port appears.
os.makedirs(os.path.dirname(byid), exist_ok=True)
os.symlink('../../ttyACM%d' % acm, byid)
socat = subprocess.Popen(['socat', 'pty,raw,echo=0,link=' + port, 'pty,raw,echo=0,link=' + other])
signal.signal(signal.SIGTERM, lambda *a: sys.exit())
try:
    while not os.path.exists(other):
        time.sleep(0.1)
    print('receiver on', port, flush=True)
    out = os.open(other, os.O_RDWR | os.O_NOCTTY)
    start = time.time()
    while args.seconds is None or time.time() - start < args.seconds:
        t = int(time.time() - start)
        dur = min(t, args.survey)
        active = not args.fixed and t < args.survey
        pvt = struct.pack('<24xiiii52x', round(LON * 1e7), round(LAT * 1e7), round(HEIGHT * 1000), round(HEIGHT * 1000))
        svin = struct.pack('<8xIiiibbbxIIBB2x', dur, *[c for c, h in ecef], *[h for c, h in ecef], 50000 // (dur + 1), dur * 2, not args.fixed and not active, active)
        if args.fixed:
            (a, ha), (b, hb), (h, hh) = split(args.fixed[0], 1e-9), split(args.fixed[1], 1e-9), split(args.fixed[2], 1e-4)
            tmode = struct.pack('<2xHiiibbb21x', 0x102, a, b, h, ha, hb, hh)
        else:
            tmode = struct.pack('<2xH36x', 1)
        # A base sends corrections once its position is known.
        corrections = b'' if active else rtcm(1005, 19) + rtcm(1077, 241)
        os.write(out, ubx(1, 7, pvt) + ubx(1, 0x3B, svin) + ubx(6, 0x71, tmode) + b'$GNTXT,01,01,02,stand-in*00\r\n' + corrections)
        time.sleep(1)
finally:
    os.remove(byid)
    socat.terminate()
    socat.wait()
