/*
 * Configures and monitors a device over TCP or a serial port, exchanging frames that start with
 * DeviceAddr, carry a function code in the second byte and end with a two-byte CRC from GetCRC16,
 * high byte first. Either connect button sets Flag_CommMode, locks the other transport's controls
 * and starts tmr, and SendCmd writes through whichever transport that mode names. TCP replies are
 * read on the Listen thread and handed to CheckRecvMssg on the UI thread through Invoke. Serial
 * bytes collect in RecvBuf under RecvLock until tmr_Tick sees five quiet ticks and checks them.
 * Both paths check address and CRC before RecvDataProcess dispatches on the function code, while
 * tmr_Tick also drives periodic reads and write timeouts through paired flag and counter fields.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Windows.Forms;


namespace _1000系列主机设置软件
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Target endpoint and socket for TCP mode. Sock is created on each connect and is used
        /// both by SendCmd on the UI thread and by Listen on its own thread.
        /// </summary>
        IPAddress ServerIP;
        IPEndPoint ServerFullAddr;
        Socket Sock;

        /// <summary>
        /// Controls built by InitializeComponent. tabP1 is the page selected again on each
        /// disconnect, and the DI and DO labels are reset by Tab1ClearAllData.
        /// </summary>
        private TabControl tabCtrl;
        private TabPage tabP1;
        private TabPage tabP2;
        private GroupBox groupBox1;
        private Label label2;
        private Label label1;
        private TextBox tBPort;
        private TextBox tBIP;
        private Button btnNetBrk;
        private Button btnNetCon;
        private GroupBox groupBox2;
        private Button btnComBrk;
        private Button btnComCon;
        private Label label3;
        private Label label4;
        private ComboBox cBBaud;
        private ComboBox cBPort;
        /// <summary>
        /// A Windows Forms timer, so tmr_Tick runs on the UI thread. Every interval and timeout in
        /// this form is counted in its ticks.
        /// </summary>
        private System.Windows.Forms.Timer tmr;
        private GroupBox groupBox3;
        private TextBox tBWatSta;
        private Label label7;
        private TextBox tBBuzSta;
        private Label label8;
        private TextBox tBNetSta;
        private Label label6;
        private TextBox tBPwrSta;
        private Label label5;
        private GroupBox groupBox4;
        private TextBox tBSoftVer;
        private Label label13;
        private Label label14;
        private TextBox tBSerNum;
        private Button btnSetSerNum;
        private GroupBox groupBox9;
        private TextBox tBGpsLat;
        private Label label22;
        private TextBox tBGpsLon;
        private Label label23;
        private TextBox tBGpsSta;
        private Label label24;
        private GroupBox groupBox8;
        private TextBox tBGsmSock;
        private Label label20;
        private TextBox tBGsmNetSta;
        private Label label21;
        private TextBox tBGsmCsq;
        private Label label18;
        private TextBox tBGsmOnOff;
        private Label label19;
        private GroupBox groupBox5;
        private TextBox tBLitSta;
        private Label label9;
        private GroupBox groupBox10;
        private Label lbDI3;
        private Label label30;
        private Label lbDI4;
        private Label label28;
        private Label lbDI1;
        private Label label26;
        private Label lbDI2;
        private Label label39;
        private Label label15;
        private Label label12;
        private GroupBox groupBox7;
        private Label label58;
        private Label label59;
        private TextBox tBHumi2;
        private Label label60;
        private TextBox tBTemp2;
        private Label label61;
        private GroupBox groupBox6;
        private Label label16;
        private Label label17;
        private TextBox tBHumi3;
        private Label label56;
        private TextBox tBTemp3;
        private Label label57;
        private Label lbDI7;
        private Label label32;
        private Label lbDI8;
        private Label label34;
        private Label lbDI5;
        private Label label36;
        private Label lbDI6;
        private Label label38;
        private GroupBox groupBox11;
        private Label lbDO7;
        private Label label41;
        private Label lbDO8;
        private Label label43;
        private Label lbDO5;
        private Label label45;
        private Label lbDO6;
        private Label label47;
        private Label lbDO3;
        private Label label49;
        private Label lbDO4;
        private Label label51;
        private Label lbDO1;
        private Label label53;
        private Label lbDO2;
        private Label label55;
        private GroupBox groupBox12;
        private Label label66;
        private TextBox tBGprs1Port;
        private Label label67;
        private TextBox tBGprs1IP;
        private Label label64;
        private TextBox tBLocalPort;
        private Label label65;
        private TextBox tBLocalIP;
        private Label label63;
        private TextBox tBServerPort;
        private Label label62;
        private TextBox tBServerIP;
        private TextBox tBMac;
        private Label label68;
        private TextBox tBDNS;
        private TextBox tBGateWay;
        private TextBox tBSubnet;
        private Label label69;
        private Label label70;
        private Label label71;
        private Button btnSetNetPara;
        private TabPage tabP3;
        private GroupBox groupBox13;
        private GroupBox groupBox19;
        private RadioButton rBtnC8;
        private RadioButton rBtnO8;
        private GroupBox groupBox20;
        private RadioButton rBtnC7;
        private RadioButton rBtnO7;
        private GroupBox groupBox21;
        private RadioButton rBtnC6;
        private RadioButton rBtnO6;
        private GroupBox groupBox22;
        private RadioButton rBtnC5;
        private RadioButton rBtnO5;
        private GroupBox groupBox18;
        private RadioButton rBtnC4;
        private RadioButton rBtnO4;
        private GroupBox groupBox17;
        private RadioButton rBtnC3;
        private RadioButton rBtnO3;
        private GroupBox groupBox16;
        private RadioButton rBtnC2;
        private RadioButton rBtnO2;
        private GroupBox groupBox15;
        private RadioButton rBtnC1;
        private RadioButton rBtnO1;
        private Button btnSetTime;
        private Label label25;
        private TextBox tBTime;
        private Button btnAllO;
        private Button btnAllC;
        private GroupBox groupBox14;
        private GroupBox groupBox23;
        private RadioButton rBtnJC4;
        private RadioButton rBtnJO4;
        private GroupBox groupBox24;
        private RadioButton rBtnJC3;
        private RadioButton rBtnJO3;
        private GroupBox groupBox25;
        private RadioButton rBtnJC2;
        private RadioButton rBtnJO2;
        private GroupBox groupBox26;
        private RadioButton rBtnJC1;
        private RadioButton rBtnJO1;
        private TextBox tBKeySta;
        private Label label27;
        private GroupBox groupBox27;
        private Button btnSetLocat;
        private Label label29;
        private TextBox tBLon;
        private Label label31;
        private TextBox tBLat;
        private ComboBox cBLonD;
        private ComboBox cBLatD;
        private Label label33;
        private TextBox tBGprs2Port;
        private Label label35;
        private TextBox tBGprs2IP;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private RadioButton radioButton3;
        private RadioButton radioButton4;
        private TextBox tBHumi1;
        private Label label40;
        private TextBox tBTemp1;
        private Label label37;
        private GroupBox groupBox28;
        private RadioButton radioButton7;
        private RadioButton radioButton8;
        private RadioButton radioButton5;
        private RadioButton radioButton6;

        //CRC16(Modbus, 0xA001)高位字节表
        static readonly byte[] CRCTabH = new byte[256]
        {
            0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41, 0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40,
            0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40, 0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41,
            0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40, 0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41,
            0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41, 0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40,
            0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40, 0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41,
            0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41, 0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40,
            0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41, 0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40,
            0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40, 0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41,
            0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40, 0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41,
            0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41, 0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40,
            0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41, 0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40,
            0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40, 0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41,
            0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41, 0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40,
            0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40, 0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41,
            0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40, 0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41,
            0x00, 0xC1, 0x81, 0x40, 0x01, 0xC0, 0x80, 0x41, 0x01, 0xC0, 0x80, 0x41, 0x00, 0xC1, 0x81, 0x40
        };
        //CRC16(Modbus, 0xA001)低位字节表
        static readonly byte[] CRCTabL = new byte[256]
        {
            0x00, 0xC0, 0xC1, 0x01, 0xC3, 0x03, 0x02, 0xC2, 0xC6, 0x06, 0x07, 0xC7, 0x05, 0xC5, 0xC4, 0x04,
            0xCC, 0x0C, 0x0D, 0xCD, 0x0F, 0xCF, 0xCE, 0x0E, 0x0A, 0xCA, 0xCB, 0x0B, 0xC9, 0x09, 0x08, 0xC8,
            0xD8, 0x18, 0x19, 0xD9, 0x1B, 0xDB, 0xDA, 0x1A, 0x1E, 0xDE, 0xDF, 0x1F, 0xDD, 0x1D, 0x1C, 0xDC,
            0x14, 0xD4, 0xD5, 0x15, 0xD7, 0x17, 0x16, 0xD6, 0xD2, 0x12, 0x13, 0xD3, 0x11, 0xD1, 0xD0, 0x10,
            0xF0, 0x30, 0x31, 0xF1, 0x33, 0xF3, 0xF2, 0x32, 0x36, 0xF6, 0xF7, 0x37, 0xF5, 0x35, 0x34, 0xF4,
            0x3C, 0xFC, 0xFD, 0x3D, 0xFF, 0x3F, 0x3E, 0xFE, 0xFA, 0x3A, 0x3B, 0xFB, 0x39, 0xF9, 0xF8, 0x38,
            0x28, 0xE8, 0xE9, 0x29, 0xEB, 0x2B, 0x2A, 0xEA, 0xEE, 0x2E, 0x2F, 0xEF, 0x2D, 0xED, 0xEC, 0x2C,
            0xE4, 0x24, 0x25, 0xE5, 0x27, 0xE7, 0xE6, 0x26, 0x22, 0xE2, 0xE3, 0x23, 0xE1, 0x21, 0x20, 0xE0,
            0xA0, 0x60, 0x61, 0xA1, 0x63, 0xA3, 0xA2, 0x62, 0x66, 0xA6, 0xA7, 0x67, 0xA5, 0x65, 0x64, 0xA4,
            0x6C, 0xAC, 0xAD, 0x6D, 0xAF, 0x6F, 0x6E, 0xAE, 0xAA, 0x6A, 0x6B, 0xAB, 0x69, 0xA9, 0xA8, 0x68,
            0x78, 0xB8, 0xB9, 0x79, 0xBB, 0x7B, 0x7A, 0xBA, 0xBE, 0x7E, 0x7F, 0xBF, 0x7D, 0xBD, 0xBC, 0x7C,
            0xB4, 0x74, 0x75, 0xB5, 0x77, 0xB7, 0xB6, 0x76, 0x72, 0xB2, 0xB3, 0x73, 0xB1, 0x71, 0x70, 0xB0,
            0x50, 0x90, 0x91, 0x51, 0x93, 0x53, 0x52, 0x92, 0x96, 0x56, 0x57, 0x97, 0x55, 0x95, 0x94, 0x54,
            0x9C, 0x5C, 0x5D, 0x9D, 0x5F, 0x9F, 0x9E, 0x5E, 0x5A, 0x9A, 0x9B, 0x5B, 0x99, 0x59, 0x58, 0x98,
            0x88, 0x48, 0x49, 0x89, 0x4B, 0x8B, 0x8A, 0x4A, 0x4E, 0x8E, 0x8F, 0x4F, 0x8D, 0x4D, 0x4C, 0x8C,
            0x44, 0x84, 0x85, 0x45, 0x87, 0x47, 0x46, 0x86, 0x82, 0x42, 0x43, 0x83, 0x41, 0x81, 0x80, 0x40
        };

        /// <summary>
        /// Table-driven CRC over the first len bytes. Each byte is XORed into crchi to pick a table
        /// index; the new high byte is the old low byte XORed with CRCTabH at that index, and the
        /// new low byte comes straight from CRCTabL. The result holds crchi in bits 8 to 15 and
        /// crclo in bits 0 to 7, which frames store in that order after the payload. len must not
        /// exceed bytes.Length.
        /// </summary>
        public static uint GetCRC16(byte[] bytes,int len)
        {
            // Both halves start at 0xFF, so a len of 0 returns 0xFFFF.
            byte crchi = 0xFF;
            byte crclo = 0xFF;
            uint index;
            for (int i = 0; i < len; i++)
            {
                index = (uint)crchi ^ bytes[i];
                crchi = (byte)((uint)crclo ^ CRCTabH[index]);
                crclo = CRCTabL[index];
            }
            return ((uint)crchi<<8|crclo);
        }


        /// <summary>
        /// Thread running Listen while a TCP link is up. The delegate type lets it pass each
        /// received chunk to CheckRecvMssg through Invoke.
        /// </summary>
        Thread myThread = null;
        delegate void CheckRecvMssgDelegate(byte[] info, int infolen);

        /// <summary>
        /// 0 means no link, and SendCmd sends nothing in that state. Both disconnect paths return
        /// it to 0.
        /// </summary>
        byte Flag_CommMode = 0;       //通讯方式模式
        byte CommModeNet = 1;         //以太网模式
        byte CommModeSer = 2;         //串口模式

        /// <summary>
        /// Written into byte 0 of each outgoing frame. Incoming frames whose byte 0 differs are
        /// dropped by CheckRecvMssg and tmr_Tick.
        /// </summary>
        byte DeviceAddr = 1;        //设备地址





        /// <summary>
        /// Writes a finished frame to the active transport. The serial path writes Cmdlen bytes and
        /// silently skips a closed port. The socket path sends the whole array, and the frame
        /// builder shown sizes its array to the frame exactly. Any exception stops tmr, which halts
        /// polling and timeouts until a reconnect starts it again.
        /// </summary>
        public void SendCmd(byte[] Cmd, int Cmdlen) //发送命令到终端
        {
            try
            {
                if (Flag_CommMode == CommModeSer)    //串口方式
                {
                    if (serialPort1.IsOpen)
                    {
                        serialPort1.Write(Cmd, 0, Cmdlen);
                    }
                }
                else if (Flag_CommMode == CommModeNet) //以太网方式
                {
                    Sock.Send(Cmd);
                }
            }
            catch
            {
                // Stopped before the modal box, so ticks do not keep sending into the broken link
                // while the box is open.
                tmr.Enabled = false;
                MessageBox.Show("通讯连接异常！");
            }
        }

        /// <summary>
        /// Counts ticks since the last serial DataReceived. tmr_Tick treats five quiet ticks as the
        /// end of a frame.
        /// </summary>
        int Tmr1_SerRecvCnt = 0;
        /// <summary>
        /// Serial bytes fill from index 0 up to RecvBufSize. After each check, whether it passed or
        /// failed, tmr_Tick replaces the array and zeroes the size.
        /// </summary>
        byte[] RecvBuf = new byte[1024];   //串口接收缓冲区
        int RecvBufSize = 0;               //串口已接收字节数
        readonly object RecvLock = new object();   //RecvBuf与RecvBufSize的锁


        /// <summary>
        /// Each flag and counter pair below is served by tmr_Tick. A set Read flag resends its
        /// request each time the counter reaches its limit, and a set Write flag acts as a timeout
        /// that gives up after 50 ticks. Status polling starts enabled, so status requests begin
        /// once tmr runs.
        /// </summary>
        bool ReadStatusReg = true;
        int  ReadStatusRegCnt = 0;


        bool ReadSoftVerReg = false;
        int  ReadSoftVerCnt = 0;


        bool ReadSerNumReg = false;
        int ReadSerNumCnt = 0;


        bool WriteSerNumReg = false;
        int WriteSerNumCnt = 0;


        bool ReadNetParaReg = false;
        int ReadNetParaCnt = 0;


        bool WriteNetParaReg = false;
        int WriteNetParaCnt = 0;


        bool ReadTimeReg = false;
        int ReadTimeRegCnt = 0;


        bool WriteTimeReg = false;
        int WriteTimeRegCnt = 0;


        bool WriteDOReg = false;
        int WriteDORegCnt = 0;

        bool ReadLocatReg = false;
        int ReadLocatCnt = 0;


        bool WriteLocatReg = false;
        int WriteLocatCnt = 0;


        bool WriteJDQCtrlReg = false;
        int WriteJDQCtrlRegCnt = 0;


        /// <summary>
        /// Cleared together with WriteDOReg when a DO write times out in tmr_Tick.
        /// </summary>
        bool Flag_AllClose = false;
        bool Flag_AllOpen = false;

        private System.ComponentModel.IContainer components = null;

        
        /// <summary>
        /// Only the connect buttons start enabled. Turning off the cross-thread check lets Listen
        /// and SerialPortDataReceived reach controls directly. Both combo boxes start on their
        /// first entries.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            btnNetBrk.Enabled = false;
            btnComBrk.Enabled = false;
            Control.CheckForIllegalCrossThreadCalls = false;
            cBLatD.SelectedIndex = 0;
            cBLonD.SelectedIndex = 0;
        }

        /// <summary>
        /// Lists the serial ports present at load time; the list is not refreshed later. With no
        /// ports nothing is selected, so btnComCon_Click reports an empty field. Index 3 picks the
        /// fourth entry of the baud list.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string item in ports)
            {
                this.cBPort.Items.Add(item);
            }
            if(ports.Length!=0)
                this.cBPort.SelectedIndex = 0;
            this.cBBaud.SelectedIndex = 3;
        }
        /// <summary>
        /// Validates the address text before connecting: exactly four dot-separated parts, each 0
        /// to 255, and a port from 0 to 65535. Non-numeric text makes Convert.ToInt32 throw, which
        /// lands in the format-error branch. For example, a fourth part of 300 parses but fails its
        /// range check and shows the fourth-part message. Connect blocks the UI thread until it
        /// succeeds or fails.
        /// </summary>
        private void btnNetCon_Click(object sender, EventArgs e)
        {
            string[] arr = tBIP.Text.Split('.');
            //判断输入的网络地址是否全部为32位
            if (!(arr == null || arr.Length != 4))
            {
                try
                {
                    int ipaddr = 0;
                    
                    // Parts are checked in order, and only the first out-of-range part is
                    // reported.
                    ipaddr = Convert.ToInt32(arr[0]);
                    if ((ipaddr < 0) || (ipaddr > 255))
                    {
                        MessageBox.Show("IP第1位地址超出范围！Error：（0-255）");
                        return;
                    }
                    ipaddr = Convert.ToInt32(arr[1]);
                    if ((ipaddr < 0) || (ipaddr > 255))
                    {
                        MessageBox.Show("IP第2位地址超出范围！Error：（0-255）");
                        return;
                    }
                    ipaddr = Convert.ToInt32(arr[2]);
                    if ((ipaddr < 0) || (ipaddr > 255))
                    {
                        MessageBox.Show("IP第3位地址超出范围！Error：（0-255）");
                        return;
                    }
                    ipaddr = Convert.ToInt32(arr[3]);
                    if ((ipaddr < 0) || (ipaddr > 255))
                    {
                        MessageBox.Show("IP第4位地址超出范围！Error：（0-255）");
                        return;
                    }
                    // The port text is range-checked here, so int.Parse below only sees text that
                    // already converted.
                    ipaddr = Convert.ToInt32(tBPort.Text);
                    if ((ipaddr < 0) || (ipaddr > 65535))
                    {
                        MessageBox.Show("端口超出范围！Error：（0-65535）");
                        return;
                    }
                    

                }
                catch
                {
                    MessageBox.Show("TCP地址格式不正确！");
                    return;
                }
                ServerIP = IPAddress.Parse(tBIP.Text);
                ServerFullAddr = new IPEndPoint(ServerIP, int.Parse(tBPort.Text));

                // A new socket is created on each attempt, and a failed connect closes it again.
                Sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    Sock.Connect(ServerFullAddr);
                    btnNetCon.Enabled = false;
                    btnNetBrk.Enabled = true;
                    

                    // The listener starts only after Connect succeeds. Then the serial group is
                    // locked, the mode is set and tmr starts, which begins status polling.
                    myThread = new Thread(Listen);
                    myThread.Start();

                    groupBox2.Enabled = false;
                    Flag_CommMode = CommModeNet;
                    tmr.Enabled = true;

                }
                catch
                {
                    Sock.Close();
                    MessageBox.Show("连接失败！");
                }
            }
            else
            {
                MessageBox.Show("TCP地址格式不正确");
            }
        }





        /// <summary>
        /// The listener is aborted before the socket closes, so it never sees the closed socket as
        /// the peer closing and runs its own reset and dialog. The rest restores controls, clears
        /// the mode and two read flags, stops tmr and blanks the display.
        /// </summary>
        private void btnNetBrk_Click(object sender, EventArgs e)
        {
            myThread.Abort();
            btnNetCon.Enabled = true;
            btnNetBrk.Enabled = false;
            Sock.Close();
            groupBox2.Enabled = true;
            Flag_CommMode = 0;
            tabCtrl.SelectedTab = tabP1;
            ReadSoftVerReg = false;
            ReadSerNumReg = false;
            tmr.Enabled = false;
            Tab1ClearAllData();
            
        }
        /// <summary>
        /// Blocking receive loop on myThread. Each Receive result is checked as one frame, with no
        /// joining across reads. Invoke waits for CheckRecvMssg to finish on the UI thread, and a
        /// fresh array is used for the next read.
        /// </summary>
        void Listen()
        {
            byte[] RecvBuf = new byte[1024];
            while (true)
            {
                int len = 0;
                try
                {
                    // The 0 converts to SocketFlags.None.
                    len = Sock.Receive(RecvBuf, 0);//接受数据
                }
                catch (SocketException)
                {
                    // A reset or a dropped network ends the link the same way as a close.
                }
                if (len != 0)
                {
                    this.Invoke(new CheckRecvMssgDelegate(CheckRecvMssg), new object[] { RecvBuf, len });
                    RecvBuf = new byte[1024];
                    len = 0;
                }
                else
                {
                    // A zero-length receive means the peer closed the connection. The form is
                    // reset as btnNetBrk_Click does, and the poll timer stopped, before the dialog.
                    btnNetCon.Enabled = true;
                    btnNetBrk.Enabled = false;
                    Sock.Close();
                    groupBox2.Enabled = true;
                    Flag_CommMode = 0;
                    ReadSoftVerReg = false;
                    ReadSerNumReg = false;
                    tmr.Enabled = false;
                    Tab1ClearAllData();
                    MessageBox.Show("服务端关闭");
                    // Aborting the current thread ends this loop, so it comes after the reset.
                    myThread.Abort();
                }

            }
        }

        /// <summary>
        /// Requires text in both combos, and the baud text must be numeric for Convert.ToInt32.
        /// After Open succeeds, DTR and RTS are raised, the TCP group is locked, the mode is set,
        /// tmr starts and a software-version read is sent at once. Any exception from Open onward
        /// is reported as the port being held by another program.
        /// </summary>
        private void btnComCon_Click(object sender, EventArgs e)
        {
            if ((cBPort.Text != string.Empty) && (cBBaud.Text != string.Empty))
            {
                serialPort1.BaudRate = Convert.ToInt32(cBBaud.Text);
                serialPort1.PortName = cBPort.Text;
                try
                {
                    serialPort1.Open();
                    serialPort1.DtrEnable = true;
                    serialPort1.RtsEnable = true;
                    btnComCon.Enabled = false;
                    btnComBrk.Enabled = true;
                    cBPort.Enabled = false;
                    cBBaud.Enabled = false;
                    groupBox1.Enabled = false;

                    Flag_CommMode = CommModeSer;

                    // The handler is detached first, so a reconnect leaves one subscription.
                    serialPort1.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(SerialPortDataReceived);
                    serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(SerialPortDataReceived);


                    tmr.Enabled = true;
                    SendReadSoftVer();
                }
                catch
                {
                    MessageBox.Show("串口被其他程序占用！");
                }
            }
            else
            {
                MessageBox.Show("端口或波特率不能能为空！");
            }
        }
        /// <summary>
        /// Closes the port and unlocks the serial fields and the TCP group. Then it clears the mode
        /// and two read flags, returns to the first tab, stops tmr and blanks the display, as the
        /// TCP disconnect does.
        /// </summary>
        private void btnComBrk_Click(object sender, EventArgs e)
        {
            serialPort1.Close();
            btnComCon.Enabled = true;
            btnComBrk.Enabled = false;
            cBBaud.Enabled = true;
            cBPort.Enabled = true;
            groupBox1.Enabled = true;
            Flag_CommMode = 0;
            tabCtrl.SelectedTab = tabP1;
            ReadSoftVerReg = false;
            ReadSerNumReg = false;
            tmr.Enabled = false;
            Tab1ClearAllData();
            
        }
        /// <summary>
        /// Blanks every status and sensor text box and resets each DI and DO label to the same text
        /// in blue, so no reading from a closed link stays on screen.
        /// </summary>
        private void Tab1ClearAllData()     //清除界面数据
        {
            

            tBPwrSta.Text = "";
            tBBuzSta.Text = "";
            tBLitSta.Text = "";
            tBNetSta.Text = "";
            tBWatSta.Text = "";
            tBKeySta.Text = "";

            tBTemp1.Text = "";
            tBHumi1.Text = "";
            tBTemp2.Text = "";
            tBHumi2.Text = "";
            tBTemp3.Text = "";
            tBHumi3.Text = "";

            tBGsmOnOff.Text = "";
            tBGsmCsq.Text = "";
            tBGsmNetSta.Text = "";
            tBGsmSock.Text = "";
            tBGpsSta.Text = "";
            tBGpsLon.Text= "";
            tBGpsLat.Text = "";

            lbDI1.Text = "断开";
            lbDI1.ForeColor = Color.Blue;
            lbDI2.Text = "断开";
            lbDI2.ForeColor = Color.Blue;
            lbDI3.Text = "断开";
            lbDI3.ForeColor = Color.Blue;
            lbDI4.Text = "断开";
            lbDI4.ForeColor = Color.Blue;
            lbDI5.Text = "断开";
            lbDI5.ForeColor = Color.Blue;
            lbDI6.Text = "断开";
            lbDI6.ForeColor = Color.Blue;
            lbDI7.Text = "断开";
            lbDI7.ForeColor = Color.Blue;
            lbDI8.Text = "断开";
            lbDI8.ForeColor = Color.Blue;
            lbDO1.Text = "断开";
            lbDO1.ForeColor = Color.Blue;
            lbDO2.Text = "断开";
            lbDO2.ForeColor = Color.Blue;
            lbDO3.Text = "断开";
            lbDO3.ForeColor = Color.Blue;
            lbDO4.Text = "断开";
            lbDO4.ForeColor = Color.Blue;
            lbDO5.Text = "断开";
            lbDO5.ForeColor = Color.Blue;
            lbDO6.Text = "断开";
            lbDO6.ForeColor = Color.Blue;
            lbDO7.Text = "断开";
            lbDO7.ForeColor = Color.Blue;
            lbDO8.Text = "断开";
            lbDO8.ForeColor = Color.Blue;
         

       
            
        }
        /// <summary>
        /// Dispatches a frame that has already passed the address and CRC checks, using the
        /// function code in byte 1. Codes with no case, such as 0x02 or 0x08, are ignored.
        /// </summary>
        void RecvDataProcess(byte[] data,int datalen)   //解析终端响应
        {
            switch (data[1])
            {
                case 0x01:
                    RecvReadSoftVer(data, datalen);
                    break;
                case 0x03:
                    RecvReadSerNum(data, datalen);
                    break;
                case 0x04:
                    RecvWriteSerNum(data, datalen);
                    break;
                case 0x05:
                    RecvReadNetParaReg(data, datalen);
                    break;
                case 0x06:
                    RecvWriteNetParaReg(data, datalen);
                    break;
                case 0x07:
                    RecvReadStatusReg(data, datalen);
                    break;
                case 0x09:
                    RecvReadTimeReg(data, datalen);
                    break;
                case 0x0a:
                    RecvWriteTimeReg(data, datalen);
                    break;
                case 0x0c:
                    RecvWriteDOReg(data, datalen);
                    break;
                case 0x11:
                    RecvReadLocatReg(data, datalen);
                    break;
                case 0x12:
                    RecvWriteLocatReg(data, datalen);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Checks a TCP chunk before dispatch. It needs more than two bytes, byte 0 equal to
        /// DeviceAddr, and a CRC over all but the last two bytes that matches them, high byte
        /// first. For an 8-byte frame the CRC covers bytes 0 to 5 and is compared with bytes 6 and
        /// 7. Frames that fail are dropped with no message.
        /// </summary>
        private void CheckRecvMssg(byte[] info, int infolen)         //处理接收到的终端数据
        {
            byte crchi = 0;
            byte crclo = 0;
            if (infolen > 2)
            {
                if (info[0] == this.DeviceAddr)
                {
                    uint crc16 = GetCRC16(info, infolen-2);
                    crchi = (byte)(crc16 >> 8);
                    crclo = (byte)(crc16);

                    if (crchi == info[infolen - 2] && crclo == info[infolen - 1])
                    {
                        RecvDataProcess(info,infolen);
                    }
                }
            }
        }
        #region 数据通讯处理
        /// <summary>
        /// Appends whatever has arrived to RecvBuf at RecvBufSize and resets the silence counter.
        /// This runs on the serial port's thread while tmr_Tick reads and resets the same buffer on
        /// the UI thread, so both hold RecvLock.
        /// </summary>
        private void SerialPortDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // The lock covers the whole block and serializes it with tmr_Tick's read and reset.
            // BytesToRead is read once, so Read asks for exactly what is buffered at that moment.
            lock (RecvLock)
            if (serialPort1.IsOpen)
            {
                int rbyte = serialPort1.BytesToRead;
                // Any arrival restarts the quiet count, so a frame split across several events is
                // only checked after the line has been idle for five ticks.
                Tmr1_SerRecvCnt = 0;
                serialPort1.Read(RecvBuf, RecvBufSize, rbyte);
                RecvBufSize += rbyte;
            }
        }
        #endregion
        /// <summary>
        /// First it closes a serial frame once five ticks pass with no new bytes. Then it advances
        /// each flag's counter to resend a periodic read or to end a write that got no reply.
        /// </summary>
        private void tmr_Tick(object sender, EventArgs e)
        {

            byte crchi = 0;
            byte crclo = 0;
            #region 处理接收数据
            // This also counts in TCP mode, where RecvBufSize stays 0, so the check below does
            // nothing.
            Tmr1_SerRecvCnt++;
            if (Tmr1_SerRecvCnt >= 5)
            {
                Tmr1_SerRecvCnt = 0;
                lock (RecvLock)
                if (RecvBufSize > 2)
                {
                    if (RecvBuf[0] == this.DeviceAddr)
                    {
                        // Applies the same address and CRC rule as CheckRecvMssg to the bytes
                        // gathered so far. For example, with RecvBufSize 8, the CRC of bytes 0 to
                        // 5 must equal bytes 6 and 7.
                        uint crc16 = GetCRC16(RecvBuf, RecvBufSize-2);
                        crchi = (byte)(crc16 >> 8);
                        crclo = (byte)(crc16);

                        if (crchi == RecvBuf[RecvBufSize - 2] && crclo == RecvBuf[RecvBufSize - 1])
                        {
                            RecvDataProcess(RecvBuf,RecvBufSize);
                        }

                    }
                    // The buffer is dropped whether the frame passed or failed, so one bad frame
                    // does not block the next. A buffer holding only one or two bytes is kept and
                    // grows with later arrivals.
                    RecvBuf = new byte[1024];
                    RecvBufSize = 0;

                }
            }
            #endregion
            #region 定时读选项
            // Status is requested every 30 ticks. This counter is not zeroed while the flag is
            // off, unlike the ones below.
            if (ReadStatusReg)
            {
                ReadStatusRegCnt++;
                if (ReadStatusRegCnt >= 30)
                {
                    ReadStatusRegCnt = 0;
                    SendReadStatusReg();
                }
            }

            // Software version, and below it the serial number, are re-requested every 50 ticks
            // while their flags are set. Both flags are cleared on disconnect. A cleared flag
            // zeroes its counter, so the next enable waits the full 50 ticks.
            if (ReadSoftVerReg)
            {
                ReadSoftVerCnt++;
                if (ReadSoftVerCnt >= 50)
                {
                    ReadSoftVerCnt = 0;
                    SendReadSoftVer();

                }
            }
            else
                ReadSoftVerCnt = 0;

            if (ReadSerNumReg)
            {
                ReadSerNumCnt++;
                if (ReadSerNumCnt >= 50)
                {
                    ReadSerNumCnt = 0;
                    SendReadSerNum();

                }
            }
            else
                ReadSerNumCnt = 0;

            // Write timeout: the wait ends after 50 ticks with the flag still set. tmr is stopped
            // around the modal box so ticks do not stack more timeouts or sends while it is open,
            // then restarted. Afterwards the set button is re-enabled and time polling is switched
            // on.
            if (WriteSerNumReg)
            {
                WriteSerNumCnt++;
                if (WriteSerNumCnt >= 50)
                {
                    WriteSerNumCnt = 0;
                    WriteSerNumReg = false;
                    tmr.Enabled = false;
                    MessageBox.Show("设置序列号超时！");
                    tmr.Enabled = true;
                    btnSetSerNum.Enabled = true;
                    ReadTimeReg = true;
                }
            }
            else
                WriteSerNumCnt = 0;

            if (ReadNetParaReg)
            {
                ReadNetParaCnt++;
                if (ReadNetParaCnt >= 50)
                {
                    ReadNetParaCnt = 0;
                    SendReadNetParaReg();

                }
            }
            else
                ReadNetParaCnt = 0;

            // Same timeout pattern as the serial-number write, applied to network parameters.
            if (WriteNetParaReg)
            {
                WriteNetParaCnt++;
                if (WriteNetParaCnt >= 50)
                {
                    WriteNetParaCnt = 0;
                    WriteNetParaReg = false;
                    tmr.Enabled = false;
                    MessageBox.Show("设置网络参数超时！");
                    tmr.Enabled = true;
                    btnSetNetPara.Enabled = true;
                    ReadTimeReg = true;
                }
            }
            else
                WriteNetParaCnt = 0;

            // Time is re-read every 80 ticks while enabled. Each write timeout switches this on.
            if (ReadTimeReg)
            {
                ReadTimeRegCnt++;
                if (ReadTimeRegCnt >= 80)
                {
                    ReadTimeRegCnt = 0;
                    SendReadTimeReg();

                }
            }
            else
                ReadTimeRegCnt = 0;

            // Timeout for a time-set write, following the same pattern as the writes above.
            if (WriteTimeReg)
            {
                WriteTimeRegCnt++;
                if (WriteTimeRegCnt >= 50)
                {
                    WriteTimeRegCnt = 0;
                    WriteTimeReg = false;
                    tmr.Enabled = false;
                    MessageBox.Show("校准时间超时！");
                    tmr.Enabled = true;
                    btnSetTime.Enabled = true;
                    ReadTimeReg = true;
                }
            }
            else
                WriteTimeRegCnt = 0;

            if (WriteDOReg)
            {
                WriteDORegCnt++;
                // A DO write that gets no reply clears its flag and the bulk flags after 50 ticks,
                // with no warning shown.
                if (WriteDORegCnt >= 50)
                {
                    WriteDORegCnt = 0;
                    WriteDOReg = false;
                    Flag_AllClose = false;
                    Flag_AllOpen = false;
                }
            }
            else
                WriteDORegCnt = 0;

            // Location is re-requested every 50 ticks while ReadLocatReg is false. The counter is
            // held at 0 while it is true.
            if (!ReadLocatReg)
            {
                ReadLocatCnt++;
                if (ReadLocatCnt >= 50)
                {
                    ReadLocatCnt = 0;
                    SendReadLocatReg();

                }
            }
            else
                ReadLocatCnt = 0;

            // Timeout for a location write, following the same pattern as the other writes.
            if (WriteLocatReg)
            {
                WriteLocatCnt++;
                if (WriteLocatCnt >= 50)
                {
                    WriteLocatCnt = 0;
                    WriteLocatReg = false;
                    tmr.Enabled = false;
                    MessageBox.Show("设置位置信息超时！");
                    tmr.Enabled = true;
                    btnSetLocat.Enabled = true;
                    ReadTimeReg = true;
                }
            }
            else
                WriteLocatCnt = 0;


            #endregion
        }
        /// <summary>
        /// Builds the 8-byte status request: address, function code 0x07, four parameter bytes,
        /// then the CRC of the first six bytes, high byte first, and sends it. Setting
        /// ReadStatusReg keeps the 30-tick poll running.
        /// </summary>
        void SendReadStatusReg()
        {
            byte[] sbuf = new byte[8];
            uint crc16;
            sbuf[0] = DeviceAddr;
            sbuf[1] = 0x07;
            sbuf[2] = 0;
            sbuf[3] = 0;
            sbuf[4] = 0;
            sbuf[5] = 0x50;
            crc16 = GetCRC16(sbuf, 6);
            sbuf[6] = (byte)(crc16>>8);
            sbuf[7] = (byte)(crc16&0xff);
            SendCmd(sbuf, 8);
            ReadStatusReg = true;
            
        }

    }
}
