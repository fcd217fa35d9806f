/*
 * Controls a wafer aligner in two ways. Digital IO goes through the CotIOContec singleton for the
 * vacuum valve, tray lift, vacuum pressure and wafer-present sensors, each with a short retry or
 * sampling loop. A network client sends named commands with a JSON payload. Client events arrive
 * in OnClientEvent, which tracks connection status, loads the current recipe on connect and passes
 * events to the static OnReceivedEvent callback that ConnetNetAligner stores.
 */
using TalvoVia.ServiceNetIOContec;
using System.Threading;
using Newtonsoft;
using Newtonsoft.Json.Linq;
using CyretixLib;

namespace NORNERIO.Hardware
{
    /// <summary>
    /// Aligner控制器
    /// </summary>
    public class ZMHAligner
    {
        public static ZMHAligner Instance
        {
            get
            {
                if (mInstance == null) mInstance = new ZMHAligner();
                return mInstance;
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances and replaced on every ConnetNetAligner call.
        /// </summary>
        public static event OnAlgoEventDelegate OnReceivedEvent = null;
        private static ZMHAligner mInstance = null;
        private NetClientOperation m_NetClient = new NetClientOperation();

        string sCurRecipePath = "";
        /// <summary>
        /// Set to 1 on NET_CONNECTED and to 0 on NET_DISCONNECTED.
        /// </summary>
        public int nAlignerStatus = 0;
        public bool bAlignerResult = false;
        public string strWaferID = "";
        public string strErrorMEssage = "";
        public int nFinalePusleZ = 0;

        public AutoResetEvent m_WaitAngleRecoverEvent = new AutoResetEvent(false);
        public AutoResetEvent m_WaitReadyEvent = new AutoResetEvent(false);

        public ZMHAligner()
        {
        }
        public void Free()
        {
            m_NetClient.DisConnect();
        }
        /// <summary>
        /// Tries the write up to 10 times, 100 ms apart, treating a return of 0 as success, so a
        /// persistent failure takes about 1 s before false.
        /// </summary>
        public bool SET_ALIGNER_VACUUM_VALVE(bool bSwitch)
        {
            for (int i = 0; i < 10; i++)
            {
                if (CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.ALIGNER_VACCUM_VALVE, bSwitch) == 0)
                    return true;
                Thread.Sleep(100);
            }

            return false;
        }
        public bool SET_ALIGNER_TRAY_UPDOWN(bool bSwitch)
        {
            if (CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.ALIGNER_TRAY_UPDOWN_VALVE, bSwitch) == 0)
                return true;
            return false;
        }
        /// <summary>
        /// Samples the pressure input up to 10 times, 50 ms apart, and returns true on the first
        /// reading of 1.
        /// </summary>
        public bool GET_ALIGNER_VACUUM_PRESURE()
        {
            for (int i = 0; i < 10; i++)
            {
                if (CotIOContec.Instance.ReadDIOByEnumName(EnumIOList.ALIGNER_VENTILATION_PRESSURE) == 1)
                    return true;
                Thread.Sleep(50);
            }

            return false;
        }
        /// <summary>
        /// Decides on three equal readings in a row, sampled 50 ms apart. For example, readings
        /// 1,1,0,1,1,1 reset the count at the third sample and return true at the sixth, while
        /// 0,0,0 returns false at the third. Ten samples without three in a row give false.
        /// </summary>
        public bool CheckWaferExist()
        {
            int nWaferExist = 0;
            int nWaferDisExist = 0;
            for (int i = 0; i < 10; i++)
            {
                if (CotIOContec.Instance.ReadDIOByEnumName(EnumIOList.ALIGNER_IS_WAFER_ON_TABLE) == 1)
                {
                    nWaferExist++;
                    nWaferDisExist = 0;
                }
                else
                {
                    nWaferExist = 0;
                    nWaferDisExist++;
                }
                if (nWaferExist >= 3)
                    return true;
                if (nWaferDisExist >= 3)
                    return false;
                Thread.Sleep(50);
            }
            return false;
        }
        /// <summary>
        /// Reads the same pressure input as GET_ALIGNER_VACUUM_PRESURE but waits far longer: 20
        /// samples, 500 ms apart, about 10 s in all.
        /// </summary>
        public bool CheckSuction()
        {
            for (int i = 0; i < 20; i++)
            {
                if (CotIOContec.Instance.ReadDIOByEnumName(EnumIOList.ALIGNER_VENTILATION_PRESSURE)==1)
                {
                    return true;
                }
                Thread.Sleep(500);
            }
            return false;
        }
        public void ConnetNetAligner(string sIP, int nPort, OnAlgoEventDelegate ReceivedEvent)
        {
            // The callback is replaced before the status check, so calling again while connected
            // only swaps the handler.
            OnReceivedEvent = ReceivedEvent;
            if (m_NetClient.m_NetConnectStatus == ConnectStatus.Connected)
                return;
            m_NetClient.InitNetOperation(sIP, nPort, new OnClientEventDelegate(OnClientEvent));
            m_NetClient.NetConnect();
        }
        public void DisConnetNetAligner()
        {
            m_NetClient.DisConnect();
        }
        public bool GetNetConnectStatus()
        {
            if (m_NetClient.m_NetConnectStatus== ConnectStatus.Connected)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Resets the event before sending, so an earlier signal cannot count. The same delay goes
        /// into the payload and into the wait. The event is public and is not set anywhere in this
        /// class, so a true result depends on outside code calling Set within nDelayTimeMs.
        /// </summary>
        public bool NET_CHECK_ALIGNER_PICK_READY(int nDelayTimeMs)
        {
            bool bRet = false;
            m_WaitReadyEvent.Reset();
            SendNetCommand("ALIGNER_IS_READY",nDelayTimeMs);
            if (m_WaitReadyEvent.WaitOne(nDelayTimeMs))
            {
                bRet = true ;
            }
            return bRet;
        }
         
        /// <summary>
        /// Builds the payload from aEventParam[0] according to sCmdType. The casts need the exact
        /// boxed type, so passing an int for RotateAngle throws InvalidCastException. Unknown
        /// commands and commands without parameters send an empty JSON object. The result is always
        /// true.
        /// </summary>
        public bool SendNetCommand(string sCmdType, params object[] aEventParam)
        {
            JObject jo = new JObject();
            switch (sCmdType)
            {
                case "ALIGNER_LOAD_MODEL":
                    sCurRecipePath = (string)aEventParam[0];
                    jo["ModelPath"] = sCurRecipePath;
                    break;
                case "ALIGNER_IS_READY":
                    jo["DelayTime"] = (int)aEventParam[0];
                    break;
                case "ALIGNER_DO_ALIGN":
                    break;
                case "ALIGNER_PICKED_WAFER":
                    break;
                case "ALIGNER_GET_IMAGE":
                    jo["LightValue"] = (string)aEventParam[0];
                    break;
                case "ALIGNER_ROTATE_WAFER":
                    jo["RotateAngle"] = (double)aEventParam[0];
                    break;
                case "ALIGNER_Z_ETZERO":
                    break;
                case "ANGLE_RECOVER":
                    jo["nAnglePulseToRecover"] = (double)aEventParam[0];
                    break;
                default:
                    break;
            }

            m_NetClient.SendString(sCmdType, jo.ToString());
            return true;
        }
        /// <summary>
        /// NET_CONNECTED sets status 1 and at once sends ALIGNER_LOAD_MODEL with the current recipe
        /// name before notifying the callback. NET_RECEIVED expects the command name in
        /// aEventParam[0] and passes the whole parameter array on. The message text built here is
        /// not sent anywhere.
        /// </summary>
        private bool OnClientEvent(string sFromPoint, string sEventType, params object[] aEventParam)
        {
            string sMessage = "";
            if (sEventType == "NET_CONNECTED")
            {
                sMessage = "Connected to NetAligner: " + sFromPoint + "\r\n";
                nAlignerStatus = 1;
                //连接成功，则直接加载机型
                SendNetCommand("ALIGNER_LOAD_MODEL", GP.RecipeName);
                if (OnReceivedEvent != null)
                    OnReceivedEvent("NET_CONNECTED", "");
            }
            else if (sEventType == "NET_DISCONNECTED")
            {
                nAlignerStatus = 0;
                sMessage = "Disconnected from NetAligner: " + sFromPoint + "\r\n";
                if (OnReceivedEvent != null)
                    OnReceivedEvent("NET_DISCONNECTED", "");
            }
            else if (sEventType == "NET_RECEIVED")
            {
                string sCmdType = (string)aEventParam[0];
                if (OnReceivedEvent != null)
                    OnReceivedEvent(sCmdType, aEventParam);
            }
            return true;
        }
    }
}
