/*
 * Validates network-setting text fields, output and relay radio buttons, and a latitude/longitude
 * pair, then packs each into a serial write frame for the device. Each frame has the same shape:
 * DeviceAddr, a function code, a two-byte start of 0, a two-byte byte count, the payload, and a
 * two-byte checksum from GetCRC16 sent high byte first. Each write here except the relay frame
 * sets a pending flag (WriteNetParaReg, WriteDOReg, WriteLocatReg). The matching Recv handler
 * clears that flag only when data[2] of the reply equals the count that was sent. ReadTimeReg and
 * the other read flags are turned off and on around writes and tab changes, so periodic reads
 * pause while other traffic is in flight.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Diagnostics;

namespace _1000系列主机设置软件
{
    public partial class Form1 : Form
    {
        #region  查询参数
        /// <summary>
        /// Reads eight address fields, four ports and a MAC from the text boxes and checks them in
        /// a fixed order. It then either shows one message and sends nothing, or sends a single
        /// 56-byte write frame and waits for RecvWriteNetParaReg.
        /// </summary>
        private void btnSetNetPara_Click(object sender, EventArgs e)
        {
            // The periodic time read is paused so its traffic does not interleave with this write.
            // It resumes on a reply, a timeout or a rejected field.
            ReadTimeReg = false;

            // Each failed check below overwrites err, so when several fields are bad only the last
            // one checked is reported. The checks run in this order: server, local, GPRS1, subnet,
            // gateway, DNS, GPRS2, MAC. A zero err is the only path that builds and sends the frame.
            byte err = 0;
            // Each address text is split once here, and the checks and the frame bytes both use
            // these same pieces. Port boxes, by contrast, are read again from their Text when the
            // frame is built.
            string[] ipAd1 = tBServerIP.Text.Split('.');
            string[] ipAd2 = tBLocalIP.Text.Split('.');
            string[] ipAd4 = tBGprs1IP.Text.Split('.');
            string[] ipAd5 = tBGprs2IP.Text.Split('.');
            string[] ipAd6 = tBSubnet.Text.Split('.');
            string[] ipAd7 = tBGateWay.Text.Split('.');
            string[] IPAd8 = tBDNS.Text.Split('.');
            // The MAC is split on colons, so "00:1A:2B:3C:4D:5E" gives six hex pieces. Text with
            // any other separator stays as one piece and fails the MAC check.
            string[] Mac = tBMac.Text.Split(':');

            if ((ipAd1 != null) && (ipAd1.Length == 4))
            {
                // ToNumber gives -1 for an empty or non-numeric octet, so it gets the range
                // message too.
                if ((ToNumber(ipAd1[0]) < 0) || (ToNumber(ipAd1[0]) > 255)) err = 2;
                if ((ToNumber(ipAd1[1]) < 0) || (ToNumber(ipAd1[1]) > 255)) err = 3;
                if ((ToNumber(ipAd1[2]) < 0) || (ToNumber(ipAd1[2]) > 255)) err = 4;
                if ((ToNumber(ipAd1[3]) < 0) || (ToNumber(ipAd1[3]) > 255)) err = 5;
            }
            else
                err = 1;
            // Port checks test the empty text and the range 0–65535 that the message names.
            if ((tBServerPort.Text == string.Empty) || (ToNumber(tBServerPort.Text) < 0) || (ToNumber(tBServerPort.Text) > 65535)) err = 6;

            if ((ipAd2 != null) && (ipAd2.Length==4))
            {
                if ((ToNumber(ipAd2[0]) < 0) || (ToNumber(ipAd2[0]) > 255)) err = 8;
                if ((ToNumber(ipAd2[1]) < 0) || (ToNumber(ipAd2[1]) > 255)) err = 9;
                if ((ToNumber(ipAd2[2]) < 0) || (ToNumber(ipAd2[2]) > 255)) err = 10;
                if ((ToNumber(ipAd2[3]) < 0) || (ToNumber(ipAd2[3]) > 255)) err = 11;
            }
            else
                err = 7;
            // Same port test as the server port, giving code 12 for the local port.
            if ((tBLocalPort.Text == string.Empty)||(ToNumber(tBLocalPort.Text)<0)||(ToNumber(tBLocalPort.Text)>65535)) err = 12;

            if ((ipAd4 != null) && (ipAd4.Length == 4))
            {
                if ((ToNumber(ipAd4[0]) < 0) || (ToNumber(ipAd4[0]) > 255)) err = 14;
                if ((ToNumber(ipAd4[1]) < 0) || (ToNumber(ipAd4[1]) > 255)) err = 15;
                if ((ToNumber(ipAd4[2]) < 0) || (ToNumber(ipAd4[2]) > 255)) err = 16;
                if ((ToNumber(ipAd4[3]) < 0) || (ToNumber(ipAd4[3]) > 255)) err = 17;
            }
            else
                err = 13;
            if ((tBGprs1Port.Text == string.Empty) || (ToNumber(tBGprs1Port.Text) < 0) || (ToNumber(tBGprs1Port.Text) > 65535)) err = 18;

            // The subnet mask gets only the per-octet 0–255 test, so any four such octets pass,
            // whatever their bit pattern.
            if ((ipAd6 != null) && (ipAd6.Length == 4))
            {
                if ((ToNumber(ipAd6[0]) < 0) || (ToNumber(ipAd6[0]) > 255)) err = 20;
                if ((ToNumber(ipAd6[1]) < 0) || (ToNumber(ipAd6[1]) > 255)) err = 21;
                if ((ToNumber(ipAd6[2]) < 0) || (ToNumber(ipAd6[2]) > 255)) err = 22;
                if ((ToNumber(ipAd6[3]) < 0) || (ToNumber(ipAd6[3]) > 255)) err = 23;
            }
            else
                err = 19;

            if ((ipAd7 != null) && (ipAd7.Length == 4))
            {
                if ((ToNumber(ipAd7[0]) < 0) || (ToNumber(ipAd7[0]) > 255)) err = 25;
                if ((ToNumber(ipAd7[1]) < 0) || (ToNumber(ipAd7[1]) > 255)) err = 26;
                if ((ToNumber(ipAd7[2]) < 0) || (ToNumber(ipAd7[2]) > 255)) err = 27;
                if ((ToNumber(ipAd7[3]) < 0) || (ToNumber(ipAd7[3]) > 255)) err = 28;
            }
            else
                err = 24;

            if ((IPAd8 != null) && (IPAd8.Length == 4))
            {
                if ((ToNumber(IPAd8[0]) < 0) || (ToNumber(IPAd8[0]) > 255)) err = 30;
                if ((ToNumber(IPAd8[1]) < 0) || (ToNumber(IPAd8[1]) > 255)) err = 31;
                if ((ToNumber(IPAd8[2]) < 0) || (ToNumber(IPAd8[2]) > 255)) err = 32;
                if ((ToNumber(IPAd8[3]) < 0) || (ToNumber(IPAd8[3]) > 255)) err = 33;
            }
            else
                err = 29;

            if ((ipAd5 != null) && (ipAd5.Length == 4))
            {
                if ((ToNumber(ipAd5[0]) < 0) || (ToNumber(ipAd5[0]) > 255)) err = 35;
                if ((ToNumber(ipAd5[1]) < 0) || (ToNumber(ipAd5[1]) > 255)) err = 36;
                if ((ToNumber(ipAd5[2]) < 0) || (ToNumber(ipAd5[2]) > 255)) err = 37;
                if ((ToNumber(ipAd5[3]) < 0) || (ToNumber(ipAd5[3]) > 255)) err = 38;
            }
            else
                err = 34;

            // Code 39 is the last port code checked, so only a MAC error (40) can replace it.
            if ((tBGprs2Port.Text == string.Empty) || (ToNumber(tBGprs2Port.Text) < 0) || (ToNumber(tBGprs2Port.Text) > 65535)) err = 39;

            // The MAC must be six hex octets split by colons, as it is read back.
            try
            {
                // The loop reads Mac[0] to Mac[5] before the count test, so fewer than six pieces
                // throw IndexOutOfRangeException and land in the catch. More than six pieces get
                // through the loop and are caught by the length test. A piece that is not hex, or
                // is above FF, also throws.
                for (int i = 0; i < 6; i++) Convert.ToByte(Mac[i], 16);
                if (Mac.Length != 6) err = 40;
            }
            catch
            {
                // The exception itself is discarded, so every kind of MAC failure maps to the same
                // code 40.
                err = 40;
            }
          
            if (err != 0)
            {
                // Codes follow the check order, one block per field. Format codes 1, 7, 13, 19,
                // 24, 29 and 34 also reset that box, while range codes (octets, ports) leave the
                // text as typed for the user to correct.
                switch (err)
                {
                    case 1:
                        MessageBox.Show("平台IP格式有误！");
                        tBServerIP.Text = "0.0.0.0";
                        break;

                    case 2:
                        MessageBox.Show("平台IP第1位地址超出范围！Error：（0-255）");
                        break;

                    case 3:
                        MessageBox.Show("平台IP第2位地址超出范围！Error：（0-255）");
                        break;

                    case 4:
                        MessageBox.Show("平台IP第3位地址超出范围！Error：（0-255）");
                        break;

                    case 5:
                        MessageBox.Show("平台IP第4位地址超出范围！Error：（0-255）");
                        break;

                    case 6:
                        MessageBox.Show("平台端口超出范围！Error：（0-65535）");
                        break;

                    case 7:
                        MessageBox.Show("本地IP格式有误！");
                        tBLocalIP.Text = "0.0.0.0";
                        break;

                    case 8:
                        MessageBox.Show("本地IP第1位地址超出范围！Error：（0-255）");
                        break;

                    case 9:
                        MessageBox.Show("本地IP第2位地址超出范围！Error：（0-255）");
                        break;

                    case 10:
                        MessageBox.Show("本地IP第3位地址超出范围！Error：（0-255）");
                        break;

                    case 11:
                        MessageBox.Show("本地IP第4位地址超出范围！Error：（0-255）");
                        break;

                    case 12:
                        MessageBox.Show("本地端口超出范围！Error：（0-65535）");
                        break;

                    case 13:
                        MessageBox.Show("GPRS1 IP格式有误！");
                        tBGprs1IP.Text = "0.0.0.0";
                        break;

                    case 14:
                        MessageBox.Show("GPRS1 IP第1位地址超出范围！Error：（0-255）");
                        break;

                    case 15:
                        MessageBox.Show("GPRS1 IP第2位地址超出范围！Error：（0-255）");
                        break;

                    case 16:
                        MessageBox.Show("GPRS1 IP第3位地址超出范围！Error：（0-255）");
                        break;

                    case 17:
                        MessageBox.Show("GPRS1 IP第4位地址超出范围！Error：（0-255）");
                        break;

                    case 18:
                        MessageBox.Show("GPRS1 端口超出范围！Error：（0-65535）");
                        break;

                    case 19:
                        MessageBox.Show("子网掩码格式有误！");
                        tBSubnet.Text = "0.0.0.0";
                        break;

                    case 20:
                        MessageBox.Show("子网掩码第1位地址超出范围！Error：（0-255）");
                        break;

                    case 21:
                        MessageBox.Show("子网掩码第2位地址超出范围！Error：（0-255）");
                        break;

                    case 22:
                        MessageBox.Show("子网掩码第3位地址超出范围！Error：（0-255）");
                        break;

                    case 23:
                        MessageBox.Show("子网掩码第4位地址超出范围！Error：（0-255）");
                        break;

                    case 24:
                        MessageBox.Show("默认网关格式有误！");
                        tBGateWay.Text = "0.0.0.0";
                        break;

                    case 25:
                        MessageBox.Show("默认网关第1位地址超出范围！Error：（0-255）");
                        break;

                    case 26:
                        MessageBox.Show("默认网关第2位地址超出范围！Error：（0-255）");
                        break;

                    case 27:
                        MessageBox.Show("默认网关第3位地址超出范围！Error：（0-255）");
                        break;

                    case 28:
                        MessageBox.Show("默认网关第4位地址超出范围！Error：（0-255）");
                        break;

                    case 29:
                        MessageBox.Show("DNS 格式有误！");
                        tBDNS.Text = "0.0.0.0";
                        break;

                    case 30:
                        MessageBox.Show("DNS 第1位地址超出范围！Error：（0-255）");
                        break;

                    case 31:
                        MessageBox.Show("DNS 第2位地址超出范围！Error：（0-255）");
                        break;

                    case 32:
                        MessageBox.Show("DNS 第3位地址超出范围！Error：（0-255）");
                        break;

                    case 33:
                        MessageBox.Show("DNS 第4位地址超出范围！Error：（0-255）");
                        break;

                    case 34:
                        MessageBox.Show("GPRS2 IP格式有误！");
                        tBGprs2IP.Text = "0.0.0.0";
                        break;

                    case 35:
                        MessageBox.Show("GPRS2 IP第1位地址超出范围！Error：（0-255）");
                        break;

                    case 36:
                        MessageBox.Show("GPRS2 IP第2位地址超出范围！Error：（0-255）");
                        break;

                    case 37:
                        MessageBox.Show("GPRS2 IP第3位地址超出范围！Error：（0-255）");
                        break;

                    case 38:
                        MessageBox.Show("GPRS2 IP第4位地址超出范围！Error：（0-255）");
                        break;

                    case 39:
                        MessageBox.Show("GPRS2 端口超出范围！Error：（0-65535）");
                        break;

                    case 40:
                        // The MAC box is left as typed, unlike the address format errors.
                        MessageBox.Show("MAC 格式有误！");
                        break;
                }
                // Nothing was sent, so the periodic time read resumes now.
                ReadTimeReg = true;
            }
            else
            {
                // Layout: 6 header bytes, 48 payload bytes at indexes 6–53, and the checksum at
                // 54–55, so 6 + 48 + 2 = 56.
                byte[] cmd = new byte[56];
                cmd[0] = DeviceAddr;
                // 0x06 is this write's function code; the output, relay and location writes below
                // use 0x0C, 0x10 and 0x12.
                cmd[1] = 0x06;
                // (0 >> 8) and (0 & 0xff) split the start value 0 into high and low bytes. The
                // same pattern gives 0 and 48 for the count, and RecvWriteNetParaReg expects that
                // 48 back in data[2].
                cmd[2] = (byte)(0 >> 8);
                cmd[3] = (byte)(0 & 0xff);
                cmd[4] = (byte)(48 >> 8);
                cmd[5] = (byte)(48 & 0xff);
                // Each octet has already passed the 0–255 test through ToNumber, so Convert.ToByte
                // receives a value within byte range here.
                cmd[6] = Convert.ToByte(ipAd1[0]);
                cmd[7] = Convert.ToByte(ipAd1[1]);
                cmd[8] = Convert.ToByte(ipAd1[2]);
                cmd[9] = Convert.ToByte(ipAd1[3]);
                // Ports go high byte first; for example, 8080 gives 8080 / 256 = 31 and 8080 % 256
                // = 144.
                cmd[10] = (byte)(Convert.ToInt32(tBServerPort.Text) / 256);
                cmd[11] = (byte)(Convert.ToInt32(tBServerPort.Text) % 256);
                cmd[12] = Convert.ToByte(ipAd2[0]);
                cmd[13] = Convert.ToByte(ipAd2[1]);
                cmd[14] = Convert.ToByte(ipAd2[2]);
                cmd[15] = Convert.ToByte(ipAd2[3]);
                cmd[16] = (byte)(Convert.ToInt32(tBLocalPort.Text) / 256);
                cmd[17] = (byte)(Convert.ToInt32(tBLocalPort.Text) % 256);
                cmd[18] = Convert.ToByte(ipAd4[0]);
                cmd[19] = Convert.ToByte(ipAd4[1]);
                cmd[20] = Convert.ToByte(ipAd4[2]);
                cmd[21] = Convert.ToByte(ipAd4[3]);
                cmd[22] = (byte)(Convert.ToInt32(tBGprs1Port.Text) / 256);
                cmd[23] = (byte)(Convert.ToInt32(tBGprs1Port.Text) % 256);
                // The gateway (ipAd7) sits at 24–27, before the subnet mask (ipAd6) at 28–31. That
                // is the reverse of the order the two were checked, so the frame order is set by
                // these indexes alone.
                cmd[24] = Convert.ToByte(ipAd7[0]);
                cmd[25] = Convert.ToByte(ipAd7[1]);
                cmd[26] = Convert.ToByte(ipAd7[2]);
                cmd[27] = Convert.ToByte(ipAd7[3]);
                cmd[28] = Convert.ToByte(ipAd6[0]);
                cmd[29] = Convert.ToByte(ipAd6[1]);
                cmd[30] = Convert.ToByte(ipAd6[2]);
                cmd[31] = Convert.ToByte(ipAd6[3]);
                // DNS fills 32–35, and the six MAC bytes follow at 36–41.
                cmd[32] = Convert.ToByte(IPAd8[0]);
                cmd[33] = Convert.ToByte(IPAd8[1]);
                cmd[34] = Convert.ToByte(IPAd8[2]);
                cmd[35] = Convert.ToByte(IPAd8[3]);
                // The MAC octets are parsed as hex from the colon-separated text checked above.
                cmd[36] = Convert.ToByte(Mac[0], 16);
                cmd[37] = Convert.ToByte(Mac[1], 16);
                cmd[38] = Convert.ToByte(Mac[2], 16);
                cmd[39] = Convert.ToByte(Mac[3], 16);
                cmd[40] = Convert.ToByte(Mac[4], 16);
                cmd[41] = Convert.ToByte(Mac[5], 16);
                // The GPRS2 address and port come after the MAC, at 42–47.
                cmd[42] = Convert.ToByte(ipAd5[0]);
                cmd[43] = Convert.ToByte(ipAd5[1]);
                cmd[44] = Convert.ToByte(ipAd5[2]);
                cmd[45] = Convert.ToByte(ipAd5[3]);
                cmd[46] = (byte)(Convert.ToInt32(tBGprs2Port.Text) / 256);
                cmd[47] = (byte)(Convert.ToInt32(tBGprs2Port.Text) % 256);
                // Bytes 48–53 are zero padding that bring the payload up to the 48 bytes named in
                // the count.
                for (int i = 0; i < 6; i++)
                {
                    cmd[48 + i] = 0x00;
                }
                // GetCRC16 is given the 54 bytes before the checksum slot, and its result is
                // stored high byte first in 54 and 55.
                uint crc16 = GetCRC16(cmd, 54);
                cmd[54] = (byte)(crc16 >> 8);
                cmd[55] = (byte)(crc16 & 0xff);
                // The whole 56-byte array is sent, checksum included.
                SendCmd(cmd, 56);
                // The flag stays set until RecvWriteNetParaReg sees the matching reply, and the
                // button stays disabled until then or the timeout.
                WriteNetParaReg = true;
                btnSetNetPara.Enabled = false;
            }
        }
        /// <summary>
        /// The text as a whole number, or -1 when it is empty or not a number, so that the range
        /// checks in btnSetNetPara_Click report it.
        /// </summary>
        static int ToNumber(string text)
        {
            int value;
            // int.TryParse also fails for text beyond the int range, so a very long number gives
            // -1 as well and is reported as out of range.
            return int.TryParse(text, out value) ? value : -1;
        }
        /// <summary>
        /// Handles the reply to the network write by treating data[2] == 48, the count sent in
        /// cmd[5], as success. A reply with any other value changes nothing, so WriteNetParaReg
        /// stays set and the button stays disabled.
        /// </summary>
        private void RecvWriteNetParaReg(byte[] data, int datalen)
        {
            if (data[2] == 48)
            {
                WriteNetParaReg = false;
                MessageBox.Show("设置成功！");
                btnSetNetPara.Enabled = true;
                ReadTimeReg = true;
            }
        }
        /// <summary>
        /// Kill ends the whole process at once, so other threads or an open serial port cannot keep
        /// it running after the main form closes.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            Process.GetCurrentProcess().Kill();
        }
        /// <summary>
        /// Runs on every tab change and sets the read flags from the tab now shown. Status reads
        /// run only while tabP1 is shown. Showing tabP2 calls SendReadSoftVer, and any other tab,
        /// tabP1 included, clears the five read flags. The two tests are independent, so both
        /// decide on each change.
        /// </summary>
        private void tabCtrl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabCtrl.SelectedTab == tabP1)
            {
                ReadStatusReg = true;
            }
            else
            {
                ReadStatusReg = false;
            }
            if (tabCtrl.SelectedTab == tabP2)
            {
                SendReadSoftVer();
            }
            else
            {
                ReadSoftVerReg = false;
                ReadSerNumReg = false;
                ReadNetParaReg = false;
                ReadTimeReg = false;
                ReadLocatReg = false;
            }
        }
        /// <summary>
        /// Builds the 24-byte output frame with function 0x0C and a count of 16. Bytes 6–13 hold
        /// one byte per output: 1 when its C button is checked and its O button is not, and 0 in
        /// the opposite case. If both or neither button of a pair are checked, neither test matches
        /// and the byte keeps the array's initial 0. For example, with C1 and C3 checked and the
        /// rest open, the payload is 01 00 01 00 00 00 00 00 followed by eight zeros.
        /// </summary>
        private void SendWriteDOReg()
        {
            byte[] cmd = new byte[24];
            cmd[0] = DeviceAddr;
            cmd[1] = (byte)0x0C;
            cmd[2] = (byte)(0 >> 8);
            cmd[3] = (byte)(0 & 0xff);
            cmd[4] = (byte)(16 >> 8);
            cmd[5] = (byte)(16 & 0xff);
            if (rBtnC1.Checked == true && rBtnO1.Checked == false)
            {
                cmd[6] = (byte)0x01;
            }
            if (rBtnC1.Checked == false && rBtnO1.Checked == true)
            {
                cmd[6] = (byte)0x00;
            }
            if (rBtnC2.Checked == true && rBtnO2.Checked == false)
            {
                cmd[7] = (byte)0x01;
            }
            if (rBtnC2.Checked == false && rBtnO2.Checked == true)
            {
                cmd[7] = (byte)0x00;
            }
            if (rBtnC3.Checked == true && rBtnO3.Checked == false)
            {
                cmd[8] = (byte)0x01;
            }
            if (rBtnC3.Checked == false && rBtnO3.Checked == true)
            {
                cmd[8] = (byte)0x00;
            }
            if (rBtnC4.Checked == true && rBtnO4.Checked == false)
            {
                cmd[9] = (byte)0x01;
            }
            if (rBtnC4.Checked == false && rBtnO4.Checked == true)
            {
                cmd[9] = (byte)0x00;
            }
            if (rBtnC5.Checked == true && rBtnO5.Checked == false)
            {
                cmd[10] = (byte)0x01;
            }
            if (rBtnC5.Checked == false && rBtnO5.Checked == true)
            {
                cmd[10] = (byte)0x00;
            }
            if (rBtnC6.Checked == true && rBtnO6.Checked == false)
            {
                cmd[11] = (byte)0x01;
            }
            if (rBtnC6.Checked == false && rBtnO6.Checked == true)
            {
                cmd[11] = (byte)0x00;
            }
            if (rBtnC7.Checked == true && rBtnO7.Checked == false)
            {
                cmd[12] = (byte)0x01;
            }
            if (rBtnC7.Checked == false && rBtnO7.Checked == true)
            {
                cmd[12] = (byte)0x00;
            }
            if (rBtnC8.Checked == true && rBtnO8.Checked == false)
            {
                cmd[13] = (byte)0x01;
            }
            if (rBtnC8.Checked == false && rBtnO8.Checked == true)
            {
                cmd[13] = (byte)0x00;
            }
            // Bytes 14–21 are padding, so the payload matches the count of 16 (6 + 16 = 22 bytes
            // before the checksum).
            for (int i = 0; i < 8; i++)
            {
                cmd[14 + i] = 0x00;
            }
            // The checksum is computed over the 22 bytes before it and stored high byte first.
            uint crc16 = GetCRC16(cmd, 22);
            cmd[22] = (byte)(crc16 >> 8);
            cmd[23] = (byte)(crc16 & 0xff);
            SendCmd(cmd, 24);
            // WriteDOReg marks a reply as pending; RecvWriteDOReg clears it.
            WriteDOReg = true;
        }
        /// <summary>
        /// Treats a reply whose data[2] equals the 16 sent in cmd[5] as success. It also clears
        /// both bulk flags, so single-button sends are allowed again after an all-close or all-open
        /// reply.
        /// </summary>
        private void RecvWriteDOReg(byte[] data, int datalen)
        {
            if (data[2] == 16)
            {
                WriteDOReg = false;
                Flag_AllClose = false;
                Flag_AllOpen = false;
            }
        }
        /// <summary>
        /// Same frame shape as SendWriteDOReg, but with function 0x10 and only four state bytes at
        /// 6–9, taken from the JC/JO pairs; bytes 10–21 are zero. It sets no pending flag, so
        /// WriteDOReg and the bulk flags are left untouched.
        /// </summary>
        void WriteJDQDOReg()
        {
            byte[] cmd = new byte[24];
            cmd[0] = DeviceAddr;
            cmd[1] = (byte)(0x10);
            cmd[2] = (byte)(0 >> 8);
            cmd[3] = (byte)(0 & 0xff);
            cmd[4] = (byte)(16 >> 8);
            cmd[5] = (byte)(16 & 0xff);
            if (rBtnJC1.Checked == true && rBtnJO1.Checked == false)
            {
                cmd[6] = (byte)0x01;
            }
            if (rBtnJC1.Checked == false && rBtnJO1.Checked == true)
            {
                cmd[6] = (byte)0x00;
            }
            if (rBtnJC2.Checked == true && rBtnJO2.Checked == false)
            {
                cmd[7] = (byte)0x01;
            }
            if (rBtnJC2.Checked == false && rBtnJO2.Checked == true)
            {
                cmd[7] = (byte)0x00;
            }
            if (rBtnJC3.Checked == true && rBtnJO3.Checked == false)
            {
                cmd[8] = (byte)0x01;
            }
            if (rBtnJC3.Checked == false && rBtnJO3.Checked == true)
            {
                cmd[8] = (byte)0x00;
            }
            if (rBtnJC4.Checked == true && rBtnJO4.Checked == false)
            {
                cmd[9] = (byte)0x01;
            }
            if (rBtnJC4.Checked == false && rBtnJO4.Checked == true)
            {
                cmd[9] = (byte)0x00;
            }
          
            for (int i = 0; i < 12; i++)
            {
                cmd[10 + i] = 0x00;
            }
            uint crc16 = GetCRC16(cmd, 22);
            cmd[22] = (byte)(crc16 >> 8);
            cmd[23] = (byte)(crc16 & 0xff);
            SendCmd(cmd, 24);
        }
        #endregion
       
        #region 7R254RO
        /// <summary>
        /// CheckedChanged fires both when a button becomes checked and when it is cleared, so the
        /// Checked test lets only a change to checked send. While Flag_AllClose is set the C
        /// handlers send nothing, so the eight changes in btnAllC_Click do not each produce a
        /// frame.
        /// </summary>
        private void rBtnC1_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllClose == false)
            {
                if (rBtnC1.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        /// <summary>
        /// The O handlers are gated by Flag_AllOpen instead, so they are not silenced during an
        /// all-close. They still send only when their own button becomes checked.
        /// </summary>
        private void rBtnO1_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllOpen == false)
            {
                if (rBtnO1.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        /// <summary>
        /// The same pattern repeats for pairs 2 to 8. Each send carries the current state of all
        /// eight outputs, not only the one that changed.
        /// </summary>
        private void rBtnC2_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllClose == false)
            {
                if (rBtnC2.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnO2_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllOpen == false)
            {
                if (rBtnO2.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnC3_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllClose == false)
            {
                if (rBtnC3.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnO3_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllOpen == false)
            {
                if (rBtnO3.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnC4_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllClose == false)
            {
                if (rBtnC4.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnO4_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllOpen == false)
            {
                if (rBtnO4.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnC5_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllClose == false)
            {
                if (rBtnC5.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnO5_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllOpen == false)
            {
                if (rBtnO5.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnC6_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllClose == false)
            {
                if (rBtnC6.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnO6_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllOpen == false)
            {
                if (rBtnO6.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnC7_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllClose == false)
            {
                if (rBtnC7.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnO7_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllOpen == false)
            {
                if (rBtnO7.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnC8_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllClose == false)
            {
                if (rBtnC8.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }

        private void rBtnO8_CheckedChanged(object sender, EventArgs e)
        {
            if (Flag_AllOpen == false)
            {
                if (rBtnO8.Checked == true)
                {
                    SendWriteDOReg();
                }
            }
        }
        #endregion

        #region 继电器
        /// <summary>
        /// The flag must be set before the buttons are changed, or each CheckedChanged would send
        /// its own frame. It is cleared by a matching reply in RecvWriteDOReg, or by tmr_Tick when
        /// none comes within 50 ticks.
        /// </summary>
        private void btnAllC_Click(object sender, EventArgs e)
        {
            Flag_AllClose = true;

            rBtnC1.Checked = true;
            rBtnC2.Checked = true;
            rBtnC3.Checked = true;
            rBtnC4.Checked = true;
            rBtnC5.Checked = true;
            rBtnC6.Checked = true;
            rBtnC7.Checked = true;
            rBtnC8.Checked = true;

            // One frame built from the buttons' new states replaces the sends that the flag
            // suppressed during the assignments above.
            SendWriteDOReg();
        }

        /// <summary>
        /// Mirror of btnAllC_Click: Flag_AllOpen is set first so the eight O handlers stay quiet,
        /// then a single frame carries the new states.
        /// </summary>
        private void btnAllO_Click(object sender, EventArgs e)
        {
            Flag_AllOpen = true;

            rBtnO1.Checked = true;
            rBtnO2.Checked = true;
            rBtnO3.Checked = true;
            rBtnO4.Checked = true;
            rBtnO5.Checked = true;
            rBtnO6.Checked = true;
            rBtnO7.Checked = true;
            rBtnO8.Checked = true;
            
            SendWriteDOReg();
        }
        #endregion

        /// <summary>
        /// The relay pairs have no bulk flag, so each button that becomes checked sends one
        /// WriteJDQDOReg frame carrying all four relay states.
        /// </summary>
        private void rBtnJC1_CheckedChanged(object sender, EventArgs e)
        {
            if (rBtnJC1.Checked == true)
            {
                WriteJDQDOReg();
            }
        }

        private void rBtnJO1_CheckedChanged(object sender, EventArgs e)
        {
            if (rBtnJO1.Checked == true)
            {
                WriteJDQDOReg();
            }
        }

        private void rBtnJC2_CheckedChanged(object sender, EventArgs e)
        {
            if (rBtnJC2.Checked == true)
            {
                WriteJDQDOReg();
            }
        }

        private void rBtnJO2_CheckedChanged(object sender, EventArgs e)
        {
            if (rBtnJO2.Checked == true)
            {
                WriteJDQDOReg();
            }
        }

        private void rBtnJC3_CheckedChanged(object sender, EventArgs e)
        {
            if (rBtnJC3.Checked == true)
            {
                WriteJDQDOReg();
            }
        }

        private void rBtnJO3_CheckedChanged(object sender, EventArgs e)
        {
            if (rBtnJO3.Checked == true)
            {
                WriteJDQDOReg();
            }
        }

        private void rBtnJC4_CheckedChanged(object sender, EventArgs e)
        {
            if (rBtnJC4.Checked == true)
            {
                WriteJDQDOReg();
            }
        }

        private void rBtnJO4_CheckedChanged(object sender, EventArgs e)
        {
            if (rBtnJO4.Checked == true)
            {
                WriteJDQDOReg();
            }
        }

        /// <summary>
        /// Latitude and longitude are split at the dot into a whole part and a fraction part, which
        /// is 0 when there is no dot. The whole part goes in one byte. The fraction part goes in three bytes, high byte first. For
        /// example, a fraction of 123456 gives 123456/65536 = 1, (57920)/256 = 226, and the low
        /// byte 64. Values above 16777215 do not fit in three bytes.
        /// </summary>
        private void btnSetLocat_Click(object sender, EventArgs e)
        {
            // The periodic time read is paused for this write and resumes either on a parse error
            // below or in RecvWriteLocatReg.
            ReadTimeReg = false;

            byte[] cmd = new byte[18];
            // Splitting on '.' puts the degree text in [0] and the digits after the dot in [1];
            // any pieces after a second dot are ignored.
            string[] Lat = tBLat.Text.Split('.');
            string[] Lon = tBLon.Text.Split('.');
            byte bLatDeg, bLonDeg;
            int iLatFrac, iLonFrac;
            try
            {
                // Convert.ToByte throws for degree text that is not a number in 0–255, and
                // Convert.ToInt32 throws for a bad fraction. Every such case reaches the single
                // format message and sends nothing.
                bLatDeg = Convert.ToByte(Lat[0]);
                bLonDeg = Convert.ToByte(Lon[0]);
                // A whole number of degrees has no fraction part.
                iLatFrac = Lat.Length > 1 ? Convert.ToInt32(Lat[1]) : 0;
                // The digits after the dot are read as an integer, so leading zeros drop: "30.05"
                // and "30.5" both give a fraction of 5.
                iLonFrac = Lon.Length > 1 ? Convert.ToInt32(Lon[1]) : 0;
            }
            catch
            {
                MessageBox.Show("位置信息格式有误！");
                ReadTimeReg = true;
                return;
            }
            // Layout: function 0x12, start 0, count 10, then ten payload bytes, then the checksum
            // at 16–17. The payload is the latitude degree byte, three fraction bytes and a
            // hemisphere byte, followed by the same five for longitude.
            cmd[0] = DeviceAddr;
            cmd[1] = 0x12;
            cmd[2] = (byte)(0 >> 8);
            cmd[3] = (byte)(0 & 0xff);
            cmd[4] = (byte)(10 >> 8);
            cmd[5] = (byte)(10 & 0xff);
            cmd[6] = bLatDeg;
            cmd[7] = (byte)(iLatFrac / 65536);
            cmd[8] = (byte)((iLatFrac % 65536) / 256);
            // The cast to byte keeps only the low 8 bits of iLatFrac % 65536, which gives the
            // lowest byte.
            cmd[9] = (byte)(iLatFrac % 65536);
            // The hemisphere is sent as the ASCII code of the letter N or S. Any other combo text
            // leaves byte 10 at its initial 0.
            if (cBLatD.Text == "N") cmd[10] = 0x4e;
            if (cBLatD.Text == "S") cmd[10] = 0x53;
            cmd[11] = bLonDeg;
            cmd[12] = (byte)(iLonFrac / 65536);
            cmd[13] = (byte)((iLonFrac % 65536) / 256);
            cmd[14] = (byte)(iLonFrac % 65536);
            // The same rule applies to E and W for byte 15.
            if (cBLonD.Text == "E") cmd[15] = 0x45;
            if (cBLonD.Text == "W") cmd[15] = 0x57;
            uint crc16 = GetCRC16(cmd, 16);
            cmd[16] = (byte)(crc16 >> 8);
            cmd[17] = (byte)(crc16 & 0xff);
            SendCmd(cmd, 18);
            // WriteLocatReg stays set until RecvWriteLocatReg sees the count 10 echoed back.
            WriteLocatReg = true;
        }
        /// <summary>
        /// Treats data[2] == 10, the count from cmd[5], as success: it clears the pending flag,
        /// shows the message, enables the button and resumes the time read. Any other value leaves
        /// all of these as they were.
        /// </summary>
        private void RecvWriteLocatReg(byte[] data, int datalen)
        {
            if (data[2] == 10)
            {
                WriteLocatReg = false;
                MessageBox.Show("设置成功！");
                btnSetLocat.Enabled = true;
                ReadTimeReg = true;
            }
        }

        /// <summary>
        /// Standard form disposal: the components container is disposed only when disposing is
        /// true, that is, from an explicit Dispose call. The base Form gets the call in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
