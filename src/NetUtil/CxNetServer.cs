/*
 * Runs a TCP server on all interfaces. A background thread accepts clients and wraps each one in a
 * CxNetConnection registered under its "IP:port" text. Events reach the single delegate passed to
 * StartServer. SendString and SendBuffer look up a connection by that key and frame the data
 * through it. StopServer ends the accept loop, closes every connection and then reports the stop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetUtil
{
    /// <summary>服务端事件：NET_STARTSERVER, NET_STOPSERVER, NET_CONNECTED, NET_DISCONNECTED, NET_RECEIVED(命令名, byte[])</summary>
    public delegate bool OnNetServerEventDelegate(string sFromPoint, string sEventType, params object[] aEventParam);

    /// <summary>
    /// TCP服务端：接受多个客户端，按 "IP:端口" 区分连接，按命令名收发数据
    /// </summary>
    public class CxNetServer
    {
        private TcpListener m_listener = null;
        private OnNetServerEventDelegate m_netEvent = null;
        private string m_sName = "";
        /// <summary>
        /// Keyed by RemotePoint. A client that reconnects from another port gets a new key and does
        /// not replace its old entry.
        /// </summary>
        private readonly Dictionary<string, CxNetConnection> m_dicConn = new Dictionary<string, CxNetConnection>();

        public bool StartServer(string sName, int nPort, OnNetServerEventDelegate netEvent)
        {
            // Restarting stops any previous listener first; that NET_STOPSERVER still goes to the
            // old handler, because m_netEvent is replaced only afterwards.
            StopServer();
            m_sName = sName;
            m_netEvent = netEvent;
            TcpListener listener = new TcpListener(IPAddress.Any, nPort);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                // A port that is already in use returns false and raises no event. The name and
                // handler have already been replaced at this point.
                return false;
            }
            m_listener = listener;
            // The loop receives its own listener reference, so later changes to m_listener do not
            // affect it.
            Thread thd = new Thread(() => AcceptLoop(listener));
            thd.IsBackground = true;
            thd.Start();
            // For this event, sFromPoint carries the server name and the single parameter is the
            // port.
            m_netEvent(sName, "NET_STARTSERVER", nPort);
            return true;
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    // After Stop, AcceptTcpClient throws, and returning here is how the accept
                    // thread ends.
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                // conn is declared before it is assigned so the two callbacks can capture it. They
                // can run only after Start, when it is already set.
                CxNetConnection conn = null;
                conn = new CxNetConnection(tcp,
                    (sCommand, data) => m_netEvent(conn.RemotePoint, "NET_RECEIVED", sCommand, data),
                    () =>
                    {
                        lock (m_dicConn) m_dicConn.Remove(conn.RemotePoint);
                        m_netEvent(conn.RemotePoint, "NET_DISCONNECTED");
                    });
                // Registered and announced before Start, so the connection can be found for
                // sending, and NET_CONNECTED fires before any NET_RECEIVED from it.
                lock (m_dicConn) m_dicConn[conn.RemotePoint] = conn;
                m_netEvent(conn.RemotePoint, "NET_CONNECTED");
                conn.Start();
            }
        }

        public void StopServer()
        {
            if (m_listener == null) return;
            m_listener.Stop();
            m_listener = null;
            List<CxNetConnection> lst;
            // The copy is needed because each Close calls back into the handler above, which
            // removes the entry under this same lock. Closing while enumerating m_dicConn would
            // modify it mid-loop. Each close raises NET_DISCONNECTED before the final
            // NET_STOPSERVER.
            lock (m_dicConn) lst = new List<CxNetConnection>(m_dicConn.Values);
            foreach (CxNetConnection conn in lst) conn.Close();
            m_netEvent(m_sName, "NET_STOPSERVER");
        }

        public bool SendString(string sToPoint, string sCommandName, string strToSend)
        {
            return SendBuffer(sToPoint, sCommandName, Encoding.UTF8.GetBytes(strToSend));
        }

        public bool SendBuffer(string sToPoint, string sCommandName, byte[] ms)
        {
            CxNetConnection conn;
            lock (m_dicConn)
            {
                // An unknown point returns false without sending. The send itself runs outside the
                // lock, so a slow write does not block other lookups.
                if (!m_dicConn.TryGetValue(sToPoint, out conn)) return false;
            }
            return conn.Send(sCommandName, ms);
        }
    }
}
