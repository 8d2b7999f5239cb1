/*
 * Checks that Form1 refuses bad input before sending and that accepted writes go out with the
 * right lengths and payloads. It covers the serial number, network settings, clock, location,
 * outputs and relays. Each confirmed write shows a success message, and a serial write with no
 * answer times out and releases its button.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace _1000系列主机设置软件.Tests
{
    public class WriteTests
    {
        [Fact]
        public void SerialNumberIsCheckedSentAndAcknowledgedOrTimesOut()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                // An empty text, 11 characters, and six non-ASCII characters are all refused, and
                // the box is cleared each time.
                foreach (string wrong in new[] { "", "12345678901", "一二三四五六" })
                {
                    rig.Text("tBSerNum", wrong);
                    rig.Click("btnSetSerNum_Click");
                    Assert.Equal("序列号长度有误！Error:（0-10）", rig.WaitBox());
                    Assert.Equal("", rig.Text("tBSerNum"));
                }

                rig.Text("tBSerNum", "SN12345");
                rig.Click("btnSetSerNum_Click");
                byte[] f = rig.Expect(0x04);
                // 24 bytes = 6 header bytes, 16 serial bytes and 2 check bytes. The 7 characters
                // are padded with 9 zeros.
                Assert.Equal(24, f.Length);
                Assert.Equal(Encoding.ASCII.GetBytes("SN12345").Concat(new byte[9]), f.Skip(6).Take(16));
                // The button stays off until the unit confirms the write or the wait runs out.
                Assert.False(rig.Get<Button>("btnSetSerNum").Enabled);
                // Echoing the written bytes back counts as a confirmation.
                rig.Answer(0x04, f.Skip(6).Take(16).ToArray());
                Assert.Equal("设置成功！", rig.WaitBox());
                Assert.True(rig.Get<Button>("btnSetSerNum").Enabled);

                rig.Click("btnSetSerNum_Click");
                rig.Expect(0x04);
                // With no reply, 50 timer ticks end the wait with a timeout message, and the
                // button comes back on.
                rig.Tick(50);
                Assert.Equal("设置序列号超时！", rig.WaitBox());
                Assert.True(rig.Get<Button>("btnSetSerNum").Enabled);
            }
        }

        [Fact]
        public void NetworkSettingsAreCheckedThenSentInTheUnitsOrder()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                string[] boxes = { "tBServerIP", "tBServerPort", "tBLocalIP", "tBLocalPort", "tBGprs1IP", "tBGprs1Port",
                    "tBGateWay", "tBSubnet", "tBDNS", "tBMac", "tBGprs2IP", "tBGprs2Port" };
                string[] good = { "127.0.0.1", "8080", "127.0.0.2", "502", "127.0.0.3", "9001",
                    "127.0.0.254", "255.255.255.0", "127.0.0.53", "00:1A:2B:3C:4D:5E", "127.0.0.4", "9002" };
                for (int i = 0; i < boxes.Length; i++) rig.Text(boxes[i], good[i]);

                // Both an octet over 255 and a missing fourth octet give the fourth-octet range
                // message.
                foreach (string wrong in new[] { "127.0.0.300", "127.0.0." })
                {
                    rig.Text("tBServerIP", wrong);
                    rig.Click("btnSetNetPara_Click");
                    Assert.Equal("平台IP第4位地址超出范围！Error：（0-255）", rig.WaitBox());
                }
                rig.Text("tBServerIP", "127.0.0.1");
                // A MAC written with dashes is refused; only colon-separated hex is accepted.
                rig.Text("tBMac", "00-1A-2B-3C-4D-5E");
                rig.Click("btnSetNetPara_Click");
                Assert.Equal("MAC 格式有误！", rig.WaitBox());
                rig.Text("tBMac", "00:1A:2B:3C:4D:5E");
                rig.Text("tBSubnet", "255.255.0");
                rig.Click("btnSetNetPara_Click");
                Assert.Equal("子网掩码格式有误！", rig.WaitBox());
                // A mask with three parts is refused and the box is reset. Nothing with function
                // 0x06 has been sent up to this point.
                Assert.Equal("0.0.0.0", rig.Text("tBSubnet"));
                Assert.DoesNotContain(rig.Frames, x => x[1] == 0x06);

                rig.Text("tBSubnet", "255.255.255.0");
                rig.Click("btnSetNetPara_Click");
                byte[] f = rig.Expect(0x06);
                // 56 bytes = 6 + 48 + 2. The 48 payload bytes must match Rig.Network byte for
                // byte, which fixes the order of the fields.
                Assert.Equal(56, f.Length);
                // No frame shorter than a read request may be sent while the write is built.
                Assert.DoesNotContain(rig.Frames, x => x.Length < 8);
                Assert.Equal(Rig.Network, f.Skip(6).Take(48));
                rig.Answer(0x06, Rig.Network);
                Assert.Equal("设置成功！", rig.WaitBox());
            }
        }

        [Fact]
        public void ClockIsSetToThePcsTime()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                rig.Click("btnSetTime_Click");
                byte[] f = rig.Expect(0x0A);
                // 15 bytes = 6 + 7 clock bytes + 2. The year is sent high byte first.
                Assert.Equal(15, f.Length);
                DateTime sent = new DateTime(f[6] * 256 + f[7], f[8], f[9], f[10], f[11], 0).AddSeconds(f[12]);
                // The time sent must be the PC's time, allowed to be up to three seconds off to
                // cover the test's own run time.
                Assert.InRange((sent - DateTime.Now).TotalSeconds, -3, 3);
                rig.Answer(0x0A, f.Skip(6).Take(7).ToArray());
                Assert.Equal("校准成功！", rig.WaitBox());
            }
        }

        [Fact]
        public void LocationIsSentAndItsHemispheresReadBackIntoTheirOwnBoxes()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                byte[] south_west = { 31, 0x03, 0x84, 0x10, 0x53, 121, 0x07, 0x3A, 0x65, 0x57 };
                rig.Text("tBLon", "121.473701");
                rig.Text("tBLat", "");
                // An empty latitude is refused with a format message.
                rig.Click("btnSetLocat_Click");
                Assert.Equal("位置信息格式有误！", rig.WaitBox());
                rig.Text("tBLat", "31");
                rig.Click("btnSetLocat_Click");
                // Whole degrees with no fraction are sent as zero millionths.
                Assert.Equal(new byte[] { 31, 0, 0, 0 }, rig.Expect(0x12).Skip(6).Take(4));

                rig.Text("tBLat", "31.230416");
                // Index 1 picks the second hemisphere letter. The expected payload shows it as 'S'
                // (0x53) here and 'W' (0x57) for longitude.
                rig.Get<ComboBox>("cBLatD").SelectedIndex = 1;
                rig.Text("tBLon", "121.473701");
                rig.Get<ComboBox>("cBLonD").SelectedIndex = 1;
                rig.Click("btnSetLocat_Click");
                byte[] f = rig.Expect(0x12);
                // 18 bytes = 6 + 10 location bytes + 2.
                Assert.Equal(18, f.Length);
                Assert.Equal(south_west, f.Skip(6).Take(10));
                rig.Answer(0x12, south_west);
                Assert.Equal("设置成功！", rig.WaitBox());

                // The boxes are set back to index 0 first, so only the read reply can move them to
                // S and W.
                rig.Get<ComboBox>("cBLatD").SelectedIndex = 0;
                rig.Get<ComboBox>("cBLonD").SelectedIndex = 0;
                rig.Answer(0x11, south_west);
                Assert.Equal("S", rig.Text("cBLatD"));
                Assert.Equal("W", rig.Text("cBLonD"));
            }
        }

        [Fact]
        public void OutputsAreSentInOneFrame()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                rig.Get<RadioButton>("rBtnC3").Checked = true;
                // Checking one output sends all eight output states in a single frame, with only
                // DO3 closed.
                Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 0, 0, 0 }, rig.Expect(0x0C).Skip(6).Take(8));
                // Closing all sends one frame. The radio buttons it checks must not each send
                // another, which the pump below confirms.
                rig.Click("btnAllC_Click");
                Assert.Equal(Enumerable.Repeat((byte)1, 8), rig.Expect(0x0C).Skip(6).Take(8));
                rig.Pump(300);
                Assert.DoesNotContain(rig.Frames, x => x[1] == 0x0C);

                // The ticks let the form finish waiting on the previous write before the next
                // change.
                rig.Tick(50);
                rig.Get<RadioButton>("rBtnO3").Checked = true;
                rig.Expect(0x0C);
                rig.Get<RadioButton>("rBtnC3").Checked = true;
                // Reclosing DO3 sends all eight states again, so the outputs closed before stay
                // closed in the frame.
                Assert.Equal(Enumerable.Repeat((byte)1, 8), rig.Expect(0x0C).Skip(6).Take(8));
            }
        }

        [Fact]
        public void RelayIsSent()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                rig.Get<RadioButton>("rBtnJC2").Checked = true;
                // Closing relay 2 sends the four relay states with only the second set.
                Assert.Equal(new byte[] { 0, 1, 0, 0 }, rig.Expect(0x10).Skip(6).Take(4));
            }
        }
    }
}
