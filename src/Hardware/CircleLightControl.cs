/*
 * Drives a ring light controller over a serial port through one shared, lazily created instance.
 * Open configures and opens the port once; each command method then clears both buffers, builds an
 * ASCII frame of "$", an opcode digit, the channel, "0" and a two-digit hex value, appends a
 * two-digit hex XOR checksum and writes it as a line. The DataReceived handler stores the whole
 * reply as text in m_RecvCode and signals m_CodeEvent. The command method waits on that event for
 * up to ten seconds, then compares the reply with the caller's flag. Open must succeed before any
 * command, because the commands use m_spCom directly.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace NORNERIO.Hardware
{
    public class CircleLightControl
    {
        private static CircleLightControl mInstance = null;

        /// <summary>
        /// Creates the single instance on first read; the constructor is private, so this getter is
        /// the only way to obtain one.
        /// </summary>
        public static CircleLightControl Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new CircleLightControl();
                return mInstance;
            }
        }

        private CircleLightControl()
        {
        }

        /// <summary>
        /// Null until Open builds a port; Close disposes it and sets it back to null so a later
        /// Open builds a new one.
        /// </summary>
        private SerialPort m_spCom = null;
        /// <summary>
        /// Port name and baud rate from the last Open that created a port, reused by SendCommand
        /// and SendstringCommand when they find the port closed.
        /// </summary>
        private string m_sComPort = "COM12";
        private int m_nBaudRate = 9600;
        /// <summary>
        /// Starts signaled; every command calls Reset before sending, so a reply left over from an
        /// earlier exchange cannot satisfy the next WaitOne, and one WaitOne consumes one Set.
        /// </summary>
        private AutoResetEvent m_CodeEvent = new AutoResetEvent(true);
        /// <summary>
        /// Last reply, decoded with Encoding.Default; overwritten by each DataReceived call and
        /// read by the command methods once the event fires.
        /// </summary>
        private string m_RecvCode = "";

        /// <summary>
        /// When a port object already exists the arguments are ignored: that port is reopened only
        /// if closed, and true is returned. Otherwise a new port is built with the given name and
        /// rate. False means SerialOpen failed and m_spCom is null again. Any exception is rethrown
        /// wrapped with a ring-light port message.
        /// </summary>
        public bool Open(string sComPort, int nBautRate)
        {
            try
            {
                if (m_spCom != null)
                {
                    if (!m_spCom.IsOpen)
                        m_spCom.Open();                                 // 端口已关闭(如拔线后)则重新打开
                    return true;
                }

                m_spCom = new SerialPort();
                m_sComPort = sComPort;
                m_nBaudRate = nBautRate;

                if (!SerialOpen(m_spCom, m_sComPort, m_nBaudRate))
                    return false;

                return true;
            }
            catch (Exception e)
            {
                throw new Exception("环形光端口异常： ", e);
            }
        }

        /// <summary>
        /// Returns at once when no port exists, so repeated calls do nothing; otherwise it closes,
        /// disposes and clears the port so the next Open creates a fresh one.
        /// </summary>
        public void Close()
        {
            if (m_spCom == null)
                return;

            if (m_spCom.IsOpen)
                m_spCom.Close();

            m_spCom.Dispose();
            m_spCom = null;
        }

        //串口打开
        private bool SerialOpen(SerialPort sp, string sPort, int nBaudrate)
        {
            try
            {
                // A port that is already open is closed and given 500 ms before its settings are
                // changed and it is opened again.
                if (sp.IsOpen == true)//串口如已打开，先关闭该串口  
                {
                    sp.Close();
                    Thread.Sleep(500);
                }
                // Settings are 8 data bits, no parity, one stop bit, 2 s read and write timeouts
                // and 1024-byte buffers.
                sp.PortName = sPort;
                sp.BaudRate = nBaudrate;//波特率  
                sp.DataBits = 8;
                sp.Parity = System.IO.Ports.Parity.None;
                sp.StopBits = System.IO.Ports.StopBits.One;
                sp.ReadTimeout = 2000;
                sp.WriteTimeout = 2000;
                sp.ReadBufferSize = 1024;
                sp.WriteBufferSize = 1024;
                // Open reaches SerialOpen only with a newly created port, so each port gets this
                // handler once.
                sp.DataReceived += new SerialDataReceivedEventHandler(SerialDataReceived);

                sp.Open();
            }
            catch 
            {
                // Clearing m_spCom makes the next Open start from a new port rather than reopening
                // this one.
                sp.Close();
                m_spCom = null;
                return false;
            }
            return true;
        }

        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!((SerialPort)sender).IsOpen)
                return;
            // The 300 ms pause lets the rest of a reply arrive so it is read as one piece; bytes
            // arriving after the read raise another call that overwrites m_RecvCode.
            Thread.Sleep(300);

            SerialPort sp = (SerialPort)sender;
            // A call that finds nothing left to read returns without signaling, so it never
            // releases a waiting command with an empty reply.
            if (sp.BytesToRead == 0)
                return;

            byte[] acData = new byte[sp.BytesToRead];
            sp.Read(acData, 0, acData.Length);
            m_RecvCode = System.Text.Encoding.Default.GetString(acData);
            // The event is set only after m_RecvCode is written, so the released command reads the
            // new reply.
            m_CodeEvent.Set();

        }

        /// <summary>
        /// Sends opcode 3, the same frame SetChinnelStatus builds, but exceptions such as a missing
        /// port propagate unwrapped. Returns false on a 10 s timeout or when the reply text differs
        /// from strSuccesFlag in any character.
        /// </summary>
        public bool SetChinnelValue(int chinnel, int iIntensity, string strSuccesFlag)
        {
            // Both buffers are cleared twice around a 50 ms pause, so bytes still in flight from
            // an earlier exchange are dropped before the new command.
            m_spCom.DiscardInBuffer();
            m_spCom.DiscardOutBuffer();
            Thread.Sleep(50);
            m_spCom.DiscardInBuffer();
            m_spCom.DiscardOutBuffer();

            m_CodeEvent.Reset();
            string strIntensity = iIntensity.ToString("X2");
            // Intensity 0 to 255 gives exactly two hex digits. Example: channel 1 with intensity
            // 255 builds "$310FF", whose ASCII bytes XOR to 0x16, so "$310FF16" is sent. Values
            // above 255 give a longer field.
            string strCommand = "$3" + chinnel.ToString() + "0" + strIntensity;
            string strToSend = this.GenCommandWithXorVerifyCode(strCommand);
            SendstringCommand(m_spCom, strToSend);
            if (!m_CodeEvent.WaitOne(10000))
                return false;
            if (m_RecvCode == strSuccesFlag)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Same exchange with opcode 1; exceptions come back wrapped with an open-failure message.
        /// </summary>
        public bool OpenChinnelStatus(int chinnel, int iIntensity, string strSuccesFlag)
        {
            try
            {
                m_spCom.DiscardInBuffer();
                m_spCom.DiscardOutBuffer();
                Thread.Sleep(50);
                m_spCom.DiscardInBuffer();
                m_spCom.DiscardOutBuffer();

                m_CodeEvent.Reset();
                string strIntensity = iIntensity.ToString("X2");
                string strCommand = "$1" + chinnel.ToString() + "0" + strIntensity;
                string strToSend = this.GenCommandWithXorVerifyCode(strCommand);
                SendstringCommand(m_spCom, strToSend);
                if (!m_CodeEvent.WaitOne(10000))
                    return false;
                if (m_RecvCode == strSuccesFlag)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                throw new Exception("环形光打开失败：", e);
            }
        }
        /// <summary>
        /// Same exchange with opcode 2; the intensity is still encoded into the frame.
        /// </summary>
        public bool CloseChinnelStatus(int chinnel, int iIntensity, string strSuccesFlag)
        {
            try
            {
                m_spCom.DiscardInBuffer();
                m_spCom.DiscardOutBuffer();
                Thread.Sleep(50);
                m_spCom.DiscardInBuffer();
                m_spCom.DiscardOutBuffer();

                m_CodeEvent.Reset();
                string strIntensity = iIntensity.ToString("X2");
                string strCommand = "$2" + chinnel.ToString() + "0" + strIntensity;
                string strToSend = this.GenCommandWithXorVerifyCode(strCommand);
                SendstringCommand(m_spCom, strToSend);
                if (!m_CodeEvent.WaitOne(10000))
                    return false;
                if (m_RecvCode == strSuccesFlag)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                throw new Exception("环形光关闭：", e);
            }
        }

        /// <summary>
        /// Same exchange with opcode 3, producing the same frame as SetChinnelValue, with
        /// exceptions wrapped.
        /// </summary>
        public bool SetChinnelStatus(int chinnel, int iIntensity, string strSuccesFlag)
        {
            try
            {
                m_spCom.DiscardInBuffer();
                m_spCom.DiscardOutBuffer();
                Thread.Sleep(50);
                m_spCom.DiscardInBuffer();
                m_spCom.DiscardOutBuffer();

                m_CodeEvent.Reset();
                string strIntensity = iIntensity.ToString("X2");
                string strCommand = "$3" + chinnel.ToString() + "0" + strIntensity;
                string strToSend = this.GenCommandWithXorVerifyCode(strCommand);
                SendstringCommand(m_spCom, strToSend);
                if (!m_CodeEvent.WaitOne(10000))
                    return false;
                if (m_RecvCode == strSuccesFlag)
                    return true;
                else
                    return false;

            }
            catch (Exception e)
            {
                throw new Exception("环形光设置亮度：", e);
            }
        }

        /// <summary>
        /// Sends opcode 4 with a fixed value field of 100, which is "64" in hex, and returns the
        /// raw reply text. "0" is returned both on timeout and when the reply equals strFailFlag.
        /// </summary>
        public string GetChinnelLightness(int chinnel, string strFailFlag)
        {
            try
            {
                m_spCom.DiscardInBuffer();
                m_spCom.DiscardOutBuffer();
                Thread.Sleep(50);
                m_spCom.DiscardInBuffer();
                m_spCom.DiscardOutBuffer();

                m_CodeEvent.Reset();
                int iIntensity = 100;
                string strIntensity = iIntensity.ToString("X2");

                string strCommand = "$4" + chinnel.ToString() + "0" + strIntensity;
                string strToSend = this.GenCommandWithXorVerifyCode(strCommand);
                SendstringCommand(m_spCom, strToSend);
                if (!m_CodeEvent.WaitOne(10000))
                    return "0";
                if (m_RecvCode != strFailFlag)
                    return m_RecvCode;
                else
                    return "0";

            }
            catch (Exception e)
            {
                throw new Exception("环形光读取亮度：", e);
            }
        }

        private void SendCommand(SerialPort sp, byte[] aCmd)
        {
            // A closed port is reopened through Open with the stored settings; since a port object
            // exists, Open only reopens it.
            if (!sp.IsOpen)
                this.Open(m_sComPort, m_nBaudRate);
            sp.Write(aCmd, 0, aCmd.Length);
        }
        private void SendstringCommand(SerialPort sp, string aCmd)
        {
            if (!sp.IsOpen)
                this.Open(m_sComPort, m_nBaudRate);
            // WriteLine appends the port's NewLine string after the frame.
            sp.WriteLine(aCmd);
        }

        /// <summary>
        /// The checksum is the XOR of every ASCII byte of the command, written as two uppercase hex
        /// digits. Non-ASCII characters become '?' before the XOR.
        /// </summary>
        private string GenCommandWithXorVerifyCode(string command)//命令与异或校验
        {
            byte[] arrData = System.Text.Encoding.ASCII.GetBytes(command);

            string strCmd = command;
            byte xorCode = 0;
            int i = 0;
            for (i = 0; i < arrData.Length; i++)
            {
                xorCode ^= arrData[i];
            }

            string strXor = xorCode.ToString("X2");

            strCmd += strXor;

            return strCmd;

        }



    }
}
