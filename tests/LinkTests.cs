/*
 * Drives Form1's link handling through Rig. It covers address checks before a TCP connect, the
 * timer-driven status poll, and the form going back to its unlinked state when the user or the
 * unit ends the link. It also covers serial port checks and how serial bytes are gathered into one
 * reply by counting quiet timer ticks.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace _1000系列主机设置软件.Tests
{
    public class LinkTests
    {
        [Fact]
        public void TcpConnectChecksTheAddressPollsStatusAndDisconnects()
        {
            using (var rig = new Rig())
            {
                // An octet of 300 must be refused with the message for the first octet, and the
                // poll timer must stay off.
                rig.Text("tBIP", "300.0.0.1");
                rig.Text("tBPort", "5020");
                rig.Click("btnNetCon_Click");
                Assert.Equal("IP第1位地址超出范围！Error：（0-255）", rig.WaitBox());
                Assert.False(rig.Get<Timer>("tmr").Enabled);

                rig.Connect();
                Assert.False(rig.Get<Button>("btnNetCon").Enabled);
                // After 30 timer ticks the form has sent a status request. Bytes 4 and 5 ask for
                // 0x0050 = 80 bytes, the size of the status block.
                rig.Tick(30);
                Assert.Equal(Rig.Seal(new byte[] { 1, 7, 0, 0, 0, 0x50, 0, 0 }), rig.Expect(0x07));
                // An all-zero status block shows temperature 1 as 0.00, which proves the reply was
                // decoded.
                rig.Answer(0x07, new byte[80]);
                Assert.Equal("0.00", rig.Text("tBTemp1"));

                // Disconnecting empties the status fields. Pumping for a while afterwards must
                // raise no message box from the closed socket.
                rig.Click("btnNetBrk_Click");
                Assert.True(rig.Get<Button>("btnNetCon").Enabled);
                Assert.False(rig.Get<Timer>("tmr").Enabled);
                Assert.Equal("", rig.Text("tBTemp1"));
                rig.Pump(300);
                Assert.Empty(rig.Boxes);
            }
        }

        [Fact]
        public void UnitClosingOrResettingTheLinkResetsTheForm()
        {
            using (var rig = new Rig())
            {
                // The first pass closes the unit's socket normally. The second pass sets a zero
                // linger time first, so Close resets the connection instead.
                foreach (bool reset in new[] { false, true })
                {
                    rig.Connect();
                    rig.Answer(0x07, new byte[80]);
                    if (reset) rig.Unit.LingerState = new LingerOption(true, 0);
                    rig.Unit.Close();
                    Assert.Equal("服务端关闭", rig.WaitBox());
                    // The form is disabled while the closing message is handled, so the test waits
                    // until it is enabled again before checking.
                    rig.Pump(1000, () => rig.Form.Enabled);
                    Assert.True(rig.Get<Button>("btnNetCon").Enabled);
                    Assert.False(rig.Get<Button>("btnNetBrk").Enabled);
                    Assert.False(rig.Get<Timer>("tmr").Enabled);
                    Assert.True(rig.Get<GroupBox>("groupBox2").Enabled);
                    // A comm mode of 0 means neither TCP nor serial is marked as in use.
                    Assert.Equal(0, rig.Get<byte>("Flag_CommMode"));
                    Assert.Equal("", rig.Text("tBTemp1"));
                }
            }
        }

        [Fact]
        public void SerialLineChecksThePortAndCutsRepliesBySilence()
        {
            using (var rig = new Rig())
            {
                // An empty port name must be refused before any port is opened.
                rig.Text("cBPort", "");
                rig.Click("btnComCon_Click");
                Assert.Equal("端口或波特率不能能为空！", rig.WaitBox());
                // A port that cannot be opened gives the in-use message and leaves the disconnect
                // button off.
                rig.Text("cBPort", "/dev/no-such-port");
                rig.Click("btnComCon_Click");
                Assert.Equal("串口被其他程序占用！", rig.WaitBox());
                Assert.False(rig.Get<Button>("btnComBrk").Enabled);

                byte[] reply = Rig.Reply(0x01, Encoding.ASCII.GetBytes("V3.00-SER1"));
                // The reply arrives in two parts with three quiet ticks between them. Feed
                // restarts the silence count, so the gap does not split the reply.
                Feed(rig, reply, 0, 7);
                rig.Tick(3);
                Feed(rig, reply, 7, reply.Length - 7);
                // Four quiet ticks after the last byte are not yet enough to decode the reply.
                rig.Tick(4);
                Assert.Equal("", rig.Text("tBSoftVer"));
                // The fifth quiet tick ends the reply, and the version text appears.
                rig.Tick(1);
                Assert.Equal("V3.00-SER1", rig.Text("tBSoftVer"));

                byte[] bad = Rig.Reply(0x01, Encoding.ASCII.GetBytes("V4.00-BAD1"));
                // bad[4] is the second payload byte, so the CRC no longer matches.
                bad[4] ^= 1;
                Feed(rig, bad, 0, bad.Length);
                rig.Tick(5);
                Assert.Equal("V3.00-SER1", rig.Text("tBSoftVer"));
                // A reply that fails its check is dropped, and the receive buffer is emptied for
                // the next one.
                Assert.Equal(0, rig.Get<int>("RecvBufSize"));
            }
        }

        /// <summary>Does what SerialPortDataReceived does with bytes that arrive.</summary>
        static void Feed(Rig rig, byte[] bytes, int at, int count)
        {
            // Appends the bytes at the buffer's current fill level, then zeroes the silence
            // counter that the timer ticks up.
            int size = rig.Get<int>("RecvBufSize");
            Array.Copy(bytes, at, rig.Get<byte[]>("RecvBuf"), size, count);
            rig.Set("RecvBufSize", size + count);
            rig.Set("Tmr1_SerRecvCnt", 0);
        }
    }
}
