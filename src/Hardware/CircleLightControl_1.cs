/*
 * Controls a ring light over a serial port using the same frame layout, checksum and event
 * handshake as BackLight. The waits are shorter: the receive handler pauses 100 ms, and each
 * command waits at most 3 s. Nothing is logged here, and GetCirclelightNess returns four channel
 * values instead of one.
 */
using System;
using System.Threading;
using System.IO.Ports;
using CyretixLib;

namespace NORNERIO.Hardware
{
    //Recipe Param====================================
    //环形光通过COMPORT发送指定格式命令进行开关

    //cmd string:
    //查询亮度  ：check_lightness = { (byte)0x02, (byte)0x01, (byte)0x00, (byte)0x20, (byte)0x20, (byte)0x00 };                
    //强制关闭：close_light      = { (byte)0x02, (byte)0x01, (byte)0x00, (byte)0x32, (byte)0x32, (byte)0x00 };               
    //设置亮度：=================================================================================================

    //响应强制光源指令： (byte) 0x02 (byte) 0x06 (byte) 0x00 (byte) 0xDF
    //响应设置亮度指令： (byte) 0x02 (byte) 0x06 (byte) 0x00      
        // - (byte) 0xE0                                                  
        // - (byte) 0x02 (byte) 0x06 (byte) 0x00 (byte) 0xE1                       
        // - (byte) 0x02 (byte) 0x06 (byte) 0x00 (byte) 0xE2                  
        // - (byte) 0x02 (byte) 0x06 (byte) 0x00 (byte) 0xE3   

    //XML file: Industry.ICW/TalvoVia.config
    //IO Define: /
    //================================================
    public class CircleLightControl_1
    {
        //单例模式
        public static CircleLightControl_1 Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new CircleLightControl_1();
                return mInstance;
            }
        }
        private static CircleLightControl_1 mInstance = null;
        //对象成员区
        private SerialPort m_Serial = null;
        /// <summary>
        /// This is only a default; Open overwrites it with sPort before the port is opened.
        /// </summary>
        private string m_ComPort = "COM12";
        /// <summary>
        /// Each command calls Reset before writing, so only the receive handler's Set after that
        /// write ends the wait.
        /// </summary>
        private AutoResetEvent m_CodeEvent = new AutoResetEvent(true);
        /// <summary>
        /// Replaced on every receive event by the serial worker thread, then read by the command
        /// thread after the event fires.
        /// </summary>
        private byte[] m_RecvCode;

        /// <summary>
        /// 打开 环形光
        /// </summary>
        /// <param name="sPort"></param>
        /// <param name="BautRate"></param>
        /// <returns></returns>
        public bool Open(string sPort, int BautRate)
        {
            // An open port is reused even if the arguments differ, so a different port needs Close
            // first.
            if (m_Serial != null) return true;
            try
            {
                m_ComPort = sPort;
                m_Serial = new SerialPort();
                m_Serial.PortName = m_ComPort;
                m_Serial.BaudRate = BautRate;
                m_Serial.DataBits = 8;
                m_Serial.Parity = Parity.None;
                m_Serial.StopBits = StopBits.One;
                m_Serial.ReadTimeout = 3000;
                m_Serial.WriteTimeout = 3000;
                m_Serial.ReadBufferSize = 1024;
                m_Serial.WriteBufferSize = 1024;
                m_Serial.DataReceived += new SerialDataReceivedEventHandler(SerialDataReceived);
                m_Serial.Open();
                return true;
            }
            catch (Exception e)
            {
                // Clears m_Serial after a failed open so the next Open builds a fresh port.
                m_Serial.Close();
                m_Serial.Dispose();
                m_Serial = null;
                throw new Exception("背光串口：", e);
            }
        }
        /// <summary>
        /// 关闭 环形光
        /// </summary>
        public void Close()
        {
            // Returns at once when no port exists, so repeated calls do nothing.
            if (m_Serial == null) return;
            if (m_Serial.IsOpen) m_Serial.Close();
            m_Serial.Dispose();
            m_Serial = null;
        }
        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!((SerialPort)sender).IsOpen) return;
            // A 100 ms pause gives the frame time to arrive; if a reply is split across the pause,
            // each piece replaces m_RecvCode and sets the event.
            Thread.Sleep(100);
            SerialPort comPort = (SerialPort)sender;
            if (comPort.BytesToRead == 0) return;
            m_RecvCode = new byte[comPort.BytesToRead];
            comPort.Read(m_RecvCode, 0, m_RecvCode.Length);
            m_CodeEvent.Set();
        }

        //打开/checklightness
        //每次只可以写一帧数据

        private byte[] GenCommandWithSumVerifyCode(byte[] preCmds, int nbyteCount, int fromindex, int endindex)
        {
            // Copies bytes 0 to fromindex - 2 without summing them, sums and copies the bytes up
            // to endindex - 1, then appends the sum low byte first.
            byte[] PowerCmd = new byte[nbyteCount + 2];
            short sumverifcode = 0;
            int i = 0;
            for (i = 0; i < fromindex - 1; i++)//fromIndex用for寻址就应该-1了
            {
                PowerCmd[i] = preCmds[i];
            }

            for (; i < endindex; i++)
            {
                PowerCmd[i] = preCmds[i];
                sumverifcode += preCmds[i];
            }//还有个for append commondSum

            // The cast keeps the low eight bits of the sum, and the next line takes the high eight
            // bits.
            byte sum_low = (byte)(sumverifcode << 8 >> 8);
            PowerCmd[i++] = sum_low;
            byte sum_high = (byte)(sumverifcode >> 8);
            PowerCmd[i] = sum_high;
            return PowerCmd;
        }

        private void WriteSetCode(byte[] lightnessOfchs)
        {
            // lightnessOfchs must hold at least four values, because indices 4–7 of this array are
            // read when the frame is built.
            byte[] apreLightcmd = new byte[lightnessOfchs.Length + 4];
            apreLightcmd[0] = 0x02;
            apreLightcmd[1] = 0x05;
            apreLightcmd[2] = 0x00;
            apreLightcmd[3] = 0x1F;

            for (int ii = 0; ii < lightnessOfchs.Length; ii++)
                apreLightcmd[4 + ii] = lightnessOfchs[ii];

            // Worked example: values {0,0,0,255} sum to 0x1F+255 = 286 = 0x011E, so the frame sent
            // is 02 05 00 1F 00 00 00 FF 1E 01.
            byte[] PowerCmd = GenCommandWithSumVerifyCode(apreLightcmd, 8, 4, 8);

            m_Serial.Write(PowerCmd, 0, PowerCmd.Length);
        }

        public bool SetbakclightNess(byte[] lightnessOfchs)
        {
            try
            {
                // Discards before and after a 50 ms pause so that bytes left over from an earlier
                // exchange are gone before this command is written.
                m_Serial.DiscardInBuffer();
                m_Serial.DiscardOutBuffer();
                Thread.Sleep(50);
                m_Serial.DiscardInBuffer();
                m_Serial.DiscardOutBuffer();
                m_CodeEvent.Reset();
                WriteSetCode(lightnessOfchs);
                // Waits at most 3 s for a reply; a timeout returns false.
                if (!m_CodeEvent.WaitOne(3000))
                    return false;
                // Success depends only on the second reply byte being 0x06.
                return (m_RecvCode[1] == 0x06);
            }
            catch (Exception e)
            {
                throw new Exception("设置环形光异常：", e);
            }
        }

        private void WriteReadCode()//用于查询环形光亮度数据
        {
            // Fixed query frame, written without a checksum step.
            byte[] preCmds = new byte[6] { 0x02, 0x01, 0x00, 0x20, 0x20, 0x00 };
            m_Serial.Write(preCmds, 0, preCmds.Length);
        }

        public int[] GetCirclelightNess()
        {
            try
            {
                m_Serial.DiscardInBuffer();
                m_Serial.DiscardOutBuffer();
                Thread.Sleep(50);
                m_Serial.DiscardInBuffer();
                m_Serial.DiscardOutBuffer();
                m_CodeEvent.Reset();
                WriteReadCode();
                // A timeout is not an error here; bAnswered only decides whether the reply is
                // parsed below.
                bool bAnswered = m_CodeEvent.WaitOne(3000);
                // Four zeros are returned when no reply arrives or the reply has fewer than eight
                // bytes.
                int[] iresult= new int[4];
                if (bAnswered && m_RecvCode.Length > 7)
                {
                    // Bytes 4–7 map to the four result slots in order, so a reply 02 06 00 00 0A
                    // 14 1E 28 yields {10,20,30,40}.
                    iresult[0] = m_RecvCode[4] & 0xFF;//按位与运算为了将输出数据转换为正整数
                    iresult[1] = m_RecvCode[5] & 0xFF;
                    iresult[2] = m_RecvCode[6] & 0xFF;
                    iresult[3] = m_RecvCode[7] & 0xFF;
                }
                return iresult;
            }
            catch (Exception e)
            {
                throw new Exception("获取背光异常：", e);
            }
        }
    }
}
