/*
 * Runs a server that accepts remote points, keeps per-point connection info and hands network
 * events to the application on a separate worker thread. The network server calls ServerNetEvent,
 * which updates m_dicIPU on connect and disconnect and enqueues a NetRecvMsg. ProcessRecvPack
 * threads drain the queue in arrival order and call the callback given to StartServer. m_dicIPU
 * and the queue each use their own lock, and sends are serialized through objSendLock.
 */
using System.Collections.Generic;
using System.Threading;

namespace NORNERIO.Hardware
{
    /// <summary>
    /// Per-point state kept in m_dicIPU under the point's name; ConnectNum counts connects minus
    /// disconnects while the entry exists.
    /// </summary>
    public class IPUInfo
    {
        public string PointName = "";

        public int TaskNum = 0;
        public int TaskCount = 0;

        public int ConnectNum = 0;
        public bool Connected = false;

        public int SendNum = 0;
    }

    /// <summary>
    /// One queued event: the sending point, the event type and the parameters, passed unchanged to
    /// the callback.
    /// </summary>
    public class NetRecvMsg
    {
        public string sFromPoint;
        public string sEventType; // 消息事件类型
        public object[] oParam;     // 消息参数
    }

    public class NetServerOperation
    {
        static NetServerOperation m_Instance = null;
        public static NetServerOperation Instance { get { if (m_Instance == null) m_Instance = new NetServerOperation(); return m_Instance; } }

        public string RecipeName { get; set; } = "";
        NetUtil.CxNetServer m_netServer = new NetUtil.CxNetServer();

        Dictionary<string, IPUInfo> m_dicIPU = new Dictionary<string, IPUInfo>();

        OnClientEventDelegate m_clientEvent = null;

        object objSendLock = new object();

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="iServicePort"></param>
        /// <param name="clientEvent"></param>
        public void StartServer(int iServicePort, OnClientEventDelegate clientEvent)
        {
            // The callback must be set before the server can raise events, because the worker
            // thread calls it without a null check.
            m_clientEvent = clientEvent;
            m_netServer.StartServer("IPUNetServer", iServicePort, this.ServerNetEvent);
            // One worker thread keeps callbacks in the order events were queued.
            this.InitRecvProcessThread(1);
        }
        public void Stop()
        {
            m_netServer.StopServer();
            // The server is stopped first, then the workers are told to exit; this does not wait
            // for them to finish.
            this.FreeRecvProcessThread();
        }

        List<Thread> m_lsProcessRecvThread = null;
        /// <summary>
        /// Volatile, so workers see the stop request without taking a lock.
        /// </summary>
        volatile bool m_bProcessRecvRun = true;

        /// <summary>
        /// A Set while no worker is waiting stays pending, so a worker that finishes draining just
        /// after a push wakes once more and finds the new message.
        /// </summary>
        AutoResetEvent m_evtProcessRecv = new AutoResetEvent(false);
        Queue<NetRecvMsg> m_qProcessRecv = new Queue<NetRecvMsg>();
        public void InitRecvProcessThread(int iInspectChipThreadNum = 1)
        {
            // Does nothing when threads already exist. Threads keep the default foreground
            // setting, so they keep the process alive until FreeRecvProcessThread lets them exit.
            // Each thread receives its index as the start parameter.
            if (m_lsProcessRecvThread == null)
            {
                m_lsProcessRecvThread = new List<Thread>();
                m_bProcessRecvRun = true;

                Thread thd;
                for (int i = 0; i < iInspectChipThreadNum; i++)
                {
                    thd = new Thread(ProcessRecvPack);
                    thd.Start(i);
                    m_lsProcessRecvThread.Add(thd);
                }
            }
        }
        public void FreeRecvProcessThread()
        {
            if (m_lsProcessRecvThread != null)
            {
                // Clears the run flag, then sets the event once plus once per thread, pausing 1 ms
                // between sets so each waiting worker can consume one signal and see the flag.
                // Messages queued after a worker's last drain stay queued until threads are
                // started again.
                m_bProcessRecvRun = false;
                m_evtProcessRecv.Set();

                for (int i = 0; i < m_lsProcessRecvThread.Count; i++)
                {
                    m_evtProcessRecv.Set();
                    Thread.Sleep(1);
                }

                m_lsProcessRecvThread = null;
            }
        }
        public void PushNetRecvMsg(string sFromPoint, string sEventType, params object[] aEventParam)
        {
            NetRecvMsg msg = new NetRecvMsg();
            msg.sFromPoint = sFromPoint;
            msg.sEventType = sEventType;
            // Called with no extra arguments, params yields an empty array, not null.
            msg.oParam = aEventParam; //aEventParam是 object[]
            lock (m_qProcessRecv)
            {
                m_qProcessRecv.Enqueue(msg);
            }
            m_evtProcessRecv.Set();
        }

        public void ProcessRecvPack(object param)
        {
            int i = (int)param;

            // The worker drains every queued message before waiting, so a burst of pushes that
            // leaves the event set only once is still fully handled. The callback runs outside the
            // queue lock, so a slow callback does not block ServerNetEvent from enqueuing.
            while (m_bProcessRecvRun)
            {
                while (true)
                {
                    NetRecvMsg msg = null;

                    lock (m_qProcessRecv)
                    {
                        if (m_qProcessRecv.Count > 0)
                            msg = m_qProcessRecv.Dequeue();
                    }

                    if (msg == null)
                        break;

                    m_clientEvent(msg.sFromPoint, msg.sEventType, msg.oParam);

                }
                m_evtProcessRecv.WaitOne();
            }
        }
        public void SendString(string sCommandName, string strToSend)
        {
            List<KeyValuePair<string, IPUInfo>> lstIPU;
            lock (m_dicIPU) lstIPU = new List<KeyValuePair<string, IPUInfo>>(m_dicIPU);//连接/断开会改动字典：发送时遍历副本
            // Sends only to points marked Connected, one at a time under objSendLock.
            foreach (KeyValuePair<string, IPUInfo> kv in lstIPU)
            {
                lock (objSendLock)
                {
                    IPUInfo info = kv.Value;
                    if (info.Connected) m_netServer.SendString(kv.Key, sCommandName, strToSend);

                }
            }
        }

        /// <summary>
        /// Unlike SendString, this sends to every entry in the copy without checking Connected.
        /// </summary>
        public void SendBuffer(string sCommandName, byte[] ms)
        {
            List<KeyValuePair<string, IPUInfo>> lstIPU;
            lock (m_dicIPU) lstIPU = new List<KeyValuePair<string, IPUInfo>>(m_dicIPU);
            foreach (KeyValuePair<string, IPUInfo> kv in lstIPU)
            {
                lock (objSendLock)
                {
                    m_netServer.SendBuffer(kv.Key, sCommandName, ms);
                }
            }
        }

        /// <summary>
        /// Start and stop events are accepted and ignored; every event returns true.
        /// </summary>
        public bool ServerNetEvent(string sFromPoint, string sEventType, params object[] aEventParam)
        {
            //“NET_STARTSERVER”
            //“NET_STOPSERVER”
            //“NET_CONNECTED”
            //“NET_DISCONNECTED”
            //“NET_RECEIVED”
            if (sEventType == "NET_STARTSERVER")
            {

            }
            else if (sEventType == "NET_STOPSERVER")
            {

            }
            else if (sEventType == "NET_CONNECTED")
            {
                lock (m_dicIPU)
                {
                    IPUInfo info = new IPUInfo();
                    // A point already present keeps its info and its ConnectNum rises by one; a
                    // new point starts at 1.
                    if (m_dicIPU.ContainsKey(sFromPoint)) info = m_dicIPU[sFromPoint];
                    else m_dicIPU.Add(sFromPoint, info);

                    info.ConnectNum = info.ConnectNum + 1;
                    info.PointName = sFromPoint;
                    info.Connected = true;
                    CyretixLib.CyretixLog.Instance.WriteLog(string.Format("ICW-Agent connected:{0}\r\n", sFromPoint));
                }
                this.PushNetRecvMsg(sFromPoint, sEventType, aEventParam);
            }
            else if (sEventType == "NET_DISCONNECTED")
            {
                // A disconnect from an unknown point changes nothing and queues nothing. A known
                // point is marked, decremented and removed, so its next connect starts a fresh
                // entry with ConnectNum 1. The queued disconnect message carries an empty
                // parameter array.
                IPUInfo info = null;
                lock (m_dicIPU)
                {
                    if (m_dicIPU.ContainsKey(sFromPoint))
                    {
                        info = m_dicIPU[sFromPoint];
                        info.ConnectNum = info.ConnectNum - 1;
                        info.Connected = false;
                        if (m_dicIPU.ContainsKey(sFromPoint)) m_dicIPU.Remove(sFromPoint);
                    }
                }
                if (info != null)
                    this.PushNetRecvMsg(sFromPoint, sEventType);
            }
            else if (sEventType == "NET_RECEIVED")
            {
                this.PushNetRecvMsg(sFromPoint, sEventType, aEventParam);
            }


            return true;

        }

    }
}
