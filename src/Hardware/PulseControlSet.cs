/*
 * Sends width values for channels 1 to 4 to a controller over a serial port, through a shared
 * instance or any separately constructed one. Open builds and opens the port once. WriteCode
 * writes a fixed five-byte frame. WriteAndReadCode writes that frame, waits for the DataReceived
 * handler to store the reply in m_RecvCode and signal m_CodeEvent, then checks that the reply
 * echoes the width.
 */
using System;
using System.IO.Ports;
using System.Threading;
using CyretixLib;

namespace NORNERIO.Hardware
{
    public class PulseControlSet
    {
        private SerialPort m_Serial = null;
        private string m_ComPort = "COM12";
        /// <summary>
        /// Starts signaled; WriteAndReadCode resets it before writing, so only a reply that arrives
        /// after the write releases its wait.
        /// </summary>
        private AutoResetEvent m_CodeEvent = new AutoResetEvent(true);
        private byte[] m_RecvCode;

        private static PulseControlSet mInstance = null;

        public static PulseControlSet Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new PulseControlSet();
                return mInstance;
            }
        }

        /// <summary>
        /// The constructor is public, so instances besides Instance can exist, each with its own
        /// port.
        /// </summary>
        public PulseControlSet()
        {

        }

        /// <summary>
        /// Returns true as soon as a port object exists, even if it is closed, and ignores the new
        /// arguments. On failure the port is closed, disposed and cleared, so a later call retries
        /// with a new one.
        /// </summary>
        public bool Open(string sPort, int BautRate)
        {
            if (m_Serial != null) return true;
            try
            {
                m_ComPort = sPort;

                m_Serial = new SerialPort();
                m_Serial.PortName = m_ComPort;
                m_Serial.BaudRate = BautRate;
                m_Serial.DataBits = 8;
                m_Serial.Parity = System.IO.Ports.Parity.None;
                m_Serial.StopBits = System.IO.Ports.StopBits.One;
                m_Serial.ReadTimeout = 3000;
                m_Serial.WriteTimeout = 3000;
                m_Serial.ReadBufferSize = 1024;
                m_Serial.WriteBufferSize = 1024;
                m_Serial.DataReceived += new SerialDataReceivedEventHandler(SerialDataReceived);
                m_Serial.Open();
                return true;
            }
            catch
            {
                m_Serial.Close();
                m_Serial.Dispose();
                m_Serial = null;
                return false;
            }
        }

        public void Close()
        {
            if (m_Serial == null)
                return;

            if (m_Serial.IsOpen)
                m_Serial.Close();

            m_Serial.Dispose();
            m_Serial = null;
        }


        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!((SerialPort)sender).IsOpen)
                return;
            // The 100 ms pause lets the rest of a frame arrive before all available bytes are read
            // as one reply.
            Thread.Sleep(100);

            SerialPort sp = (SerialPort)sender;
            if (sp.BytesToRead == 0)
                return;

            m_RecvCode = new byte[sp.BytesToRead];
            sp.Read(m_RecvCode, 0, m_RecvCode.Length);
            // The event is set before logging so the waiting caller can proceed. Only the first
            // five bytes are logged, and shorter replies are not logged at all.
            m_CodeEvent.Set();
            if (m_RecvCode.Length < 5)
                return;
            string strLog = String.Format("{0},{1},{2},{3},{4}\n", m_RecvCode[0].ToString("X2"), m_RecvCode[1].ToString("X2"), m_RecvCode[2].ToString("X2"),
                m_RecvCode[3].ToString("X2"), m_RecvCode[4].ToString("X2"));
            CyretixLog.Instance.WriteLog(strLog);
        }

        /// <summary>
        /// The frame is 0x0A, a channel byte, the width as high then low byte, and 0x0D; channels
        /// other than 2 to 4 use the channel-1 byte. Only the low 16 bits of actWidth are sent,
        /// e.g. 250 becomes 00 FA. Throws if Open has not created the port.
        /// </summary>
        public void WriteCode(int chinnel, int actWidth)
        {
            byte[] command = new byte[5];

            command[0] = 0x0A;
            switch (chinnel)
            {
                case 1:
                    command[1] = 0xD1;
                    break;
                case 2:
                    command[1] = 0xD2;
                    break;
                case 3:
                    command[1] = 0xD3;
                    break;
                case 4:
                    command[1] = 0xD4;
                    break;
                default:
                    command[1] = 0xD1;
                    break;
            }

            command[2] = (byte)(actWidth >> 8 & 0xFF);
            command[3] = (byte)(actWidth & 0xFF);
            command[4] = 0x0D;

            string strLog = String.Format("{0} {1} {2} {3} {4}", command[0].ToString("X2"), command[1].ToString("X2"), command[2].ToString("X2"),
                 command[3].ToString("X2"), command[4].ToString("X2"));
            CyretixLog.Instance.WriteLog(strLog);
            m_Serial.Write(command, 0, 5);
        }

        public bool WriteAndReadCode(int chinnel, int puslewidth_us)
        {
            m_Serial.DiscardInBuffer();
            m_Serial.DiscardOutBuffer();
            Thread.Sleep(100);
            // The microsecond width is scaled by 2.5 and truncated: 100 gives 250, and 3 gives 7.
            int pulseWidth = (int)(puslewidth_us * 2.5);
            m_CodeEvent.Reset();
            WriteCode(chinnel, pulseWidth);
            if (!m_CodeEvent.WaitOne(2000))
                return false;
            // Succeeds only for a five-byte reply whose bytes 2 and 3, read big-endian, equal the
            // sent width; e.g. 00 FA matches 250. A scaled width above 65535 cannot match, because
            // only 16 bits are sent.
            if (m_RecvCode != null && m_RecvCode.Length == 5)
            {
                int high = m_RecvCode[2] << 8;
                int actWidth = high + m_RecvCode[3];
                if (actWidth == pulseWidth)
                    return true;
                else
                    return false;
            }
            else
                return false;

        }

    }
}
