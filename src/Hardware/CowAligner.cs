/*
 * Coordinates a wafer aligner through two channels. Vacuum, tray and sensor signals go through
 * CotIOContec by enum name, in short polling loops that retry reads or writes. Commands to the
 * aligner's network service go through a NetClientOperation as a command name plus a JSON body.
 * Messages from the service arrive in OnClientEvent, which tracks connection state in
 * nAlignerStatus and passes received commands to the static OnReceivedEvent handler set by
 * ConnetNetAligner. m_WaitReadyEvent is public and is only waited on here, so
 * NET_CHECK_ALIGNER_PICK_READY returns true only when code outside this class sets it.
 */
using TalvoVia.ServiceNetIOContec;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using CyretixLib;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Ports;

namespace NORNERIO.Hardware
{
    //Recipe Param====================================
    //目前在AK.Hardware.ICW.dll.config里面获取参数
    //================================================
    public class CowAligner
    {
        //单例模式
        public static CowAligner Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new CowAligner();
                return mInstance;
            }
        }
        private static CowAligner mInstance = null;

        //NetClient客户端连接服务器
        NetClientOperation m_NetClient = new NetClientOperation();

        //校准机状态
        public int nAlignerStatus = 0;
        public bool bFinished = false;        
        public bool bAlignerResult = false;
        public bool bOCRResult = false;
        public string strWaferID = "noAlingerWaferID";
        public string strErrorMEssage = "";//explanation
        //存储WaferID的图
        public Bitmap ocrimg = null;

        //Aligner接受多线程事件
        public AutoResetEvent m_WaitAngleRecoverEvent = new AutoResetEvent(false);
        //上下二片电容传感器等待事件
        public AutoResetEvent m_WaitReadyEvent = new AutoResetEvent(false);

        public void Free()
        {
            // Only disconnects the network client; IO outputs are left as they are.
            m_NetClient.DisConnect();
        }
        public bool SET_ALIGNER_VACUUM_VALVE(bool bSwitch)
        {
            // Up to 10 attempts 100 ms apart, about 1 s in total; a -1 from a network IO failure
            // counts as a failed attempt and is retried.
            for (int i = 0; i < 10; i++)
            {
                if (CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.ALIGNER_VACUUM_VALVE, bSwitch) == 0) return true;
                Thread.Sleep(100);
            }
            return false;
        }
        public bool SET_ALIGNER_TRAY_UPDOWN(bool bSwitch)
        {
            // A single attempt, with no retry.
            return CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.ALIGNER_PLACT_UPDOWN, bSwitch) == 0;
        }
        public bool GET_ALIGNER_VACUUM_PRESURE()
        {
            // Up to 10 reads 50 ms apart, returning true as soon as one read gives 1.
            for (int i = 0; i < 10; i++)
            {
                if (CotIOContec.Instance.ReadDIOByEnumName(EnumIOList.ALIGNER_SENWAF_PRESSURE) == 1) return true;
                Thread.Sleep(50);
            }
            return false;
        }
        //检查负压传感器，下降SET_ALIGNER_TRAY_UPDOWN(true)有两种情况：
        //true，moveup， false， movedown
        public bool CheckWaferExist()
        {
            // iOn and iOff count consecutive equal readings, and each reading of the opposite
            // value resets the other counter.
            int iOn = 0, iOff = 0;

            // Writes false to lower the tray, per the comment above, before the exist sensor is
            // sampled.
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.ALIGNER_PLACT_UPDOWN, false);
            //下降敏感度可调
            //连续3次
            for (int j = 0; j < 10; j++)
            {
                if (CotIOContec.Instance.ReadDIOByEnumName(EnumIOList.ALIGNER_SENWAF_EXIST) == 1)
                {
                    iOn++;
                    iOff = 0;
                }
                else
                {
                    iOn = 0;
                    iOff++;
                }

                // Worked example: readings 1, 0, 1, 1, 1 reach iOn = 3 at the fifth sample, so the
                // tray is raised and true is returned.
                if (iOn >= 3)////IO判断吸到Wafer了
                {
                    CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.ALIGNER_PLACT_UPDOWN, true);
                    return true;
                }
                else if (iOff >= 3)//没吸到
                {
                    CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.ALIGNER_PLACT_UPDOWN, true);
                    return false;
                }
                Thread.Sleep(50);
            }
            // After 10 samples without three equal readings in a row, for example alternating 1
            // and 0, returns false and leaves the tray at the value written at the start.
            return false;
        }
        public bool CheckSuction()
        {
            // Up to 20 reads 500 ms apart, so a missing suction signal is reported after about 10
            // s.
            for (int j = 0; j < 20; j++)
            {
                if (CotIOContec.Instance.ReadDIOByEnumName(EnumIOList.ALIGNER_SENWAF_PRESSURE) == 1)
                {
                    return true;
                }
                Thread.Sleep(500);
            }
            return false;
        }
        //连接取片自动矫正机服务器
        public void ConnetNetAligner(string sIP, int nPort, OnAlgoEventDelegate ReceivedEvent)
        {
            // The handler is replaced even when already connected, so the most recent caller's
            // delegate receives messages.
            OnReceivedEvent = ReceivedEvent;
            // An existing connection is reused, and sIP and nPort are ignored in that case.
            if (m_NetClient.m_NetConnectStatus == ConnectStatus.Connected) return;
            m_NetClient.InitNetOperation(sIP, nPort, this.OnClientEvent);
            m_NetClient.NetConnect();
        }
        //断开取片自动矫正机服务器
        public void DisConnetNetAligner()
        {
            m_NetClient.DisConnect();
        }
        /// <summary>
        /// 取片自动矫正机网络状态
        /// </summary>
        public bool GetNetConnectStatus()
        {
            if (m_NetClient.m_NetConnectStatus == ConnectStatus.Connected)
                return true;
            else return false;
        }
        /// <summary>
        /// 网络等待校准机Ready信号
        /// </summary>
        /// <param name="nDelayTimeMs"></param>
        /// <returns></returns>
        public bool NET_CHECK_ALIGNER_PICK_READY(int nDelayTimeMs)
        {
            // The reset throws away any earlier Set, so only a signal that arrives during this
            // wait counts.
            m_WaitReadyEvent.Reset();
            if (m_WaitReadyEvent.WaitOne(nDelayTimeMs))
            {
                CyretixLog.Instance.WriteLog("ICW-CowAligner:AlignerRecv: 收到Aligner Ready信号");
                return true;
            }
            return false;
        }
        /// <summary>
        /// 通过网络与校准机通信（Send指令给Aligner）
        /// </summary>
        public bool SendNetCommand(string sCmdType, params object[] aEventParam)
        {
            //模块间通信以字符为主
            JObject cmdData = new JObject();
            // An unknown command name sends nothing, yet the method still returns true.
            switch (sCmdType)
            {
                case "ALIGNER_PREALIGN":
                    // With no fields set, the JSON body sent is an empty object.
                    m_NetClient.SendString(sCmdType, cmdData.ToString());
                    CyretixLog.Instance.WriteLog("ALIGNER_PREALIGN 命令发送成功，开始 计时……");
                    break;
                case "ALIGNER_GET_STATUS":
                    m_NetClient.SendString(sCmdType, cmdData.ToString());
                    CyretixLog.Instance.WriteLog("ALIGNER_GET_STATUS 命令发送成功，开始 计时……");
                    break;
                case "ALIGNER_Z_ETZERO":
                    m_NetClient.SendString(sCmdType, cmdData.ToString());
                    CyretixLog.Instance.WriteLog("ALIGNER_Z_ETZERO 命令发送成功，开始 计时……");
                    break;
                case "ANGLE_RECOVER":
                    // aEventParam[0] must be a boxed int; any other type throws
                    // InvalidCastException when it is unboxed.
                    cmdData["nAnglePulseToRecover"] = (int)aEventParam[0];
                    m_NetClient.SendString(sCmdType, cmdData.ToString());
                    CyretixLog.Instance.WriteLog("ANGLE_RECOVER 命令发送成功，开始 计时……");
                    break;
            }
            return true;
        }
        /// <summary>
        /// Static, so it is shared process-wide; ConnetNetAligner assigns it rather than adding to
        /// it.
        /// </summary>
        public static event OnAlgoEventDelegate OnReceivedEvent = null;
        /// <summary>
        /// 网络事件（接收校准机消息）
        /// </summary>
        /// <param name="sFromPoint"></param>
        /// <param name="sEventType"></param>
        /// <param name="aEventParam"></param>
        private bool OnClientEvent(string sFromPoint, string sEventType, params object[] aEventParam)
        {
            string sMessage = "";
            if (sEventType == "NET_CONNECTED")
            {
                sMessage = "Connected to NetAligner: " + sFromPoint + "\r\n";
                CyretixLog.Instance.WriteLog(sMessage);
                // 2 marks connected and 0 marks disconnected; no other value is set in this file.
                nAlignerStatus = 2;
            }
            else if (sEventType == "NET_DISCONNECTED")
            {
                nAlignerStatus = 0;
                sMessage = "Disconnected from NetAligner: " + sFromPoint + "\r\n";
                CyretixLog.Instance.WriteLog(sMessage);
            }
            else if (sEventType == "NET_RECEIVED")
            {
                // The first parameter is the received command name, and the whole array, command
                // name included, is passed on.
                string sCmdType = (string)aEventParam[0];
                if (OnReceivedEvent != null)
                    OnReceivedEvent(sCmdType, aEventParam);
            }
            // Returns true for every event type, including ones it does not recognise.
            return true;
        }

    }
}
