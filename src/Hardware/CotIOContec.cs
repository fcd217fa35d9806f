/*
 * Gives the rest of the program one entry point for digital IO, whether the IO board is driven in
 * this process or through a WCF service. InitIOContec records the choice in bNetIO, and every read
 * and write method then forwards either to IOContec.Instance or to the m_netIOContec channel
 * created from the "NetIOContec" endpoint configuration. In network mode a reconnect thread probes
 * the channel every 2 s and rebuilds the factory and channel after a failed call, replacing the
 * public fields the forwarding methods read. Network failures become fallback results (-1, false
 * or an empty list), while local-mode calls let exceptions reach the caller. Free stops the thread
 * and closes whichever side was opened, so InitIOContec can be called again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ServiceModel;
using TalvoVia.ServiceNetIOContec;

namespace NORNERIO.Hardware
{
    //Recipe Param====================================
    //XML file:====
    //Industry.ICW/TalvoVia.config;
    //IO Define:====
    //Industry.ICW/XmlConfig/IOContec/TalvoVia.xml
    //================================================
    public class CotIOContec
    {
        //单例模式
        public static CotIOContec Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new CotIOContec();
                return mInstance;
            }
        }
        private static CotIOContec mInstance = null;

        //对象成员区
        public bool bInit = false;
        /// <summary>
        /// Set by InitIOContec and read by every forwarding method; until then it is false, so
        /// calls go to the local IOContec.
        /// </summary>
        private bool bNetIO = false;

        //use net service IO
        public ChannelFactory<INetIOContec> factory = null;
        /// <summary>
        /// Reassigned by the reconnect thread, so each forwarding call uses whichever channel is
        /// current when it runs.
        /// </summary>
        public INetIOContec m_netIOContec = null;
        /// <summary>
        /// Created only when no thread exists; Free nulls it so that the next network-mode
        /// InitIOContec starts a new thread.
        /// </summary>
        private Thread mReconnectThread = null;

        //断线重连机制
        static void ReConnectThread()
        {
            // Loops until Free aborts it, probing once and then sleeping 2 s on each pass.
            while (true)
            {
                try
                {
                    // Test is used only to see whether the channel still answers; its result is
                    // ignored.
                    Instance.m_netIOContec.Test();
                }
                catch
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine("ICW-Err: m_netIOContec.Test 失败！");
                        // bInit is cleared first so readers see the link as down while it is
                        // rebuilt, and it becomes true again only if the new channel's Open
                        // returns true.
                        Instance.bInit = false;
                        Instance.factory.Abort();                                 // 放弃出错的通道(随其工厂一起)
                        // Rebuilt from the same endpoint configuration name that InitIOContec
                        // uses.
                        Instance.factory = new ChannelFactory<INetIOContec>("NetIOContec");
                        Instance.m_netIOContec = Instance.factory.CreateChannel();
                        // If this rebuild throws, the empty catch below swallows it and the next
                        // pass, 2 s later, tries again.
                        Instance.bInit = Instance.m_netIOContec.Open();
                    }
                    catch
                    {
                    }
                }
                Thread.Sleep(2000);
            }
        }
        //构造与析构
        private CotIOContec()
        {
        }
        ~CotIOContec()
        {
        }
        //对象方法区
        public void InitIOContec(bool bUseNetIO)
        {
            try
            {
                // The mode is recorded before opening, so later calls are routed by it even when
                // opening throws.
                bNetIO = bUseNetIO;
                if (bUseNetIO)
                {
                    // The endpoint named "NetIOContec" is read from the application configuration.
                    factory = new ChannelFactory<INetIOContec>("NetIOContec");
                    m_netIOContec = factory.CreateChannel();
                    bInit = m_netIOContec.Open();
                    // A second network-mode InitIOContec without Free keeps the thread already
                    // running.
                    if (mReconnectThread == null)
                    {
                        mReconnectThread = new Thread(ReConnectThread);
                        mReconnectThread.Start();
                    }
                }
                else
                {
                    // Local mode starts no reconnect thread and takes its open state from
                    // IOContec.
                    bInit = IOContec.Instance.Open();
                }
            }
            catch (Exception e)
            {
            	throw e;
            }
        }

        public void Free()
        {
            try
            {
                // Uses the mode stored by InitIOContec to decide which side to close.
                if (bNetIO)
                {
                    if (mReconnectThread != null)
                        mReconnectThread.Abort();
                    mReconnectThread = null;                             // 再次InitIOContec时重启重连线程
                    bInit = false;
                    // Errors here are swallowed by the empty catch below, so Free never throws.
                    m_netIOContec.Close();
                }
                else
                {
                    IOContec.Instance.Close();
                    bInit = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// In local mode exceptions from IOContec reach the caller, while in network mode any
        /// failure returns -1.
        /// </summary>
        public int ReadDIO(string sIOName)
        {
            if (!bNetIO)
                return IOContec.Instance.ReadDIO(sIOName);
            else
            {
                try
                {
                    return m_netIOContec.ReadDIO(sIOName);
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Same routing as ReadDIO, and a network failure returns -1.
        /// </summary>
        public int ReadOutDIO(string sIOName)
        {
            if (!bNetIO)
                return IOContec.Instance.ReadOutDIO(sIOName);
            else
            {
                try
                {
                    return m_netIOContec.ReadOutDIO(sIOName);
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Same routing by enum name, and a network failure returns -1.
        /// </summary>
        public int ReadDIOByEnumName(EnumIOList enumPort)
        {
            if (!bNetIO)
                return IOContec.Instance.ReadDIOByEnumName(enumPort);
            else
            {
                try
                {
                    return m_netIOContec.ReadDIOByEnumName(enumPort);
                }
                catch (Exception e)
                {
                    string msg = e.Message;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Callers such as CowAligner treat a return of 0 as success, so the -1 from a network
        /// failure counts as a failed write.
        /// </summary>
        public int WriteDIO(string sIOName, bool bSwitchOn)
        {
            if (!bNetIO)
                return IOContec.Instance.WriteDIO(sIOName, bSwitchOn);
            else
            {
                try
                {
                    return m_netIOContec.WriteDIO(sIOName, bSwitchOn);
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Network failures return -1, the same value as other failed writes.
        /// </summary>
        public int WriteDIOByEnumName(EnumIOList enumPort, bool bSwitchOn)
        {
            if (!bNetIO)
                return IOContec.Instance.WriteDIOByEnumName(enumPort, bSwitchOn);
            else
            {
                try
                {
                    return m_netIOContec.WriteDIOByEnumName(enumPort, bSwitchOn);
                }
                catch(Exception e)
                {
                    string msg = e.Message;
                    return -1;
                }
            }
        }

        /// <summary>
        /// A network failure reports false, the same value as the wait timing out.
        /// </summary>
        public bool WaitIOStatusByEnumName(EnumIOList enumPort, bool bSwitchOn, int iTimeout = 3000)
        {
            if (!bNetIO)
                return IOContec.Instance.WaitIOStatusByEnumName(enumPort, bSwitchOn, iTimeout);
            else
            {
                try
                {
                    return m_netIOContec.WaitIOStatusByEnumName(enumPort, bSwitchOn, iTimeout);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Results are copied into a new list; a network failure returns an empty list instead of
        /// throwing.
        /// </summary>
        public List<bool> ReadAllDoor()
        {
            if (!bNetIO)
                return new List<bool>(IOContec.Instance.ReadAllDoor());
            else
            {
                try
                {
                    return new List<bool>(m_netIOContec.ReadAllDoor());
                }
                catch (Exception e)
                {
                    string msg = e.Message;
                    return new List<bool>();
                }
            }
        }

        /// <summary>
        /// A network failure yields an empty list, like the other list readers.
        /// </summary>
        public List<Tuple<bool, bool, bool, bool>> ReadAllCassette()
        {
            if (!bNetIO)
                return new List<Tuple<bool, bool, bool, bool>>(IOContec.Instance.ReadAllCassette());
            else
            {
                try
                {
                    return new List<Tuple<bool, bool, bool, bool>>(m_netIOContec.ReadAllCassette());
                }
                catch
                {
                    return new List<Tuple<bool, bool, bool, bool>>();
                }
            }
        }

        /// <summary>
        /// iWaferSize is passed through unchanged to either backend.
        /// </summary>
        public List<bool> ReadAllCassetteExist(int iWaferSize)
        {
            if (!bNetIO)
                return new List<bool>(IOContec.Instance.ReadAllCassetteExist(iWaferSize));
            else
            {
                try
                {
                    return new List<bool>(m_netIOContec.ReadAllCassetteExist(iWaferSize));
                }
                catch (Exception e)
                {
                    string msg = e.Message;
                    return new List<bool>();
                }
            }
        }

        /// <summary>
        /// iWaferSize is passed through unchanged, and a network failure returns an empty list.
        /// </summary>
        public List<bool> ReadAllCassetteOver(int iWaferSize)
        {
            if (!bNetIO)
                return new List<bool>(IOContec.Instance.ReadAllCassetteOver(iWaferSize));
            else
            {
                try
                {
                    return new List<bool>(m_netIOContec.ReadAllCassetteOver(iWaferSize));
                }
                catch
                {
                    return new List<bool>();
                }
            }
        }

        /// <summary>
        /// A network failure returns an empty list.
        /// </summary>
        public List<Tuple<string, bool>> ReadAllPortIn()
        {
            if (!bNetIO)
                return new List<Tuple<string, bool>>(IOContec.Instance.ReadAllPortIn());
            else
            {
                try
                {
                    return new List<Tuple<string, bool>>(m_netIOContec.ReadAllPortIn());
                }
                catch
                {
                    return new List<Tuple<string, bool>>();
                }
            }
        }

        /// <summary>
        /// A network failure returns an empty list of names.
        /// </summary>
        public List<string> GetAllPortOutName()
        {
            if (!bNetIO)
                return new List<string>(IOContec.Instance.GetAllPortOutName());
            else
            {
                try
                {
                    return new List<string>(m_netIOContec.GetAllPortOutName());
                }
                catch
                {
                    return new List<string>();
                }
            }
        }

    }
}
