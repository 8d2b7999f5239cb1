using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _1000系列主机设置软件.Tests
{
    /// <summary>
    /// Shows a Form1 on the test's thread and plays the unit with a TcpListener on 127.0.0.1.
    /// Message boxes are read into Boxes and closed by a timer that ticks in their modal loop.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public readonly Form1 Form = new Form1();
        public readonly List<string> Boxes = new List<string>();
        public readonly List<byte[]> Frames = new List<byte[]>();
        public Socket Unit;
        readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
        TcpListener listener;

        public Rig()
        {
            closer.Tick += (s, e) => CloseBoxes();
            closer.Start();
            Form.Show();
            Pump(100);
        }

        void CloseBoxes()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm")
                {
                    lock (Boxes) Boxes.Add((string)f.GetType().GetField("msgbox_text", Any).GetValue(f));
                    f.Close();
                }
        }

        public T Get<T>(string name) { return (T)typeof(Form1).GetField(name, Any).GetValue(Form); }
        public void Set(string name, object value) { typeof(Form1).GetField(name, Any).SetValue(Form, value); }
        public object Call(string name, params object[] args)
        {
            try { return typeof(Form1).GetMethod(name, Any).Invoke(Form, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
        public void Click(string handler) { Call(handler, null, EventArgs.Empty); }
        public void Text(string box, string text) { Get<Control>(box).Text = text; }
        public string Text(string box) { return Get<Control>(box).Text; }
        public void Tick(int n) { for (int i = 0; i < n; i++) Click("tmr_Tick"); }

        /// <summary>Pumps the form's messages and collects the frames it sends, until done or ms pass.</summary>
        public bool Pump(int ms, Func<bool> done = null)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (Unit != null && Unit.Connected && Unit.Available > 0)
                {
                    byte[] buf = new byte[Unit.Available];
                    int len = Unit.Receive(buf);
                    // Cut as the unit does: reads are 8 bytes, writes 6 + N + 2; a tail is kept whole.
                    int at = 0;
                    while (len - at >= 8)
                    {
                        int size = (buf[at + 1] & 1) == 1 ? 8 : 8 + buf[at + 4] * 256 + buf[at + 5];
                        if (len - at < size) break;
                        Frames.Add(buf.Skip(at).Take(size).ToArray());
                        at += size;
                    }
                    if (at < len) Frames.Add(buf.Skip(at).Take(len - at).ToArray());
                }
                lock (Boxes) if (done != null && done()) return true;
                Thread.Sleep(5);
            }
            return false;
        }

        public void Connect()
        {
            if (listener == null)
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
            }
            Text("tBIP", "127.0.0.1");
            Text("tBPort", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            Click("btnNetCon_Click");
            Unit = listener.AcceptSocket();
        }

        /// <summary>Waits for the next frame with function code fn, checks its address and CRC.</summary>
        public byte[] Expect(byte fn, int ms = 3000)
        {
            byte[] f = null;
            Pump(ms, () => (f = Frames.FirstOrDefault(x => x[1] == fn)) != null);
            Assert.True(f != null, "no frame " + fn.ToString("X2"));
            Frames.Remove(f);
            Assert.Equal(1, f[0]);
            Assert.Equal(Seal((byte[])f.Clone()), f);
            return f;
        }

        /// <summary>A network-settings block in the unit's order: server, local, GPRS1, gateway, subnet, DNS, MAC, GPRS2.</summary>
        public static readonly byte[] Network = new byte[]
        {
            127, 0, 0, 1, 0x1F, 0x90, 127, 0, 0, 2, 0x01, 0xF6, 127, 0, 0, 3, 0x23, 0x29, 127, 0, 0, 254,
            255, 255, 255, 0, 127, 0, 0, 53, 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E, 127, 0, 0, 4, 0x23, 0x2A, 0, 0, 0, 0, 0, 0
        };

        public static byte[] Reply(byte fn, params byte[] data)
        {
            return Seal(new byte[] { 1, fn, (byte)data.Length }.Concat(data).Concat(new byte[2]).ToArray());
        }

        /// <summary>Writes the CRC of all but the last two bytes into them, high byte first.</summary>
        public static byte[] Seal(byte[] r)
        {
            uint crc = Form1.GetCRC16(r, r.Length - 2);
            r[r.Length - 2] = (byte)(crc >> 8);
            r[r.Length - 1] = (byte)crc;
            return r;
        }

        /// <summary>Sends a reply as the unit and pumps 300 ms for the form to take it.</summary>
        public void Answer(byte fn, params byte[] data)
        {
            Unit.Send(Reply(fn, data));
            Pump(300);
        }

        public string WaitBox(int ms = 3000)
        {
            Assert.True(Pump(ms, () => Boxes.Count > 0), "no message box");
            string s = Boxes[0];
            Boxes.RemoveAt(0);
            return s;
        }

        public void Dispose()
        {
            if (Get<Button>("btnNetBrk").Enabled) Click("btnNetBrk_Click");
            closer.Stop();
            Form.Dispose();
            if (Unit != null) Unit.Close();
            if (listener != null) listener.Stop();
        }
    }
}
