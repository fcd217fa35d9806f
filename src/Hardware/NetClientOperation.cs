/*
 * Keeps one network client connected to a fixed server endpoint and relays its events to a single
 * callback. InitNetOperation stores the endpoint and callback and must run before NetConnect.
 * NetConnect's timer tries to connect after 10 ms and then every second while the status is
 * neither Connecting nor Connected. ServerNetEvent, called back by the client, updates the status
 * and forwards each event; a disconnect sets Disconnected so the next tick reconnects. The send
 * methods return false without sending unless the status is Connected.
 */
using System;
using System.Text;
using System.Threading;
using System.Timers;

namespace NORNERIO.Hardware
{
    public class NetClientOperation
    {
        static NetClientOperation m_Instance = null;
        /// <summary>
        /// Static, so it holds the callback from the most recent InitNetOperation call.
        /// </summary>
        static OnClientEventDelegate m_clientEvent = null;

        public static NetClientOperation Instance
        { get { if (m_Instance == null) m_Instance = new NetClientOperation(); return m_Instance; } }

        public ConnectStatus m_NetConnectStatus {
            get { return m_connectStatus; }
            set { m_connectStatus = value; }
        }

        ConnectStatus m_connectStatus = ConnectStatus.None;
        NetUtil.CxNetClient m_netClient = new NetUtil.CxNetClient();
        System.Threading.Timer m_timerReconnect = null;

        public void InitNetOperation(string sIP, int nPort, OnClientEventDelegate clientEvent)
        {
            sNetIP = sIP;
            nNetPort = nPort;
            // Disconnected lets the first timer tick attempt a connection.
            this.m_NetConnectStatus = ConnectStatus.Disconnected;
            m_clientEvent = clientEvent;
        }
        string sNetIP;
        int nNetPort;
        /// <summary>
        /// Ticks return at once while Connecting or Connected. A failed or throwing Connect resets
        /// the status to None so the next tick tries again. Exceptions are logged here instead of
        /// reaching the timer thread.
        /// </summary>
        public void timerReconnect_TimerCallback(object state)
        {
            try
            {
                if (m_connectStatus == ConnectStatus.Connecting || m_connectStatus == ConnectStatus.Connected) return;
                m_connectStatus = ConnectStatus.Connecting;
                if (!m_netClient.Connect(sNetIP, nNetPort, this.ServerNetEvent))
                {
                    m_connectStatus = ConnectStatus.None;
                    return;
                }
                m_connectStatus = ConnectStatus.Connected;
            }
            catch (Exception e)
            {
                m_connectStatus = ConnectStatus.None;
                CyretixLib.CyretixLog.Instance.WriteLog(e.Message);
            }
        }
        public void NetConnect()
        {
            m_timerReconnect = new System.Threading.Timer(this.timerReconnect_TimerCallback);
            // The timer keeps firing until DisConnect stops it; once connected, each tick just
            // returns early.
            m_timerReconnect.Change(10, 1000); //10ms 后启动定时连接， 每隔1秒尝试连接一次
        }
        public void DisConnect()
        {
            // Change(-1, -1) disables the timer, so no reconnect attempts follow the disconnect.
            if (m_timerReconnect != null) m_timerReconnect.Change(-1, -1); //停止定时器
            if (m_netClient != null) m_netClient.Disconnect();
        }

        /// <summary>
        /// For connect and disconnect, the callback's third argument is the new status. For
        /// received data it is the whole parameter array, whose first element is the command name
        /// and whose second is the payload bytes. Returns true for every event type.
        /// </summary>
        public bool ServerNetEvent(NetUtil.CxNetClient netClient, string sEventType, params object[] aEventParam)
        {
            //“NET_CONNECTED”
            //“NET_DISCONNECTED”
            //“NET_RECEIVED”

            if (sEventType == "NET_CONNECTED")
            {
                m_connectStatus = ConnectStatus.Connected;

                m_clientEvent(netClient.RemotePoint, sEventType, m_connectStatus);
            }
            else if (sEventType == "NET_DISCONNECTED")
            {
                m_connectStatus = ConnectStatus.Disconnected;

                m_clientEvent(netClient.RemotePoint, sEventType, m_connectStatus);
            }
            else if (sEventType == "NET_RECEIVED")
            {
                string sCommand = (string)aEventParam[0];
                byte[] ms = (byte[])aEventParam[1];
                string str = System.Text.Encoding.UTF8.GetString(ms);

                m_clientEvent(netClient.RemotePoint, sEventType, aEventParam);
            }


            return true;
        }

        object objSendLock = new object();
        public bool SendString(string sCommandName, string strToSend)
        {
            // True only means the client was asked to send.
            if (m_connectStatus != ConnectStatus.Connected) return false;
            m_netClient.SendString(sCommandName, strToSend);
            return true;
        }
        public bool SendBuffer(string sCommandName, byte[] ms)
        {
            if (m_connectStatus != ConnectStatus.Connected) return false;
            m_netClient.SendBuffer(sCommandName, ms);
            return true;
        }

    }
}
