/*
 * Fetches a code string from a reader, either over TCP (ReaderDlcodeFromNet) or over a serial port
 * (ReaderDlcodeFromCom). Both use the same exchange: ReadCode clears the last result, sends a
 * one-byte trigger and waits up to 3 s on an event. A receiver fills m_RecvCode and signals
 * m_CodeEvent when a reply arrives; this is the state both sides share. The receiver is a
 * background thread for TCP and the DataReceived handler for serial, and ReadCode returns an empty
 * string if no reply comes.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NORNERIO.Hardware
{
    public class ReaderDlcodeFromNet
    {
        /// <summary>
        /// 类单例
        /// </summary>
        public static ReaderDlcodeFromNet Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new ReaderDlcodeFromNet();
                return mInstance;
            }
        }
        /// <summary>
        /// Returns true at once if already connected. Otherwise it replaces the socket, connects
        /// asynchronously with a 5 s limit and, on success, starts the receive thread. Any
        /// exception, such as an unparsable IP, yields false.
        /// </summary>
        public bool Open(string sIP, int iPort)
        {
            if (clientSocket.Connected)
                return true;
            try
            {
                clientSocket.Close();                                   // 未连上的旧套接字
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                System.Net.IPAddress ipaddr = System.Net.IPAddress.Parse(sIP);
                System.Net.IPEndPoint clipep = new System.Net.IPEndPoint(ipaddr, iPort);
                // Create the callback event  
                connectDone.Reset();
                // The socket itself is passed as the state object so ConnectCallback can complete
                // the connect.
                clientSocket.BeginConnect(clipep, new AsyncCallback(ConnectCallback), clientSocket);
                // Wait for the connection to complete  
                connectDone.WaitOne(5000, false);
                // The wait may end on timeout, so the Connected flag, not the wait result, decides
                // success.
                if (clientSocket.Connected)
                {
                    threadClient = new Thread(new ParameterizedThreadStart(Receive));
                    threadClient.IsBackground = true;
                    threadClient.Start(clientSocket);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(@"ICW-Err :" + ex.Message + ex.StackTrace + ex.Source + "--Err!\r\n");
                return false;
            }
        }
        public void Close()
        {
            // Stops the receive thread before the socket is closed.
            if (threadClient != null)
                threadClient.Abort();

            clientSocket.Close();
        }
        /// <summary>
        /// connectDone is set even when EndConnect throws, so Open's wait ends as soon as the
        /// attempt resolves rather than after the full 5 s.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;
                // Complete the connection.  
                client.EndConnect(ar);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Signal that the connection has been made.  
                connectDone.Set();
            }
        }
        /// <summary>
        /// Runs on the background thread; each reply overwrites m_RecvCode and wakes ReadCode. The
        /// thread exits when Receive throws or returns 0.
        /// </summary>
        private void Receive(object obj)
        {
            Socket worksocket = obj as Socket;            
            while (true)
            {
                byte[] buffer = new byte[1024 * 1024];
                int receiveLength;
                try
                {
                    receiveLength = worksocket.Receive(buffer);
                }
                catch (Exception)
                {
                    return;
                }
                if (receiveLength > 0)
                {
                    // The last two bytes of each received chunk are cut off before UTF-8 decoding,
                    // so a 10-byte chunk yields 8 bytes of text.
                    m_RecvCode = Encoding.UTF8.GetString(buffer, 0, receiveLength - 2);
                    m_CodeEvent.Set();
                }
                else
                    return;//连接已关闭
            }
        }
        public string ReadCode()
        {
            // m_CodeEvent starts signalled and can hold a signal from an earlier reply. Without
            // this Reset, WaitOne could return before the reply to this trigger arrives.
            m_RecvCode = "";
            m_CodeEvent.Reset();

            byte[] trigger = new byte[] { 0x54 };
            // If not connected, nothing is sent and the empty string is returned without waiting.
            if (clientSocket.Connected)
            {
                clientSocket.Send(trigger);

                m_CodeEvent.WaitOne(3000);
            }
            // This is empty on timeout; a late reply can still overwrite m_RecvCode afterwards.
            return m_RecvCode;
        }

        Socket clientSocket = new Socket(
            AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        Thread threadClient = null;
        AutoResetEvent m_CodeEvent = new AutoResetEvent(true);
        string m_RecvCode = "";
        private ManualResetEvent connectDone = new ManualResetEvent(false);
        //构造函数
        public ReaderDlcodeFromNet()
        {

        }
        private static ReaderDlcodeFromNet mInstance = null;

    }
    public class ReaderDlcodeFromCom
    {
        /// <summary>
        /// 类单例
        /// </summary>
        public static ReaderDlcodeFromCom Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new ReaderDlcodeFromCom();
                return mInstance;
            }
        }
        /// <summary>
        /// Returns true if a port object already exists, even one for another port name. Otherwise
        /// it sets up 8 data bits, no parity, one stop bit, 3 s timeouts and 1 KB buffers, and
        /// attaches SerialDataReceived before opening.
        /// </summary>
        public bool Open(string sPort, int BautRate)
        {
            if (m_Serial != null)
                return true;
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
                m_Serial.DataReceived += SerialDataReceived;
                m_Serial.Open();
                return true;
            }
            catch
            {
                // On failure the half-built port is discarded, so the next Open starts fresh.
                m_Serial.Close();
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
            // Clearing m_Serial lets a later Open create a new port.
            m_Serial = null;
        }
        /// <summary>
        /// ReadLine waits up to ReadTimeout for a full line. On timeout the handler returns without
        /// signalling, so ReadCode times out as well.
        /// </summary>
        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serial = (SerialPort)sender;
            try
            {
                m_RecvCode = serial.ReadLine();
            }
            catch (TimeoutException)
            {
                return;//超时内没收到行尾
            }
            m_CodeEvent.Set();
        }
        /// <summary>
        /// Open must have succeeded first, since the trigger is written through m_Serial directly.
        /// </summary>
        public string ReadCode()
        {
            m_RecvCode = "";
            m_CodeEvent.Reset();
            byte[] trigger = new byte[] { 0x54 };

            m_Serial.Write(trigger, 0, 1);

            m_CodeEvent.WaitOne(3000);
            return m_RecvCode;
        }
        SerialPort m_Serial = null;
        string m_ComPort = "COM12";
        AutoResetEvent m_CodeEvent = new AutoResetEvent(true);
        string m_RecvCode = "";
        //构造函数
        public ReaderDlcodeFromCom()
        {

        }
        private static ReaderDlcodeFromCom mInstance = null;

    }

}
