/*
 * Groups three independent helpers. DataDir picks the data folder from an environment variable or
 * from LocalApplicationData. NetTools enumerates physical network adapters to collect MAC
 * addresses and to send Wake-on-LAN magic packets from each local IPv4 address to each subnet
 * broadcast. ImageOps scales 32-bit bitmaps with area averaging, using 8-bit fixed-point weights
 * precomputed per axis and parallel bands of destination rows, and computes a 64-bit fingerprint
 * of the pixel data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Kde sa dáta ukladajú: bežne v AppData, alebo v priečinku z premennej BRIROTEC_DATA_DIR (sandbox),
// ak je zadaná ako úplná cesta.
static class DataDir
{
    public static string Root
    {
        get
        {
            // The override applies only when it is a rooted path; a relative or empty value falls
            // back to LocalApplicationData\BriroTec.
            var forced = Environment.GetEnvironmentVariable("BRIROTEC_DATA_DIR");
            if (!string.IsNullOrEmpty(forced) && System.IO.Path.IsPathRooted(forced))
                return forced;
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroTec");
        }
    }

    /// <summary>
    /// Must match the condition in Root. Both re-read the variable on every access, so Sandbox is
    /// true exactly when Root returns the override.
    /// </summary>
    public static bool Sandbox
    {
        get
        {
            var forced = Environment.GetEnvironmentVariable("BRIROTEC_DATA_DIR");
            return !string.IsNullOrEmpty(forced) && System.IO.Path.IsPathRooted(forced);
        }
    }
}

// Budenie počítačov v sieti (Wake-on-LAN) cez UdpClient.
static class NetTools
{
    // Len fyzické karty; virtuálne a tunelové siete sa vynechajú.
    private static readonly string[] Skip = new[] { "virtual", "vmware", "hyper-v", "vethernet",
        "vbox", "tap-", "tunnel", "bluetooth", "loopback", "pseudo", "miniport", "tailscale",
        "zerotier", "wireguard" };

    /// <summary>
    /// Filters in two steps: a whitelist of adapter types, then a keyword blacklist on the
    /// lowercased description plus name. For example, an Ethernet adapter whose description
    /// contains "hyper-v" is rejected.
    /// </summary>
    private static bool Physical(NetworkInterface nic)
    {
        switch (nic.NetworkInterfaceType)
        {
            case NetworkInterfaceType.Ethernet:
            case NetworkInterfaceType.GigabitEthernet:
            case NetworkInterfaceType.FastEthernetT:
            case NetworkInterfaceType.FastEthernetFx:
            case NetworkInterfaceType.Wireless80211:
                break;
            default:
                return false;
        }
        var desc = ((nic.Description ?? "") + " " + (nic.Name ?? "")).ToLowerInvariant();
        foreach (var s in Skip) if (desc.Contains(s)) return false;
        return true;
    }

    // MAC adresy fyzických rozhraní (najviac 8).
    public static List<string> Macs()
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || !Physical(nic)) continue;
                // Addresses that are not 6 bytes long, such as empty ones, are skipped.
                var b = nic.GetPhysicalAddress().GetAddressBytes();
                if (b.Length != 6) continue;
                var sb = new StringBuilder();
                // Produces 12 lowercase hex digits with no separators, the same form that ValidMac
                // and MagicPacket accept.
                foreach (var x in b) sb.Append(x.ToString("x2"));
                var mac = sb.ToString();
                // Drops all-zero addresses and duplicates, such as the same MAC reported by two
                // interfaces.
                if (mac == "000000000000" || list.Contains(mac)) continue;
                list.Add(mac);
                if (list.Count >= 8) break;
            }
        }
        catch (Exception ex) { DeskAgent.Log("MAC adresy sa nedajú zistiť: " + ex.Message); }
        return list;
    }

    public static bool ValidMac(string mac)
    {
        // Requires exactly 12 hex digits in either case, and rejects the all-zero and all-ones
        // addresses.
        if (mac == null || mac.Length != 12) return false;
        foreach (var c in mac) if (!Uri.IsHexDigit(c)) return false;
        var low = mac.ToLowerInvariant();
        return low != "000000000000" && low != "ffffffffffff";
    }

    public static byte[] MagicPacket(string mac)
    {
        // Builds 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC: 6 + 16 × 6 = 102 bytes.
        // The mac must already pass ValidMac, or Convert.ToByte throws.
        var p = new byte[102];
        for (var i = 0; i < 6; i++) p[i] = 0xff;
        var m = new byte[6];
        for (var i = 0; i < 6; i++) m[i] = Convert.ToByte(mac.Substring(i * 2, 2), 16);
        for (var i = 0; i < 16; i++) Buffer.BlockCopy(m, 0, p, 6 + i * 6, 6);
        return p;
    }

    // Paket sa posiela z každej adresy fyzickej karty na všeobecný broadcast aj na broadcast
    // každej siete, na porty 9 a 7, trikrát po 150 ms.
    public static int SendWake(IList<string> macs)
    {
        int sent = 0;
        var myIps = new List<IPAddress>();
        // The limited broadcast address is always a destination, even when no interface can be
        // read.
        var dests = new List<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || !Physical(nic)) continue;
                foreach (var u in nic.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork || u.IPv4Mask == null) continue;
                    var ip = u.Address.GetAddressBytes();
                    var mask = u.IPv4Mask.GetAddressBytes();
                    var bcast = new byte[4];
                    for (var i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | ~mask[i]);
                    myIps.Add(u.Address);
                    var bc = new IPAddress(bcast);
                    // IPAddress compares by value, so two interfaces on the same subnet add its
                    // broadcast only once.
                    if (!dests.Contains(bc)) dests.Add(bc);
                }
            }
        }
        catch (Exception ex) { DeskAgent.Log("Siete sa nedajú zistiť: " + ex.Message); }

        var binds = new List<IPAddress>(myIps);
        // With no usable local address, a single socket on IPAddress.Any lets the OS choose the
        // outgoing interface.
        if (binds.Count == 0) binds.Add(IPAddress.Any);

        for (var round = 0; round < 3; round++)
        {
            foreach (var mac in macs)
            {
                // Invalid MACs are skipped here, so MagicPacket never sees malformed input.
                if (!ValidMac(mac)) continue;
                var pkt = MagicPacket(mac);
                foreach (var ip in binds)
                {
                    try
                    {
                        // Port 0 binds an ephemeral port. Binding to each local address sends the
                        // packets out through each physical interface.
                        using (var u = new UdpClient(new IPEndPoint(ip, 0)))
                        {
                            u.EnableBroadcast = true;
                            foreach (var dst in dests)
                            foreach (var port in new[] { 9, 7 })
                            {
                                u.Send(pkt, pkt.Length, new IPEndPoint(dst, port));
                                // Counts datagrams: 3 rounds × valid MACs × bind addresses ×
                                // destinations × 2 ports. For example, 1 MAC, 1 bind and 2
                                // destinations give 12.
                                sent++;
                            }
                        }
                    }
                    catch (Exception ex) { DeskAgent.Log("Budiaci paket sa nepodarilo poslať: " + ex.Message); }
                }
            }
            // The pause follows every round, including the last.
            Thread.Sleep(150);
        }
        DeskAgent.Log("Budiace pakety odoslané: " + sent);
        return sent;
    }
}

// Zmenšovanie screenshotov plošným priemerovaním (fixed-point, po pásoch paralelne)
// a rýchly odtlačok obrázka.
static class ImageOps
{
    /// <summary>
    /// Four bytes per pixel. The code treats the first three as color channels and writes 255 into
    /// the fourth.
    /// </summary>
    private const PixelFormat Fmt = PixelFormat.Format32bppRgb;

    public static void Downscale(Bitmap src, Bitmap dst)
    {
        int sw = src.Width, sh = src.Height, dw = dst.Width, dh = dst.Height;
        int[] xs, xw, ys, yw;
        int xt, yt;
        Taps(sw, dw, out xs, out xw, out xt);
        Taps(sh, dh, out ys, out yw, out yt);

        var sd = src.LockBits(new Rectangle(0, 0, sw, sh), ImageLockMode.ReadOnly, Fmt);
        var dd = dst.LockBits(new Rectangle(0, 0, dw, dh), ImageLockMode.WriteOnly, Fmt);
        try
        {
            IntPtr sp = sd.Scan0, dp = dd.Scan0;
            int sStride = sd.Stride, dStride = dd.Stride;
            // Uses at most one band per processor and at least 32 destination rows per band. For
            // example, dh=100 on 8 cores gives 3 bands: rows 0–32, 33–65 and 66–99. The bands
            // write disjoint rows, so they need no locking.
            int bands = Math.Max(1, Math.Min(Environment.ProcessorCount, dh / 32));
            Parallel.For(0, bands, band =>
                DownscaleRows(sp, sStride, sw, dp, dStride, dw,
                    dh * band / bands, dh * (band + 1) / bands, xs, xw, xt, ys, yw, yt));
        }
        finally
        {
            src.UnlockBits(sd);
            dst.UnlockBits(dd);
        }
    }

    private static unsafe void DownscaleRows(IntPtr sp, int sStride, int sw, IntPtr dp, int dStride, int dw,
        int y0, int y1, int[] xs, int[] xw, int xt, int[] ys, int[] yw, int yt)
    {
        // Holds one vertically blended source row, 3 ints per pixel. It is allocated per band, so
        // threads never share it.
        int bytes = sw * 3;
        var tmp = new int[bytes];
        fixed (int* tp = tmp, xsp = xs, xwp = xw, ysp = ys, ywp = yw)
        {
            for (int dy = y0; dy < y1; dy++)
            {
                for (int i = 0; i < bytes; i++) tp[i] = 0;
                for (int k = 0; k < yt; k++)
                {
                    // Vertical pass: adds up to yt source rows with weights summing to 256, so a
                    // channel holds at most 255 × 256.
                    int y = ysp[dy * yt + k];
                    int wgt = ywp[dy * yt + k];
                    if (wgt == 0) continue;
                    byte* row = (byte*)((long)sp + (long)y * sStride);
                    int* t = tp;
                    for (int sx = 0; sx < sw; sx++)
                    {
                        *t += *row * wgt;
                        t[1] += *(row + 1) * wgt;
                        t[2] += *(row + 2) * wgt;
                        t += 3;
                        // The source advances 4 bytes per pixel while the accumulator advances 3.
                        row += 4;
                    }
                }

                byte* o = (byte*)((long)dp + (long)dy * dStride);
                for (int dx = 0; dx < dw; dx++)
                {
                    // Starts at half of 65536 for rounding. The total weight is 256 × 256 = 65536,
                    // so the shift by 16 divides by it. A uniform value of 200 gives (200 × 65536
                    // + 32768) >> 16 = 200.
                    int r = 1 << 15, g = 1 << 15, b = 1 << 15;
                    for (int k = 0; k < xt; k++)
                    {
                        int v = xwp[dx * xt + k];
                        if (v == 0) continue;
                        int* px = tp + xsp[dx * xt + k] * 3;
                        r += *px * v;
                        g += px[1] * v;
                        b += px[2] * v;
                    }
                    *o = (byte)(r >> 16);
                    o[1] = (byte)(g >> 16);
                    o[2] = (byte)(b >> 16);
                    o[3] = 255;
                    o += 4;
                }
            }
        }
    }

    // Pre každý cieľový bod: indexy zdrojových bodov a ich váhy (spolu 256).
    private static void Taps(int s, int d, out int[] idx, out int[] w, out int t)
    {
        // scale is the source span per destination pixel, and t = ceil(scale) + 1 taps cover a
        // span that straddles pixel borders. For example, s=5 and d=2 give scale 2.5 and t=4.
        double scale = (double)s / d;
        t = (int)Math.Ceiling(scale) + 1;
        idx = new int[d * t];
        w = new int[d * t];
        for (int i = 0; i < d; i++)
        {
            double from = i * scale, to = (i + 1) * scale;
            int first = (int)from, sum = 0, top = 0;
            for (int k = 0; k < t; k++)
            {
                int x = first + k;
                double cover = Math.Min(to, x + 1) - Math.Max(from, x);
                // Weight is the covered fraction of the span in 1/256ths. For s=5, d=2 and
                // destination 0, the taps cover 1, 1, 0.5 and 0 pixels, giving weights 102, 102,
                // 51 and 0.
                int wk = x < s && cover > 0 ? (int)Math.Round(cover / scale * 256) : 0;
                // Clamps the index so a zero-weight tap past the edge still points at a valid
                // pixel.
                idx[i * t + k] = Math.Min(x, s - 1);
                w[i * t + k] = wk;
                sum += wk;
                if (wk > w[i * t + top]) top = k;
            }
            // Adds the rounding remainder to the first heaviest tap so the weights sum to exactly
            // 256. In the example, the sum is 255 and tap 0 becomes 103.
            w[i * t + top] += 256 - sum;
        }
    }

    // Dvojitý FNV-1a cez riadky pixelov, spojený s rozmermi obrázka.
    public static unsafe long Hash(Bitmap bmp)
    {
        int width = bmp.Width, height = bmp.Height;
        var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, Fmt);
        try
        {
            const ulong prime = 1099511628211UL;
            // h1 starts from the 64-bit FNV offset basis, and h2 starts from a different seed.
            ulong h1 = 14695981039346656037UL;
            ulong h2 = 34084860474541UL;
            // Reads each row as 8-byte words, each holding two pixels, and alternates them between
            // h1 and h2. For width 5 there are 2 words, h1 takes word 0, h2 takes word 1, and h2
            // also takes the odd last pixel as a 4-byte value.
            int pairs = width / 2;
            for (int y = 0; y < height; y++)
            {
                ulong* row = (ulong*)((long)data.Scan0 + (long)y * data.Stride);
                int k = 0;
                for (; k + 1 < pairs; k += 2)
                {
                    h1 = (h1 ^ row[k]) * prime;
                    h2 = (h2 ^ row[k + 1]) * prime;
                }
                if (k < pairs) h1 = (h1 ^ row[k]) * prime;
                if ((width & 1) != 0) h2 = (h2 ^ ((uint*)row)[width - 1]) * prime;
            }
            // Multiplication binds tighter than ^, so this is h1 ^ (h2 × 31) ^ dimensions. Width
            // goes in the high 32 bits and height in the low 32, so identical bytes at different
            // sizes hash differently.
            return (long)h1 ^ (long)h2 * 31L ^ ((long)width << 32 | (uint)height);
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }
}
