// Stand-in for the 1000-series host unit, for trying the program without the device. It is not
// the unit's firmware: it serves the program's TCP frames on 127.0.0.1 only, with the layouts
// that Form1's Send.../Recv... methods use, starting from the name=value file unit.txt.
//
// Start: dotnet run --project stubs/unit -- PORT [FILE]   (FILE defaults to unit.txt beside it)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace _1000系列主机设置软件.Stubs
{
    static class Unit
    {
        static string file;
        static byte address;
        static byte[] version, serial, location, network;
        static byte[] outputs = new byte[16], relays = new byte[16];
        static TimeSpan clockOffset = TimeSpan.Zero;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Unit PORT [FILE]");
                return;
            }
            // dotnet run builds into bin/Debug/net10.0 below this folder, where unit.txt lies.
            file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "unit.txt");
            var v = Load();
            address = byte.Parse(v["address"]);
            version = Text(v["version"], 10, (byte)' ');
            serial = Text(v["serial"], 16, 0);
            location = Degrees(v["latitude"]).Concat(Degrees(v["longitude"])).ToArray();
            network = new byte[48];
            int at = 0;
            foreach (string key in new[] { "server", "local", "gprs1" })
            {
                at = Put(network, at, Ip(v[key + "_ip"]));
                at = Put(network, at, Word(int.Parse(v[key + "_port"])));
            }
            at = Put(network, at, Ip(v["gateway"]));
            at = Put(network, at, Ip(v["subnet"]));
            at = Put(network, at, Ip(v["dns"]));
            at = Put(network, at, v["mac"].Split(':').Select(h => Convert.ToByte(h, 16)).ToArray());
            at = Put(network, at, Ip(v["gprs2_ip"]));
            Put(network, at, Word(int.Parse(v["gprs2_port"])));

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("unit stand-in on 127.0.0.1:" + args[0] + ", address " + address + ", values from " + Path.GetFullPath(file));
            while (true)
            {
                using (Socket sock = listener.AcceptSocket())
                {
                    Console.WriteLine("connected: " + sock.RemoteEndPoint);
                    Serve(sock);
                    Console.WriteLine("disconnected");
                }
            }
        }

        static void Serve(Socket sock)
        {
            byte[] buf = new byte[2048];
            while (true)
            {
                int len;
                try { len = sock.Receive(buf); }
                catch (SocketException) { return; }
                if (len == 0) return;
                // Reads are 8 bytes, writes 6 + N + 2; bytes after the last whole frame are dropped.
                int at = 0;
                while (len - at >= 8)
                {
                    byte fn = buf[at + 1];
                    int size = Array.IndexOf(new byte[] { 0x01, 0x03, 0x05, 0x07, 0x09, 0x11 }, fn) >= 0 ? 8 : 8 + buf[at + 4] * 256 + buf[at + 5];
                    if (len - at < size) break;
                    byte[] frame = new byte[size];
                    Array.Copy(buf, at, frame, 0, size);
                    at += size;
                    byte[] reply = Answer(frame);
                    if (reply != null) sock.Send(reply);
                }
            }
        }

        static byte[] Answer(byte[] f)
        {
            int crc = Crc(f, f.Length - 2);
            bool ok = f[0] == address && f[f.Length - 2] == (byte)crc && f[f.Length - 1] == (byte)(crc >> 8);
            byte[] data = f.Skip(6).Take(f.Length - 8).ToArray();
            string what;
            byte[] payload = null;
            switch (f[1])
            {
                case 0x01: what = "read software version"; payload = version; break;
                case 0x03: what = "read serial number"; payload = serial; break;
                case 0x05: what = "read network settings"; payload = network; break;
                case 0x07: what = "read status"; if (ok) payload = Status(); break;
                case 0x09: what = "read clock"; if (ok) payload = Clock(); break;
                case 0x11: what = "read location"; payload = location; break;
                case 0x04: what = "write serial number"; if (ok) payload = serial = data; break;
                case 0x06: what = "write network settings"; if (ok) payload = network = data; break;
                case 0x0A:
                    what = "write clock";
                    if (ok)
                    {
                        clockOffset = new DateTime(data[0] * 256 + data[1], data[2], data[3], data[4], data[5], 0).AddSeconds(data[6]) - DateTime.Now;
                        payload = data;
                    }
                    break;
                case 0x0C:
                    what = "write outputs DO1-DO8 = " + string.Join(" ", data.Take(8));
                    if (ok) payload = outputs = data;
                    break;
                case 0x10:
                    what = "write relays 1-4 = " + string.Join(" ", data.Take(4));
                    if (ok) payload = relays = data;
                    break;
                case 0x12: what = "write location"; if (ok) payload = location = data; break;
                default: what = "unknown function"; break;
            }
            Console.WriteLine("<- " + Hex(f) + "  " + what + (ok ? "" : " (wrong address or CRC, no answer)"));
            if (!ok || payload == null) return null;
            byte[] r = new byte[3 + payload.Length + 2];
            r[0] = address;
            r[1] = f[1];
            r[2] = (byte)payload.Length;
            payload.CopyTo(r, 3);
            crc = Crc(r, r.Length - 2);
            r[r.Length - 2] = (byte)crc;
            r[r.Length - 1] = (byte)(crc >> 8);
            Console.WriteLine("-> " + Hex(r));
            return r;
        }

        /// <summary>The 80-byte status block, at the offsets RecvReadStatusReg reads (its data[3] is [0] here).</summary>
        static byte[] Status()
        {
            var v = Load();
            byte[] s = new byte[80];
            string[] hundredths = { "temp1", "humi1", "temp2", "humi2", "temp3", "humi3" };
            for (int i = 0; i < 6; i++)
            {
                // A negative value is sent in two's complement, the way the program decodes it.
                int x = (int)Math.Round(Num(v[hundredths[i]]) * 100);
                Put(s, i * 2, Word(x));
            }
            for (int i = 0; i < 8; i++)
            {
                s[12 + i] = byte.Parse(v["di" + (i + 1)]);
                s[28 + i] = outputs[i];
            }
            s[44] = byte.Parse(v["power"]);
            s[45] = byte.Parse(v["network"]);
            s[46] = byte.Parse(v["buzzer"]);
            s[47] = byte.Parse(v["water"]);
            s[48] = (byte)Math.Round(Num(v["battery"]) * 10);
            s[49] = byte.Parse(v["key"]);
            s[55] = byte.Parse(v["gsm_on"]);
            s[56] = byte.Parse(v["gsm_csq"]);
            s[57] = byte.Parse(v["gsm_registered"]);
            s[58] = byte.Parse(v["gsm_socket"]);
            s[63] = byte.Parse(v["gps_valid"]);
            Put(s, 64, Degrees(v["gps_lon"]));
            Put(s, 69, Degrees(v["gps_lat"]));
            return s;
        }

        static byte[] Clock()
        {
            DateTime t = DateTime.Now + clockOffset;
            return new byte[] { (byte)(t.Year / 256), (byte)(t.Year % 256), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };
        }

        static Dictionary<string, string> Load()
        {
            var v = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (!line.StartsWith("#") && eq > 0) v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return v;
        }

        static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>"116.400000 E": the whole degrees, the millionths in three bytes, then the letter.</summary>
        static byte[] Degrees(string s)
        {
            string[] p = s.Split(' ');
            double d = Num(p[0]);
            int m = (int)Math.Round((d - Math.Floor(d)) * 1000000);
            return new byte[] { (byte)Math.Floor(d), (byte)(m >> 16), (byte)(m >> 8), (byte)m, (byte)p[1][0] };
        }

        static byte[] Text(string s, int size, byte pad)
        {
            byte[] b = Enumerable.Repeat(pad, size).ToArray();
            byte[] t = Encoding.ASCII.GetBytes(s);
            Array.Copy(t, b, Math.Min(t.Length, size));
            return b;
        }

        static byte[] Ip(string s) { return s.Split('.').Select(byte.Parse).ToArray(); }

        static byte[] Word(int w) { return new byte[] { (byte)(w >> 8), (byte)w }; }

        static int Put(byte[] to, int at, byte[] b) { b.CopyTo(to, at); return at + b.Length; }

        /// <summary>Modbus CRC-16 (polynomial 0xA001, start 0xFFFF); its low byte goes first on the line.</summary>
        static int Crc(byte[] b, int len)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace('-', ' '); }
    }
}
