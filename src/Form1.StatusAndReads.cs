/*
 * Decodes the device's reply frames into the form's controls and builds the request frames that
 * read and write its settings. Each read request is an 8-byte frame: device address, function
 * code, two zero bytes, a zero, then the payload byte count, followed by GetCRC16 of those six
 * bytes, high byte first. The frame goes to SendCmd, and a flag is set to mark the request
 * pending. Each reply handler checks data[2], the payload byte count, against the expected value
 * and does nothing otherwise; the payload starts at data[3]. The reads form a chain: software
 * version, serial number, location, network parameters, then system time. The two button handlers
 * write the serial number and the clock, clearing ReadTimeReg until the matching reply handler
 * sets it again.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;

namespace _1000系列主机设置软件
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Fills the status page from one status reply, reading fields at fixed offsets. Three
        /// temperature/humidity pairs sit at 3–14, eight digital inputs at 15–22 and eight outputs
        /// at 31–38. Device status bytes sit at 47–52, GSM at 58–61 and GPS at 66–76. The offsets
        /// in between are not read.
        /// </summary>
        private void RecvReadStatusReg(byte[] data, int datalen)
        {
            //读取传感器数据并显示
            int iTemp = 0;
            int iHumi = 0;
            float fTemp = 0;
            float fHumi = 0;
            float fVol = 0;
            double fLon = 0;
            double fLat = 0;
            // Only a reply whose byte count is 0x50 is decoded; any other count leaves every
            // control unchanged. The code indexes up to data[76], so the buffer must hold at least
            // 77 bytes.
            if (data[2] == 0x50)//0x50:80字节
            {
                //自建传感器/Pt1000，温度
                iTemp = data[3] * 256 + data[4];
                // Bit 15 marks a negative value in two's complement. The magnitude is 0x10000
                // minus the raw value, so 0xFF38 (65336) gives 200 and is shown as "-2.00".
                if ((iTemp & 0x8000) == 0x8000)
                {
                    fTemp = (float)((0x10000 - iTemp) / 100.0);
                    tBTemp1.Text = "-" + fTemp.ToString("f2");
                }
                else
                {
                    // A raw value without bit 15 is in hundredths, so 2345 is shown as "23.45".
                    fTemp = (float)(iTemp / 100.0);
                    tBTemp1.Text = fTemp.ToString("f2");
                }
                //自建传感器/Pt1000，湿度
                iHumi = data[5] * 256 + data[6];
                // Humidity uses the same decoding as temperature, so a raw value with bit 15 set
                // is shown with a leading minus.
                if ((iHumi & 0x8000) == 0x8000)
                {
                    fHumi = (float)((0x10000 - iHumi) / 100.0);
                    tBHumi1.Text = "-" + fHumi.ToString("f2");
                }
                else
                {
                    fHumi = (float)(iHumi / 100.0);
                    tBHumi1.Text = fHumi.ToString("f2");
                }
                //熏蒸室温度传诗器，温度
                iTemp = data[7] * 256 + data[8];
                // The second and third pairs repeat the same decoding into tBTemp2/tBHumi2
                // (data[7..10]) and tBTemp3/tBHumi3 (data[11..14]).
                if ((iTemp & 0x8000) == 0x8000)
                {
                    fTemp = (float)((0x10000 - iTemp) / 100.0);
                    tBTemp2.Text = "-" + fTemp.ToString("f2");
                }
                else
                {
                    fTemp = (float)(iTemp / 100.0);
                    tBTemp2.Text = fTemp.ToString("f2");
                }
                //熏蒸室温度传诗器，湿度
                iHumi = data[9] * 256 + data[10];
                if ((iHumi & 0x8000) == 0x8000)
                {
                    fHumi = (float)((0x10000 - iHumi) / 100.0);
                    tBHumi2.Text = "-" + fHumi.ToString("f2");
                }
                else
                {
                    fHumi = (float)(iHumi / 100.0);
                    tBHumi2.Text = fHumi.ToString("f2");
                }
                //熏蒸室温度传诗器，温度
                iTemp = data[11] * 256 + data[12];
                if ((iTemp & 0x8000) == 0x8000)
                {
                    fTemp = (float)((0x10000 - iTemp) / 100.0);
                    tBTemp3.Text = "-" + fTemp.ToString("f2");
                }
                else
                {
                    fTemp = (float)(iTemp / 100.0);
                    tBTemp3.Text = fTemp.ToString("f2");
                }
                //熏蒸室温度传诗器，湿度
                iHumi = data[13] * 256 + data[14];
                if ((iHumi & 0x8000) == 0x8000)
                {
                    fHumi = (float)((0x10000 - iHumi) / 100.0);
                    tBHumi3.Text = "-" + fHumi.ToString("f2");
                }
                else
                {
                    fHumi = (float)(iHumi / 100.0);
                    tBHumi3.Text = fHumi.ToString("f2");
                }
                //DI1
                if (data[15] == 0)
                {
                    // Each digital input shows "断开" in blue for a zero byte and "短接" in red for
                    // any non-zero byte. DI1 to DI8 read data[15] to data[22] in order.
                    lbDI1.Text = "断开";
                    lbDI1.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    lbDI1.Text = "短接";
                    lbDI1.ForeColor = System.Drawing.Color.Red;
                }
                //DI2
                if (data[16] == 0)
                {
                    lbDI2.Text = "断开";
                    lbDI2.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    lbDI2.Text = "短接";
                    lbDI2.ForeColor = System.Drawing.Color.Red;
                }
                //DI3
                if (data[17] == 0)
                {
                    lbDI3.Text = "断开";
                    lbDI3.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    lbDI3.Text = "短接";
                    lbDI3.ForeColor = System.Drawing.Color.Red;
                }
                //DI4
                if (data[18] == 0)
                {
                    lbDI4.Text = "断开";
                    lbDI4.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    lbDI4.Text = "短接";
                    lbDI4.ForeColor = System.Drawing.Color.Red;
                }
                //DI5
                if (data[19] == 0)
                {
                    lbDI5.Text = "断开";
                    lbDI5.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    lbDI5.Text = "短接";
                    lbDI5.ForeColor = System.Drawing.Color.Red;
                }
                //DI6
                if (data[20] == 0)
                {
                    lbDI6.Text = "断开";
                    lbDI6.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    lbDI6.Text = "短接";
                    lbDI6.ForeColor = System.Drawing.Color.Red;
                }
                //DI7
                if (data[21] == 0)
                {
                    lbDI7.Text = "断开";
                    lbDI7.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    lbDI7.Text = "短接";
                    lbDI7.ForeColor = System.Drawing.Color.Red;
                }
                //DI8
                if (data[22] == 0)
                {
                    lbDI8.Text = "断开";
                    lbDI8.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    lbDI8.Text = "短接";
                    lbDI8.ForeColor = System.Drawing.Color.Red;
                }
                //DO1
                if (data[31] == 0)
                {
                    // Outputs read data[31] to data[38]. Besides setting the label, a zero byte
                    // checks the rBtnO radio button and a non-zero byte checks rBtnC, so each
                    // radio pair follows the device state on every status frame.
                    lbDO1.Text = "断开";
                    lbDO1.ForeColor = System.Drawing.Color.Blue;
                    rBtnO1.Checked = true;
                }
                else
                {
                    lbDO1.Text = "闭合";
                    lbDO1.ForeColor = System.Drawing.Color.Red;
                    rBtnC1.Checked = true;
                }
                //DO2
                if (data[32] == 0)
                {
                    lbDO2.Text = "断开";
                    lbDO2.ForeColor = System.Drawing.Color.Blue;
                    rBtnO2.Checked = true;
                }
                else
                {
                    lbDO2.Text = "闭合";
                    lbDO2.ForeColor = System.Drawing.Color.Red;
                    rBtnC2.Checked = true;
                }
                //DO3
                if (data[33] == 0)
                {
                    lbDO3.Text = "断开";
                    lbDO3.ForeColor = System.Drawing.Color.Blue;
                    rBtnO3.Checked = true;
                }
                else
                {
                    lbDO3.Text = "闭合";
                    lbDO3.ForeColor = System.Drawing.Color.Red;
                    rBtnC3.Checked = true;
                }
                //DO4
                if (data[34] == 0)
                {
                    lbDO4.Text = "断开";
                    lbDO4.ForeColor = System.Drawing.Color.Blue;
                    rBtnO4.Checked = true;
                }
                else
                {
                    lbDO4.Text = "闭合";
                    lbDO4.ForeColor = System.Drawing.Color.Red;
                    rBtnC4.Checked = true;
                }
                //DO5
                if (data[35] == 0)
                {
                    lbDO5.Text = "断开";
                    lbDO5.ForeColor = System.Drawing.Color.Blue;
                    rBtnO5.Checked = true;
                }
                else
                {
                    lbDO5.Text = "闭合";
                    lbDO5.ForeColor = System.Drawing.Color.Red;
                    rBtnC5.Checked = true;
                }
                //DO6
                if (data[36] == 0)
                {
                    lbDO6.Text = "断开";
                    lbDO6.ForeColor = System.Drawing.Color.Blue;
                    rBtnO6.Checked = true;
                }
                else
                {
                    lbDO6.Text = "闭合";
                    lbDO6.ForeColor = System.Drawing.Color.Red;
                    rBtnC6.Checked = true;
                }
                //DO7
                if (data[37] == 0)
                {
                    lbDO7.Text = "断开";
                    lbDO7.ForeColor = System.Drawing.Color.Blue;
                    rBtnO7.Checked = true;
                }
                else
                {
                    lbDO7.Text = "闭合";
                    lbDO7.ForeColor = System.Drawing.Color.Red;
                    rBtnC7.Checked = true;
                }
                //DO8
                if (data[38] == 0)
                {
                    lbDO8.Text = "断开";
                    lbDO8.ForeColor = System.Drawing.Color.Blue;
                    rBtnO8.Checked = true;
                }
                else
                {
                    lbDO8.Text = "闭合";
                    lbDO8.ForeColor = System.Drawing.Color.Red;
                    rBtnC8.Checked = true;
                }

                //供电方式
                if (data[47] == 0)
                {
                    // For the power byte, zero shows "外部供电" in blue and any other value shows
                    // "电池供电" in red.
                    tBPwrSta.Text = "外部供电";
                    tBPwrSta.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    tBPwrSta.Text = "电池供电";
                    tBPwrSta.ForeColor = System.Drawing.Color.Red;
                } //网络状态

                // Network status has three known codes, 0, 1 and 2. Any other value leaves
                // tBNetSta with its previous text and colour.
                if (data[48] == 0)
                {
                    tBNetSta.Text = "网线断开";
                    tBNetSta.ForeColor = System.Drawing.Color.Red;
                }
                else if (data[48] == 1)
                {
                    tBNetSta.Text = "网络正常";
                    tBNetSta.ForeColor = System.Drawing.Color.Blue;
                }
                else if (data[48] == 2)
                {
                    tBNetSta.Text = "初始化中";
                    tBNetSta.ForeColor = System.Drawing.Color.Red;
                }
                //蜂鸣器状态
                if (data[49] == 0)
                {
                    // The buzzer, water and key bytes follow the same zero/non-zero pattern: zero
                    // is shown in blue and anything else in red.
                    tBBuzSta.Text = "正常";
                    tBBuzSta.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    tBBuzSta.Text = "静音";
                    tBBuzSta.ForeColor = System.Drawing.Color.Red;
                }
                //浸水状态
                if (data[50] == 0)
                {
                    tBWatSta.Text = "未浸";
                    tBWatSta.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    tBWatSta.Text = "已浸";
                    tBWatSta.ForeColor = System.Drawing.Color.Red;
                }
                //电池电量
                fVol = (float)data[51] / 10;
                // data[51] is in tenths, so a byte of 37 gives 3.7 and is shown as "3.70". The
                // possible range is 0.0 to 25.5.
                tBLitSta.Text = fVol.ToString("f2");
                //按键状态
                if (data[52] == 0)
                {
                    tBKeySta.Text = "正常";
                    tBKeySta.ForeColor = System.Drawing.Color.Blue;
                }
                else
                {
                    tBKeySta.Text = "按下";
                    tBKeySta.ForeColor = System.Drawing.Color.Red;
                }
                //1.第三版数据

                //GSM 开关状态
                if (data[58] == 0)
                {
                    // The GSM on/off, registration and socket bytes each test zero against
                    // non-zero and set no colour. The signal byte data[59] is shown as its raw
                    // decimal value.
                    tBGsmOnOff.Text = "关机";
                }
                else
                {
                    tBGsmOnOff.Text = "开机";
                }
                //GSM 信号强度
                tBGsmCsq.Text = data[59].ToString();
                //GSM 网络注册状态
                if (data[60] == 0)
                {
                    tBGsmNetSta.Text = "未注册";
                }
                else
                {
                    tBGsmNetSta.Text = "已注册";
                }
                //GSM  Socket 连接状态
                if (data[61] == 0)
                {
                    tBGsmSock.Text = "未连接";
                }
                else
                {
                    tBGsmSock.Text = "已连接";
                }

                //GPS有效性
                if (data[66] == 0)
                {
                    tBGpsSta.Text = "无效";
                }
                else
                {
                    tBGpsSta.Text = "有效";
                }

                // data[67] holds whole degrees and data[68..70] holds a 24-bit big-endian count of
                // millionths, and the two are added. For example, 113 with 0x07 0xA1 0x20 (500000)
                // gives "113.500000".
                fLon = data[67];
                int i_Lon = data[68] * 65536 + data[69] * 256 + data[70];
                double df_Lon = i_Lon / 1000000.0;
                fLon += df_Lon;
                // 0x45 and 0x57 are ASCII 'E' and 'W'. Any other byte leaves tBGpsLon showing its
                // previous text, even though the frame was decoded.
                if (data[71] == 0x45)
                {
                    tBGpsLon.Text = fLon.ToString("f6") + " E";
                }
                else if (data[71] == 0x57)
                {
                    tBGpsLon.Text = fLon.ToString("f6") + " W";
                }
                // Latitude uses the same layout at data[72..76], with ASCII 'N' (0x4E) or 'S'
                // (0x53) as the hemisphere byte. Its suffix carries two spaces where longitude has
                // one.
                fLat = data[72];
                int i_lat = data[73] * 65536 + data[74] * 256 + data[75];
                double df_Lat = i_lat / 1000000.0;
                fLat += df_Lat;
                if (data[76] == 0x4E)
                {
                    tBGpsLat.Text = fLat.ToString("f6") + "  N";
                }
                else if (data[76] == 0x53)
                {
                    tBGpsLat.Text = fLat.ToString("f6") + "  S";
                }
            }
        }
        /// <summary>
        /// Function 0x01 asks for 10 bytes. ReadSoftVerReg marks the request pending, and
        /// RecvReadSoftVer clears it once a 10-byte reply arrives.
        /// </summary>
        private void SendReadSoftVer()
        {
            byte[] buf = new byte[8];
            buf[0] = DeviceAddr;
            buf[1] = 0x01;//0x01:读软件版本
            buf[2] = 0x00;
            buf[3] = 0x00;
            buf[4] = 0;
            buf[5] = 10;
            uint crc16 = GetCRC16(buf, 6);
            buf[6] = (byte)(crc16 >> 8);
            buf[7] = (byte)(crc16 & 0xff);
            SendCmd(buf, 8);
            ReadSoftVerReg = true;
        }
        private void RecvReadSoftVer(byte[] data,int datalen)
        {
            // The 10 payload bytes are copied from data[3..12] and decoded with Encoding.Default,
            // so the shown text depends on the machine's default encoding. Zero bytes become NUL
            // characters rather than being trimmed.
            if(data[2]==10)
            {
                ReadSoftVerReg = false;
                byte[] bSoftVer = new byte[10];
                for(int i=0;i<10;i++)
                {
                    bSoftVer[i] = data[3 + i];
                }
                tBSoftVer.Text = System.Text.Encoding.Default.GetString(bSoftVer);
                // Starting the serial number read here is the second link of the read chain.
                SendReadSerNum();
            }
        }
        private void SendReadSerNum()
        {
            byte[] buf = new byte[8];
            buf[0] = DeviceAddr;
            // Function 0x03 asks for 0x10 (16) bytes, and the reply is accepted only when data[2]
            // is 0x10.
            buf[1] = 0x03;//0x03:读软件序列号
            buf[2] = 0x00;
            buf[3] = 0x00;
            buf[4] = 0;
            buf[5] = 0x10;
            uint crc16 = GetCRC16(buf, 6);
            buf[6] = (byte)(crc16 >> 8);
            buf[7] = (byte)(crc16 & 0xff);
            SendCmd(buf, 8);
            ReadSerNumReg = true;
        }
        private void RecvReadSerNum(byte[] data, int datalen)
        {
            if (data[2] == 0x10)
            {
                ReadSerNumReg = false;
                // Only the first 10 of the 16 payload bytes are shown as the serial number; the
                // other six are not read. The set button is enabled once this read succeeds, and
                // the location read follows.
                byte[] bSerNum = new byte[10];
                for (int i = 0; i < 10; i++)
                {
                    bSerNum[i] = data[3 + i];
                }
                tBSerNum.Text = System.Text.Encoding.Default.GetString(bSerNum);
                btnSetSerNum.Enabled = true;
                SendReadLocatReg();
            }
        }
        private void SendReadLocatReg()
        {
            byte[] buf = new byte[8];
            buf[0] = DeviceAddr;
            // Function 0x11 asks for 0x0A (10) bytes of stored position.
            buf[1] = 0x11;//0x11:读常住地址
            buf[2] = 0x00;
            buf[3] = 0x00;
            buf[4] = 0;
            buf[5] = 0x0A;
            uint crc16 = GetCRC16(buf, 6);
            buf[6] = (byte)(crc16 >> 8);
            buf[7] = (byte)(crc16 & 0xff);
            SendCmd(buf, 8);
            ReadLocatReg = true;
        }

        private void RecvReadLocatReg(byte[] data, int datalen)
        {
            // The location payload puts latitude first and longitude second, the reverse of the
            // status frame. data[3] is degrees, data[4..6] millionths and data[7] the hemisphere,
            // then data[8..12] repeat that layout for longitude. For example, 31 with 0x03 0x0D
            // 0x40 (200000) gives "31.200000".
            if (data[2] == 0x0A)//10 bytes;
            {
                double fLat = data[3];
                double fLon = data[8];
                double df_Lat = data[4] * 65536 + data[5] * 256 + data[6];
                df_Lat /= 1000000;
                fLat += df_Lat;
                tBLat.Text = fLat.ToString("f6");
                // A hemisphere byte other than ASCII 'N' or 'S' here, or 'E' or 'W' below, leaves
                // the combo box text as it was.
                if(data[7] == 0x4E)
                {
                    cBLatD.Text = "N";
                }
                if (data[7] == 0x53)
                {
                    cBLatD.Text = "S";
                }
                double df_Lon = data[9] * 65536 + data[10] * 256 + data[11];
                df_Lon /= 1000000;
                fLon += df_Lon;
                tBLon.Text = fLon.ToString("f6");
                if (data[12] == 0x45)
                {
                    cBLonD.Text = "E";
                }
                if (data[12] == 0x57)
                {
                    cBLonD.Text = "W";
                }
                // Enabling the location button and requesting network parameters is the next step
                // of the chain.
                btnSetLocat.Enabled = true;
                SendReadNetParaReg();
            }
        }
        private void btnSetSerNum_Click(object sender, EventArgs e)
        {
            // Time reading is suspended while the write is pending. It is turned back on when the
            // write is acknowledged or times out, or the text is rejected.
            ReadTimeReg = false;
            byte[] buf = new byte[24];
            byte[] bSerNum;
            // Empty text and text longer than the 10-byte slot are rejected before anything is
            // sent. The box is then cleared.
            if ((tBSerNum.Text.Length > 0) && System.Text.Encoding.Default.GetByteCount(tBSerNum.Text) <= 10)
            {
                // The count check above uses the same encoding as this conversion, so bSerNum
                // holds between 1 and 10 bytes.
                bSerNum = System.Text.Encoding.Default.GetBytes(tBSerNum.Text);
                buf[0] = DeviceAddr;
                buf[1] = 0x04;//0x04:写软件序列号
                buf[2] = 0x00;
                buf[3] = 0x00;
                buf[4] = 0;
                buf[5] = 0x10;
                // The serial bytes go into buf[6..15]. A shorter serial leaves the rest of that
                // slot at zero because a new array starts zeroed; for example, "AB12" fills
                // buf[6..9] and buf[10..15] stay 0.
                for (int i = 0; i < bSerNum.Length; i++)
                {
                    buf[6 + i] = bSerNum[i];
                }
                // Six explicit zeros in buf[16..21] make the payload 16 bytes, matching the 0x10
                // count in buf[5] and the length of the serial read. The CRC then covers
                // buf[0..21].
                buf[16] = 0x00;
                buf[17] = 0x00;
                buf[18] = 0x00;
                buf[19] = 0x00;
                buf[20] = 0x00;
                buf[21] = 0x00;

                uint crc16 = GetCRC16(buf, 22);
                buf[22] = (byte)(crc16 >> 8);
                buf[23] = (byte)(crc16 & 0xff);
                SendCmd(buf, 24);
                // WriteSerNumReg marks the write pending. The button stays disabled until
                // RecvWriteSerNum accepts the reply.
                WriteSerNumReg = true;
                btnSetSerNum.Enabled = false;
            }
            else
            {
                MessageBox.Show("序列号长度有误！Error:（0-10）");
                tBSerNum.Text = string.Empty;
                ReadTimeReg = true;
            }
        }

        private void RecvWriteSerNum(byte[] data, int datalen)
        {
            // A reply whose count is 0x10 is taken as success. Any other reply changes nothing
            // here, leaving the button disabled and ReadTimeReg false.
            if (data[2] == 0x10)
            {
                WriteSerNumReg = false;
                MessageBox.Show("设置成功！");
                btnSetSerNum.Enabled = true;
                ReadTimeReg = true;
            }
        }

        private void SendReadNetParaReg()
        {
            byte[] buf = new byte[8];
            buf[0] = DeviceAddr;
            // Function 0x05 asks for 48 bytes of network settings.
            buf[1] = 0x05;//0x05:读网络参数
            buf[2] = 0x00;
            buf[3] = 0x00;
            buf[4] = 0;
            buf[5] = 48;
            uint crc16 = GetCRC16(buf, 6);
            buf[6] = (byte)(crc16 >> 8);
            buf[7] = (byte)(crc16 & 0xff);
            SendCmd(buf, 8);
            ReadNetParaReg = true;
        }
        private void RecvReadNetParaReg(byte[] data, int datalen)
        {
            if (data[2] == 48)//48 bytes;
            {
                ReadNetParaReg = false;
                // Each address is four bytes shown as dotted decimal, and each port is two bytes
                // big-endian, so 0x1F 0x90 shows as 8080. The layout is server IP/port at 3–8,
                // local IP/port at 9–14, tBGprs1IP/Port at 15–20, gateway at 21–24, subnet at
                // 25–28 and DNS at 29–32.
                string strResult = data[3].ToString() + "." + data[4].ToString() + "." + data[5].ToString() + "." + data[6].ToString();
                tBServerIP.Text = strResult;
                tBServerPort.Text = (data[7] * 256 + data[8]).ToString();
                string strResult1 = data[9].ToString() + "." + data[10].ToString() + "." + data[11].ToString() + "." + data[12].ToString();
                tBLocalIP.Text = strResult1;
                tBLocalPort.Text = (data[13] * 256 + data[14]).ToString();
                string strResult2 = data[15].ToString() + "." + data[16].ToString() + "." + data[17].ToString() + "." + data[18].ToString();
                tBGprs1IP.Text = strResult2;
                tBGprs1Port.Text = (data[19] * 256 + data[20]).ToString();
                string strResult3 = data[21].ToString() + "." + data[22].ToString() + "." + data[23].ToString() + "." + data[24].ToString();
                tBGateWay.Text = strResult3;
                string strResult4 = data[25].ToString() + "." + data[26].ToString() + "." + data[27].ToString() + "." + data[28].ToString();
                tBSubnet.Text = strResult4;
                string strResult5 = data[29].ToString() + "." + data[30].ToString() + "." + data[31].ToString() + "." + data[32].ToString();
                tBDNS.Text = strResult5;
                // The six MAC bytes at 33–38 are shown as two-digit uppercase hex joined by
                // colons, so 0x0A becomes "0A".
                string strResult6 = data[33].ToString("X2") + ":" + data[34].ToString("X2") + ":" +
                    data[35].ToString("X2") + ":" + data[36].ToString("X2") + ":" + data[37].ToString("X2") + ":" + data[38].ToString("X2");
                tBMac.Text = strResult6;

                // The second IP/port pair reads data[39..44]. The last payload bytes, 45–50, are
                // not read.
                string strResult7 = data[39].ToString() + "." + data[40].ToString() + "." + data[41].ToString() + "." + data[42].ToString();
                tBGprs2IP.Text = strResult7;
                tBGprs2Port.Text = (data[43] * 256 + data[44]).ToString();
                // Enabling the network button and starting the time read end this step of the
                // chain.
                btnSetNetPara.Enabled = true;
                SendReadTimeReg();
            }
        }
        private void SendReadTimeReg()
        {
            byte[] buf = new byte[8];
            buf[0] = DeviceAddr;
            // Function 0x09 asks for 7 bytes. This is the last read in the chain, and it sets
            // ReadTimeReg, the flag the write handlers clear while a write is pending.
            buf[1] = 0x09;//0x09:读系统时间
            buf[2] = 0x00;
            buf[3] = 0x00;
            buf[4] = 0;
            buf[5] = 7;
            uint crc16 = GetCRC16(buf, 6);
            buf[6] = (byte)(crc16 >> 8);
            buf[7] = (byte)(crc16 & 0xff);
            SendCmd(buf, 8);
            ReadTimeReg = true;
        }

        private void RecvReadTimeReg(byte[] data, int datalen)
        {
            if (data[2] == 7)//7 bytes;
            {
                // The year is two bytes big-endian (data[3] * 256 + data[4]). Month, day, hour,
                // minute and second are single bytes padded by D2, so a month byte of 3 shows as
                // "03". The text reads year/MM/dd HH:mm:ss.
                string strResult = (data[3] * 256 + data[4]).ToString();
                strResult += "/";
                strResult += data[5].ToString("D2");
                strResult += "/";
                strResult += data[6].ToString("D2");
                strResult += " ";
                strResult += data[7].ToString("D2");
                strResult += ":";
                strResult += data[8].ToString("D2");
                strResult += ":";
                strResult += data[9].ToString("D2");
                tBTime.Text = strResult;
                // The set time button is enabled once a time reply has been decoded.
                btnSetTime.Enabled = true;
            }
        }

        private void btnSetTime_Click(object sender, EventArgs e)
        {
            // Clearing ReadTimeReg before sending keeps it off until RecvWriteTimeReg sees a reply
            // with count 7.
            ReadTimeReg = false;
            byte[] buf = new byte[15];
            buf[0] = DeviceAddr;
            buf[1] = 0x0A;//0x0A:写系统时间
            buf[2] = 0x00;
            buf[3] = 0x00;
            buf[4] = 0;
            buf[5] = 7;
            // The PC's local time one second ahead is sent, with the year split into a high byte
            // (year / 256) and a low byte (year % 256).
            DateTime now = DateTime.Now.AddSeconds(1);
            buf[6] = (byte)(now.Year / 256);
            buf[7] = (byte)(now.Year % 256);
            buf[8] = (byte)(now.Month);
            buf[9] = (byte)(now.Day);
            buf[10] = (byte)(now.Hour);
            buf[11] = (byte)(now.Minute);
            buf[12] = (byte)(now.Second);
            // The frame is 15 bytes: a 6-byte header, 7 time bytes in the same order the read
            // reply uses, and 2 CRC bytes computed over the first 13.
            uint crc16 = GetCRC16(buf, 13);
            buf[13] = (byte)(crc16 >> 8);
            buf[14] = (byte)(crc16 & 0xff);
            SendCmd(buf, 15);
            WriteTimeReg = true;
        }

        private void RecvWriteTimeReg(byte[] data, int datalen)
        {
            // A reply with count 7 is taken as a successful write; this is the same count that a
            // time read reply carries. Success also turns ReadTimeReg back on.
            if (data[2] == 7)//7 bytes;
            {
                WriteTimeReg = false;
                MessageBox.Show("校准成功！");
                ReadTimeReg = true;
            }
        }
    }
}
