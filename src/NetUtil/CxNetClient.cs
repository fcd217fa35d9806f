/*
 * TCP client that keeps one connection at a time and leaves receiving and framing to
 * CxNetConnection. Connect first closes any earlier connection, then connects synchronously. It
 * wires the connection's receive and disconnect callbacks to the caller's delegate as NET_RECEIVED
 * (command, data) and NET_DISCONNECTED. NET_CONNECTED is raised before Start, so it comes before
 * any receive event. Sends go through the current connection and return false when there is none.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace NetUtil
{
    /// <summary>客户端事件：NET_CONNECTED, NET_DISCONNECTED, NET_RECEIVED(命令名, byte[])</summary>
    public delegate bool OnNetClientEventDelegate(CxNetClient netClient, string sEventType, params object[] aEventParam);

    /// <summary>
    /// TCP客户端：连接服务器，按命令名收发数据
    /// </summary>
    public class CxNetClient
    {
        private CxNetConnection m_conn = null;
        private OnNetClientEventDelegate m_netEvent = null;

        public string RemotePoint { get; private set; } = "";

        public bool Connect(string sIP, int nPort, OnNetClientEventDelegate netEvent)
        {
            Disconnect();                                   // 再次连接前关闭旧连接
            TcpClient tcp = new TcpClient();
            try
            {
                tcp.Connect(sIP, nPort);
            }
            catch (SocketException)
            {
                tcp.Close();
                return false;
            }
            m_netEvent = netEvent;
            // The callbacks read m_netEvent when they run, not when they are created.
            CxNetConnection conn = new CxNetConnection(tcp,
                (sCommand, data) => m_netEvent(this, "NET_RECEIVED", sCommand, data),
                () => m_netEvent(this, "NET_DISCONNECTED"));
            m_conn = conn;
            RemotePoint = conn.RemotePoint;
            m_netEvent(this, "NET_CONNECTED");
            conn.Start();
            return true;
        }

        public void Disconnect()
        {
            if (m_conn != null) m_conn.Close();
        }

        public bool SendString(string sCommandName, string strToSend)
        {
            return SendBuffer(sCommandName, Encoding.UTF8.GetBytes(strToSend));
        }

        public bool SendBuffer(string sCommandName, byte[] ms)
        {
            // Copied to a local so the null check and the Send call use the same connection even
            // if Connect replaces m_conn meanwhile.
            CxNetConnection conn = m_conn;
            return conn != null && conn.Send(sCommandName, ms);
        }
    }
}
