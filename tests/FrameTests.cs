/*
 * Checks Form1's frame checking: GetCRC16 against a standard Modbus request, and CheckRecvMssg,
 * which must show a version reply only when its address and CRC are both right.
 */
using System.Text;
using Xunit;

namespace _1000系列主机设置软件.Tests
{
    public class FrameTests
    {
        [Fact]
        public void Crc16MatchesTheModbusVector()
        {
            // 0x840A holds the two check bytes in the order they follow this request on the line:
            // 84, then 0A.
            Assert.Equal(0x840Au, Form1.GetCRC16(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 }, 6));
        }

        [Fact]
        public void ReplyIsTakenOnlyWithItsAddressAndCrc()
        {
            using (var rig = new Rig())
            {
                byte[] good = Rig.Reply(0x01, Encoding.ASCII.GetBytes("V1.0.0-A10"));
                rig.Call("CheckRecvMssg", good, good.Length);
                Assert.Equal("V1.0.0-A10", rig.Text("tBSoftVer"));

                byte[] badCrc = Rig.Reply(0x01, Encoding.ASCII.GetBytes("V2.0.0-B20"));
                // Flipping the last byte spoils only the CRC, so this reply must be dropped.
                badCrc[badCrc.Length - 1] ^= 0xFF;
                rig.Call("CheckRecvMssg", badCrc, badCrc.Length);
                byte[] badAddr = Rig.Reply(0x01, Encoding.ASCII.GetBytes("V2.0.0-B20"));
                badAddr[0] = 2;
                // Seal recomputes the check bytes, so this frame is wrong in its address alone.
                Rig.Seal(badAddr);
                rig.Call("CheckRecvMssg", badAddr, badAddr.Length);
                Assert.Equal("V1.0.0-A10", rig.Text("tBSoftVer"));
            }
        }
    }
}
