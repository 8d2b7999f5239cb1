/*
 * Feeds Form1 hand-built read replies through Rig and checks what the form shows: each field of
 * the 80-byte status block on the status tab, and the version, serial, location, network and clock
 * reads that selecting the settings tab starts in turn.
 */
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace _1000系列主机设置软件.Tests
{
    public class ReadTests
    {
        [Fact]
        public void StatusReplyFillsTheStatusTab()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                byte[] s = new byte[80];
                // Six big-endian words in hundredths. For example, 0x0929 = 2345 gives 23.45, and
                // 0xFDF8 is read as two's complement -520, giving -5.20.
                new byte[] { 0x09, 0x29, 0x16, 0x26, 0xFD, 0xF8, 0x17, 0xD4, 0x07, 0x08, 0x11, 0xC6 }.CopyTo(s, 0);
                s[12] = 1;                                          // DI1
                s[30] = 1;                                          // DO3
                // A battery byte of 126 is in tenths and is shown as 12.60.
                new byte[] { 1, 2, 1, 1, 126, 1 }.CopyTo(s, 44);    // power, network, buzzer, water, battery, key
                new byte[] { 1, 23, 1, 0 }.CopyTo(s, 55);           // GSM
                // GPS valid flag, then longitude: 116, 0x061A80 = 400000 millionths, 'E'. Then
                // latitude: 39, 0x0DBBA0 = 900000, 'S'.
                new byte[] { 1, 116, 0x06, 0x1A, 0x80, 0x45, 39, 0x0D, 0xBB, 0xA0, 0x53 }.CopyTo(s, 63);
                rig.Answer(0x07, s);

                var shown = new[] { "tBTemp1", "tBHumi1", "tBTemp2", "tBHumi2", "tBTemp3", "tBHumi3", "tBPwrSta", "tBNetSta",
                    "tBBuzSta", "tBWatSta", "tBLitSta", "tBKeySta", "tBGsmOnOff", "tBGsmCsq", "tBGsmNetSta", "tBGsmSock",
                    "tBGpsSta", "tBGpsLon", "tBGpsLat", "lbDI1", "lbDI2", "lbDO3", "lbDO4" }.Select(rig.Text);
                Assert.Equal(new[] { "23.45", "56.70", "-5.20", "61.00", "18.00", "45.50", "电池供电", "初始化中",
                    "静音", "已浸", "12.60", "按下", "开机", "23", "已注册", "未连接",
                    "有效", "116.400000 E", "39.900000  S", "短接", "断开", "闭合", "断开" }, shown);
                // A closed input or output is shown in red and an open one in blue. DO3 set to 1
                // also checks its close radio button.
                Assert.Equal(Color.Red, rig.Get<Label>("lbDI1").ForeColor);
                Assert.Equal(Color.Blue, rig.Get<Label>("lbDI2").ForeColor);
                Assert.Equal(Color.Red, rig.Get<Label>("lbDO3").ForeColor);
                Assert.True(rig.Get<RadioButton>("rBtnC3").Checked);
            }
        }

        [Fact]
        public void SettingsTabReadsVersionSerialLocationNetworkAndClock()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                // Selecting this tab starts the reads. Each Expect waits for the next request,
                // which the form sends only after the previous reply.
                rig.Get<TabControl>("tabCtrl").SelectedTab = rig.Get<TabPage>("tabP2");
                // The version request asks for 10 bytes.
                Assert.Equal(new byte[] { 1, 1, 0, 0, 0, 10 }, rig.Expect(0x01).Take(6));
                rig.Answer(0x01, Encoding.ASCII.GetBytes("V1.02-1000"));
                rig.Expect(0x03);
                // The serial number comes as 16 bytes, padded with zeros that do not appear in the
                // text box.
                rig.Answer(0x03, Encoding.ASCII.GetBytes("A100000001").Concat(new byte[6]).ToArray());
                rig.Expect(0x11);
                // 0x038410 = 230416 millionths gives 31.230416 with 'N'. 0x073A65 = 473701 gives
                // 121.473701 with 'E'.
                rig.Answer(0x11, 31, 0x03, 0x84, 0x10, 0x4E, 121, 0x07, 0x3A, 0x65, 0x45);
                rig.Expect(0x05);
                rig.Answer(0x05, Rig.Network);
                rig.Expect(0x09);
                // The two year bytes come high then low, followed by month, day, hour, minute and
                // second. Single digits are shown zero-padded.
                rig.Answer(0x09, 0x07, 0xEA, 12, 14, 9, 5, 7);

                var shown = new[] { "tBSoftVer", "tBSerNum", "tBLat", "cBLatD", "tBLon", "cBLonD", "tBServerIP", "tBServerPort",
                    "tBLocalIP", "tBLocalPort", "tBGprs1IP", "tBGprs1Port", "tBGateWay", "tBSubnet", "tBDNS", "tBMac",
                    "tBGprs2IP", "tBGprs2Port", "tBTime" }.Select(rig.Text);
                Assert.Equal(new[] { "V1.02-1000", "A100000001", "31.230416", "N", "121.473701", "E", "127.0.0.1", "8080",
                    "127.0.0.2", "502", "127.0.0.3", "9001", "127.0.0.254", "255.255.255.0", "127.0.0.53", "00:1A:2B:3C:4D:5E",
                    "127.0.0.4", "9002", "2026/12/14 09:05:07" }, shown);
                // The set buttons are enabled only once the reads have come in.
                foreach (var b in new[] { "btnSetSerNum", "btnSetNetPara", "btnSetLocat", "btnSetTime" })
                    Assert.True(rig.Get<Button>(b).Enabled, b);
            }
        }
    }
}
