/*
 * Talks to a light controller over TCP. Open connects with a 3 s limit and starts a background
 * thread that receives data, stores each chunk as text in m_RecvCode and signals m_CodeEvent.
 * WriteCode sends without waiting, while WriteAndReadCode clears the last reply, sends, and waits
 * up to 3 s for the receive thread to fill it. Open calls Close first, so reconnecting replaces
 * both the socket and the thread.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using CyretixLib;

namespace NORNERIO.Hardware
{
    //Recipe Param====================================
    //同轴光通过TCPIP发送指定格式命令进行开关
    //XML file: Industry.ICW/TalvoVia.config
    //IO Define: /
    //===============================================
    public class RGBLight
    {
        //单例模式
        public static RGBLight Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new RGBLight();
                return mInstance;
            }
        }
        private static RGBLight mInstance = null;
        //对象成员区
        private Socket clientSocket = null;
        private Thread threadClient = null;

        private AutoResetEvent m_CodeEvent = new AutoResetEvent(true);
        private string m_RecvCode = "";

        //构造与析构
        public RGBLight()
        {
        }
        /// <summary>
        /// 打开 背光
        /// </summary>
        /// <param name="sIP"></param>
        /// <param name="iPort"></param>
        /// <returns></returns>
        public bool Open(string sIP, int iPort)
        {
            try
            {
                Close();                                                // 先关掉旧连接与接收线程
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPAddress ip = IPAddress.Parse(sIP);
                IPEndPoint point = new IPEndPoint(ip, iPort);

                // Reset before BeginConnect so the wait below ends only on this attempt's callback
                // or after 3 s.
                connectDone.Reset();
                clientSocket.BeginConnect(point, new AsyncCallback(ConnectCallback), clientSocket);
                connectDone.WaitOne(3000, false);

                // After a failed or timed-out connect, Connected is false and Open returns false
                // without starting a thread.
                if (clientSocket.Connected)
                {
                    threadClient = new Thread(Receive);
                    threadClient.IsBackground = true;
                    threadClient.Start(clientSocket);//连接成功就开启线程循环接受服务器端消息
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                throw new Exception("同轴光异常：", e);
            }
        }
        /// <summary>
        /// 关闭 背光
        /// </summary>
        /// <returns></returns>
        public void Close()
        {
            if (threadClient != null) threadClient.Abort();
            if (clientSocket != null) clientSocket.Close();
        }

        private ManualResetEvent connectDone =
          new ManualResetEvent(false);

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Set in finally, so a failed connect wakes Open at once instead of after the full
                // 3 s.
                connectDone.Set();
            }
        }

        private void Receive(object obj)//循环服务器端是否有数据发送过来
        {
            Socket Sock = obj as Socket;//类型转换等于强制类型转换
            while (true)
            {
                // A new 1 MB buffer is allocated on every pass.
                byte[] buffer = new byte[1024 * 1024];//数据放在该缓冲区中
                int received;
                try
                {
                    received = Sock.Receive(buffer);//接收到数据报错误就退出了//同时获得接受数据大小
                }
                catch (Exception)
                {
                    return;
                }
                if (received <= 0)
                {
                    return;//连接已关闭
                }
                // Drops the last two bytes of each chunk; each chunk replaces the previous text,
                // so a reply split across several receives keeps only its last part.
                m_RecvCode = Encoding.UTF8.GetString(buffer, 0, received - 2);
                m_CodeEvent.Set();
            }
        }
        public void WriteCode(byte[] aCmd)
        {
            if (clientSocket.Connected)
            {
                clientSocket.Send(aCmd);
            }                     
        }
        public string WriteAndReadCode(byte[] aCmd)
        {
            // Cleared first, so an empty string is returned on timeout or when the socket is not
            // connected.
            m_RecvCode = "";
            m_CodeEvent.Reset();
            if (clientSocket.Connected)
            {
                clientSocket.Send(aCmd);
                // The wait result is not checked; whatever m_RecvCode holds after the signal or
                // after 3 s is returned.
                m_CodeEvent.WaitOne(3000);
            }
            return m_RecvCode;
        }

    }
}
