/*
 * Drives a two-armed robot over a serial port with short text commands and keeps an in-memory
 * picture of where wafers are: on each arm, on the aligner, on the stage, and in every cassette
 * slot. SendAndReceive carries every exchange. Motion is sent as a compound command:
 * CreateCompoundCommand stores a command string in a numbered slot, and ExecuteCompoundCommand
 * runs that slot and polls for "DONE" or "FAIL". BatchExecuteCommand wraps this with a status
 * check and retries. GetBankPointInfo turns arm, position and slot into a bank and point pair,
 * which the pick, drop and move methods format into their command strings. The expected order is
 * SetRobotPara, then Connect, then Initialize, and Mapping before any safe-mode cassette pick or
 * drop.
 */
using System;
using System.Collections.Generic;
using CyretixLib;
using System.IO.Ports;
using System.Threading;

namespace NORNERIO.Hardware
{
    /// <summary>
    /// 机器人
    /// </summary>
    public class RobotJEL
    {
        /// <summary>
        /// 单实例
        /// </summary>
        public static RobotJEL Instance
        {
            get
            {
                // The instance is created lazily through the private constructor on first access,
                // so every caller shares one serial port and one set of wafer-state fields.
                if (mInstance == null)
                    mInstance = new RobotJEL();
                return mInstance;
            }
        }

        /// <summary>
        /// 单实例
        /// </summary>
        private static RobotJEL mInstance = null;

        /// <summary>
        /// 串口Tx-Rx之间的延迟时间,单片机通讯,延迟时间长点
        /// </summary>
        private readonly int DelayTime = 150;

        /// <summary>
        /// 通讯串口
        /// </summary>
        private SerialPort mSerial = null;

        /// <summary>
        /// 定点数据包指针
        /// </summary>
        private IntPtr mPointPack = IntPtr.Zero;

        /// <summary>
        /// mWaferSize In inches (3 or 4)
        /// </summary>
        private int mWaferSize = 4;

        /// <summary>
        /// mCassetteNum cassette nums
        /// </summary>
        private int mCassetteNum = 4;

        /// <summary>
        /// mSlotNum slot num
        /// </summary>
        private int mSlotNum = 12;

        /// <summary>
        /// 机器人停止的角度
        /// </summary>
        private int mStopAngle = 180;

        /// <summary>
        /// 机器人连接的com口
        /// </summary>
        private string mComPort = "COM11";

        /// <summary>
        /// 机器人初始化flag
        /// </summary>
        public bool mInitialize = false;

        /// <summary>
        /// 吸盘的真空压力方向 false为正压
        /// </summary>
        private bool bMinusPressure = false;

        #region Wafer状态

        /// <summary>
        /// 左臂机械手是否有Wafer
        /// </summary>
        private bool mLeftArmWaferExist = false;

        /// <summary>
        /// 右臂机械手是否有Wafer
        /// </summary>
        private bool mRightArmWaferExist = false;

        /// <summary>
        /// Aligner上是否有Wafer
        /// </summary>
        private bool mAlignerWaferExist = false;

        /// <summary>
        /// Stage上是否有Wafer
        /// </summary>
        private bool mStageWaferExist = false;

        /// <summary>
        /// Mapping状态
        /// </summary>
        private bool[] mMapping = null;

        /// <summary>
        /// Mapping数据 每个Cassette,slotNum个格,每个格0表示无,1表示有,-1表示错位...
        /// </summary>
        private int[,] mCassette = null;
        #endregion

        #region 取片坐标

        /// <summary>
        /// 机械手上Cassette坐标起点Index
        /// </summary>
        public int m_CasstePtStart = 26;

        /// <summary>
        /// 针对26片的晶圆下降的偏移量
        /// </summary>
        public int m_waferOffsetOut26 = 120;

        /// <summary>
        /// 下降这个高度很低
        /// </summary>
        public int m_actionQJ = 30;

        /// <summary>
        /// 机械手的两只臂的距离
        /// </summary>
        public int m_ArmQJ = 60;

        #endregion 取片坐标

        /// <summary>
        /// 构造函数
        /// </summary>
        private RobotJEL() { }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~RobotJEL()
        {
            // Runs only if a port is still held. Disconnect sets mSerial to null, so after it the
            // finalizer does nothing.
            if (mSerial == null) return;
            mSerial.Close();
            mSerial.Dispose();
        }



        /// <summary>
        /// 自定义设置机器人的参数
        /// </summary>
        public void SetRobotPara()
        {
            // The file is looked up under a config folder beside the application base directory,
            // and every key in the "RobotJEL" section falls back to the same default as the field
            // initializer. This must run before Connect, because Connect reads mComPort only when
            // it builds a new port.
            string sFilePath = AppDomain.CurrentDomain.BaseDirectory + "config\\RobotJEL.ini";
            CyretixIniFile mRobotIni = new CyretixIniFile();
            mRobotIni.CreateFile(sFilePath);
            mComPort = mRobotIni.GetString("RobotJEL", "ComPort", "COM11");
            // The key is read as "MinusPresure" exactly. It chooses which pair of sensor codes
            // CheckArmPressure sends.
            bMinusPressure = mRobotIni.GetBool("RobotJEL", "MinusPresure", false);
            m_CasstePtStart = mRobotIni.GetInt("RobotJEL", "CasstePtStart", 26);
            m_waferOffsetOut26 = mRobotIni.GetInt("RobotJEL", "waferOffsetOut26", 120);
            m_ArmQJ = mRobotIni.GetInt("RobotJEL", "ArmQJ", 60);
            m_actionQJ = mRobotIni.GetInt("RobotJEL", "actionQJ", 30);
        }

        /// <summary>
        /// 与机械手建立连接
        /// </summary>
        public bool Connect()
        {
            // Returns true whenever a port object already exists, without checking IsOpen. A fresh
            // port is built only after a failed Open or a Disconnect has set mSerial back to null.
            if (mSerial != null) return true;
            try
            {
                mSerial = new SerialPort();
                mSerial.PortName = mComPort;
                // Fixed link settings are 9600 baud, 8 data bits, no parity and one stop bit. The
                // 3 s write timeout bounds Write in SendAndReceive. Replies are gathered with
                // ReadExisting, which returns whatever is already buffered, so the wait for a
                // reply comes from the sleeps there rather than from ReadTimeout.
                mSerial.BaudRate = 9600;
                mSerial.DataBits = 8;
                mSerial.Parity = Parity.None;
                mSerial.StopBits = StopBits.One;
                mSerial.ReadTimeout = 3 * 1000;
                mSerial.WriteTimeout = 3 * 1000;
                mSerial.ReadBufferSize = 1024;
                mSerial.WriteBufferSize = 1024;

                mSerial.Open();
                return true;
            }
            catch
            {
                // Open threw, so the half-built port is released and mSerial is reset to null. The
                // next Connect then starts again from scratch, and this call reports false.
                mSerial.Close();
                mSerial.Dispose();
                mSerial = null;
                return false;
            }
        }

        /// <summary>
        /// 与机械手断开连接
        /// </summary>
        public void Disconnect()
        {
            if (mSerial == null) return;
            // Clearing mInitialize means Mapping and the safe-mode checks refuse to run until
            // Initialize succeeds again.
            if (mSerial.IsOpen) mSerial.Close();
            mSerial.Dispose();
            mSerial = null;
            //
            mInitialize = false;
        }

        /// <summary>
        /// 向串口发送一条信息并接收应答
        /// </summary>
        /// <param name="sMessage">待发送的信息,不需要带\r</param>
        /// <returns></returns>
        private string SendAndReceive(string sMessage, int iTimeout = 3000)
        {
            // Needs an open port from Connect. Stale bytes are flushed twice around a 50 ms pause,
            // so that late bytes from an earlier exchange are not read as this reply.
            mSerial.DiscardInBuffer();                                  // 清空串口接收缓存
            mSerial.DiscardOutBuffer();                                 // 清空串口发送缓存
            Thread.Sleep(50);                                           // 延时50ms
            //
            mSerial.DiscardInBuffer();                                  // 清空串口接收缓存
            mSerial.DiscardOutBuffer();                                 // 清空串口发送缓存
            // Every command is terminated with a carriage return. Callers pass the bare text.
            mSerial.Write(sMessage + "\r");                             // 发送命令,以回车结尾
            //
            System.Threading.Thread.Sleep(DelayTime);                   // 等发送端完全发送,不然接受端收集不全

            string sRevMsg = mSerial.ReadExisting();                    // 读取返回值
            // Keeps reading in 150 ms steps until the reply ends in "\r" or the wait reaches
            // iTimeout. With the default 3000 the counter runs 150, 300 … 2850, which gives up to
            // 19 extra reads after the first one.
            for (int iWait = DelayTime; !sRevMsg.EndsWith("\r") && iWait < iTimeout; iWait += DelayTime)
            {
                Thread.Sleep(DelayTime);                                // 应答未以回车结束则续读,至多iTimeout
                sRevMsg += mSerial.ReadExisting();
            }
            if (sRevMsg == null)
            {
                return null;
            }

            // A single leading "." is dropped before the ">" check.
            if (sRevMsg.StartsWith("."))
                sRevMsg = sRevMsg.Substring(1, sRevMsg.Length - 1);
            // If the reply still does not start with ">", one more read replaces everything
            // gathered so far instead of appending to it. That new text must then start with ">".
            if (!sRevMsg.StartsWith(">"))
            {
                Thread.Sleep(DelayTime);
                sRevMsg = mSerial.ReadExisting();                    // 读取返回值
                if (!sRevMsg.StartsWith(">"))
                {
                    return null;
                }
            }
            if (!sRevMsg.EndsWith("\r")) return null;
            // Strips the leading ">" and the trailing "\r". For example, ">$100\r" returns "$100",
            // and ">\r" returns an empty string, which callers such as GetRobotStatus treat as no
            // answer.
            return sRevMsg.Substring(1, sRevMsg.Length - 2);            // 返回成功的信息
        }

        /// <summary>
        /// 生成一条复合机器人控制命令,复合机器人控制命令由两条指令构成
        /// </summary>
        /// <param name="sCommand">复合机器人控制命令主体</param>
        /// <param name="iIDataIndex">idata编号</param>
        /// <returns></returns>
        private bool CreateCompoundCommand(string sCommand, int iIDataIndex)
        {
            // Two separate exchanges: first "$1I" plus the slot number, then the command body
            // itself. Both must be answered for the method to report true.
            string sID = "$1I" + iIDataIndex.ToString();                // 将sCommand分别存入编号为iIDataIndex的i变量中
            if (SendAndReceive(sID, 3000) == null)
            {
                return false;
            }


            // The command body is sent as-is, with the // separators and placeholders already
            // filled in by the caller.
            return SendAndReceive(sCommand, 3000) != null;
        }

        /// <summary>
        /// 执行一个复合指令
        /// </summary>
        /// <returns></returns>
        private bool ExecuteCompoundCommand(int iIDataIndex, int iTimeout = 90 * 1000)
        {
            // "$1G" plus the slot number runs whatever was last stored in that slot, so
            // CreateCompoundCommand must have succeeded for the same index first.
            string sCommand = "$1G" + iIDataIndex.ToString();

            string sRet = SendAndReceive(sCommand, 3000);               // 执行编号为iIDataIndex的idata指令结合

            int iDelay = 100;
            // Polls every 100 ms. The default 90 000 ms gives 900 checks, about 90 s, before the
            // method gives up and returns false.
            int iTimes = iTimeout / iDelay;
            while (iTimes > 0)
            {
                iTimes--;
                if (sRet != null)
                {
                    // "DONE" is tested before "FAIL", so text holding both counts as success. Each
                    // command template ends with "!M DONE", and the pick templates also contain a
                    // segment ending in "!M FAIL".
                    if (sRet.Contains("DONE"))
                        return true;
                    if (sRet.Contains("FAIL"))
                        return false;
                }
                Thread.Sleep(iDelay);

                // New bytes are appended to the text gathered so far. If the first reply was null,
                // C# concatenation treats null as an empty string, so polling still works.
                sRet += mSerial.ReadExisting(); 
 
            }
            return false;
        }

        /// <summary>
        /// 批量执行指令
        /// </summary>
        /// <param name="sCommand"></param>
        /// <param name="iIDataIndex"></param>
        /// <param name="iTimeout"></param>
        /// <param name="iTryNum"></param>
        /// <returns></returns>
        private bool BatchExecuteCommand(string sCommand, int iIDataIndex, int iTimeout = 90 * 1000, int iTryNum = 3)
        {
            // Up to iTryNum status checks, each followed by a 200 ms pause and a log line on
            // failure. With the default 3, three failed checks end the call with false before
            // anything is stored.
            int iTry = 0;
            while (iTry < iTryNum)
            {
                if (GetRobotStatus_WithReleaseError())
                {
                    break;
                }
                System.Threading.Thread.Sleep(200);
                CyretixLog.Instance.WriteLog("GetRobotStatus_WithReleaseError() Fail Retry");
                ++iTry;
            }
            if (iTry >= iTryNum) return false;

            // The counter is reused for storing the command, which gets its own three attempts
            // with the same pause and logging.
            iTry = 0;
            while (iTry < iTryNum)
            {
                if (CreateCompoundCommand(sCommand, iIDataIndex))
                {
                    break;
                }
                System.Threading.Thread.Sleep(200);
                CyretixLog.Instance.WriteLog("CreateCompoundCommand(sCommand, iIDataIndex) Fail Retry");
                ++iTry;
            }
            if (iTry >= iTryNum) return false;
            // Execution itself is tried only once. Callers use fixed slots: 5 for initialization,
            // 6 for mapping, 7 for moves, 20 for picks and swaps, and 3 for drops.
            bool bRet = ExecuteCompoundCommand(iIDataIndex, iTimeout);
            if (!bRet) {
                CyretixLog.Instance.WriteLog("ExcuteCompoundCommand(iIDataIndex, iTimeout) Fail");

            }
            return bRet;
        }

        /// <summary>
        /// 读取机器人状态
        /// </summary>
        /// <returns></returns>
        private bool GetRobotStatus()
        {
            // Ready means the reply to "$1" contains "$100". A missing or empty reply counts as
            // not ready.
            string sState = SendAndReceive("$1", 3000);                 // 判断机器人状态
            if (string.IsNullOrEmpty(sState)) return false;
            return sState.Contains("$100");
        }

        /// <summary>
        /// 读取机械状态 带错误清除
        /// </summary>
        /// <returns></returns>
        private bool GetRobotStatus_WithReleaseError()
        {
            if (GetRobotStatus()) return true;

            // Sends "$1RD" and then checks status once more. The reply to "$1RD" itself is
            // ignored.
            SendAndReceive("$1RD", 3000);                               // 清除错误状态
            return GetRobotStatus();
        }

        /// <summary>
        /// 根据规则返回取晶圆的坐标索引
        /// </summary>
        /// <param name="sArm">LeftArm、RightArm</param>
        /// <param name="sPosition">Cassette、Aligner、Stage、Waiting、Vision</param>
        /// <param name="sAction">Upper、Lower、Move</param>
        /// <param name="iWaferType">从Locker读取到的信息</param>
        /// <param name="iCassetteID"></param>
        /// <param name="iSlotID"></param>
        /// <returns></returns>
        private Tuple<int, int> GetBankPointInfo(string sArm, string sPosition, string sAction,
                                        int iWaferType = 4, int iCassetteID = 0, int iSlotID = 0)
        {
            // Returns (bank, point). Only Cassette uses a non-zero bank, which is the cassette ID.
            // Every other position uses bank 0 and a fixed point from a small table.
            int iBank = 0;
            int iOffSet = 0;

            int iLeftArm = 0; ;
            // Any arm string other than "LeftArm" is treated as the right arm. Likewise, only
            // "Upper" adds the action offset, and only wafer type 6 adds the 26-slot offset.
            if (sArm == "LeftArm")
                iLeftArm = 1;

            int iUpper = 0;
            if (sAction == "Upper") iUpper = 1;

            int iWaferType6 = 0;
            if (iWaferType == 6) iWaferType6 = 1;


            if (sPosition == "Cassette")
            {
                iBank = iCassetteID;
                // With the defaults, left arm, type 4, "Lower", slot 5 gives 60 + 0 + 0 + 26 + 4 =
                // 90. Right arm, type 6, "Upper", slot 1 gives 0 + 120 + 30 + 26 + 0 = 176. The
                // same slot with "Upper" is always m_actionQJ above "Lower".
                iOffSet = (m_ArmQJ) * (iLeftArm) +
                    (m_waferOffsetOut26) * (iWaferType6) +
                    (m_actionQJ) * iUpper +
                    m_CasstePtStart +
                    iSlotID - 1;
            }
            else
            {
                iBank = 0;
                // Fixed points for right/left arm: Aligner 1/3, Stage 5/7, Waiting 9/10, Vision
                // 11/12.
                if (sPosition == "Aligner")
                {
                    iOffSet = iLeftArm * 2 + 1;
                }
                else if (sPosition == "Stage")
                {
                    iOffSet = iLeftArm * 2 + 5;
                }
                else if (sPosition == "Waiting") //  LeftArmWait = (PM)10   RightArmWaitWait=(PM)9
                {
                    iOffSet = iLeftArm + 9;
                }
                else if (sPosition == "Vision") //  LeftArmVisionI = (PM)12   RightArmVision=(PM)11
                {
                    iOffSet = iLeftArm + 11;
                }
            }

            // An unrecognized position falls through with bank 0 and point 0. The result is never
            // null.
            return new Tuple<int, int>(iBank, iOffSet);

        }

        /// <summary>
        /// 清除某个Cassette的Mapping信息
        /// </summary>
        /// <param name="iCassetteID"></param>
        public void ClearMapping(int iCassetteID)
        {
            // Uses 1-based cassette IDs. mMapping is allocated only by a successful Initialize, so
            // this must come after it.
            if (iCassetteID < 1 || iCassetteID > mCassetteNum) throw new Exception("CassetteID 错误.");
            mMapping[iCassetteID - 1] = false;
        }

        /// <summary>
        /// 测试机器人电源状态
        /// </summary>
        /// <returns>-1,未连接,COM口没有打开.0,机械手无电源,1机械手通电.</returns>
        public int TestRobotPower()
        {
            // Connects on demand and returns -1 only if that fails.
            if (mSerial == null) if (!Connect()) return -1;

            string sState = SendAndReceive("$1");                             // 判断机器人状态
            // ReadErrFlag also sends "$1ERC" whenever it gets a reply, so checking for "E00" here
            // clears the robot's error state as a side effect.
            if (!ReadErrFlag("E00"))
            {
                if (GP.DebugMode)
                    System.Diagnostics.Debug.WriteLine("Robot-CCCCCC: TestRobotPower:$1 \r\n");
            }
            //
            if (string.IsNullOrEmpty(sState)) return 0;
            // The reply has already lost its ">" and "\r", so a ready answer such as "$100"
            // contains "$1" and yields 1.
            return sState.Contains("$1") ? 1 : 0;
        }


        /// <summary>
        /// 更新Aligner，Stage状态
        /// </summary>
        public void UpdateAlignerStageWaferStatus()
        {
            // The aligner flag is refreshed only for the "COT_ZMH" and "COW" machine types. For
            // any other type it keeps its previous value, while the stage flag is always re-read.
            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {
                mAlignerWaferExist = ZMHAligner.Instance.CheckWaferExist();
            }
            else if (CyretixLib.GP.MachineType == "COW")
            {
                mAlignerWaferExist = CowAligner.Instance.CheckWaferExist();
            }
            
            mStageWaferExist = CmdSet.HOLDER_WAFER_EXIST(300);
        }

        /// <summary>
        /// 机器人手臂初始化操作
        /// </summary>
        /// <param name="bFast">是否加速初始化</param>
        /// <param name="iWaferSize">设定Wafer尺寸3英寸或者4英寸</param>
        /// <param name="iCassetteNum">设定Cassette的数目</param>
        /// <param name="iSlotNum">设定Slot的数目</param>
        /// <param name="iStopAngle"></param>
        /// <returns></returns>
        public bool Initialize(bool bFast = true, int iWaferSize = 4, int iCassetteNum = 4, int iSlotNum = 3, int iStopAngle = 180)
        {
            // 读取初始化标识
            bool bInit = ReadInitFlag();                                // 初始化过后就不需要快速初始化喝补齐速度了
            // The fast path is allowed only when the stored init flag is found, meaning an earlier
            // Initialize completed.
            bFast &= bInit;
            //
            mLeftArmWaferExist = CheckArmExistWafer("LeftArm");
            // Each check may briefly open and close that arm's valve; see CheckArmExistWafer. The
            // results are passed into the initialization command.
            mRightArmWaferExist = CheckArmExistWafer("RightArm");

            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {
                mAlignerWaferExist = ZMHAligner.Instance.CheckWaferExist();
            }
            else if (CyretixLib.GP.MachineType == "COW")
            {
                mAlignerWaferExist = CowAligner.Instance.CheckWaferExist();
            }

            mStageWaferExist = CmdSet.HOLDER_WAFER_EXIST(300);

            // 检查机器人状态
            bool bStat = GetRobotStatus_WithReleaseError();
            // If the robot is still not ready after an error reset, the slow variant is forced.
            if (!bStat) bFast = false;
            // 初始化机器人
            if (!RobotInitialize(bInit, bFast, mRightArmWaferExist, mLeftArmWaferExist)) return false;
            // 初始化成功
            WriteInitFlag();
            // 参数设置
            mWaferSize = iWaferSize;
            mCassetteNum = iCassetteNum;
            mSlotNum = iSlotNum;
            mStopAngle = iStopAngle;
            // Configuration and the freshly zeroed mapping arrays are set only after the robot
            // reports success. A failed Initialize leaves the previous arrays, or null on first
            // use, and mInitialize unchanged.
            mMapping = new bool[mCassetteNum]; System.Array.Clear(mMapping, 0, mMapping.Length);
            mCassette = new int[mCassetteNum, mSlotNum]; System.Array.Clear(mCassette, 0, mCassetteNum * mSlotNum);
            //
            mInitialize = true;
            return true;
        }

        /// <summary>
        /// 机器人正式初始化
        /// </summary>
        /// <param name="bInit">是否已初始化过</param>
        /// <param name="bFast"></param>
        /// <param name="bRightArmWaferExist"></param>
        /// <param name="bLeftArmWaferExist"></param>
        /// <returns></returns>
        private bool RobotInitialize(bool bInit = false, bool bFast = true, bool bRightArmWaferExist = true, bool bLeftArmWaferExist = true)
        {
            // Two fixed templates differ only in the step codes after the two flag fields. bFast
            // picks the second one.
            string encodedCommand = "//DS1{0}//DS2{1}//01/03//02/04//T10//!M DONE//";
            if (bFast) encodedCommand = "//DS1{0}//DS2{1}//11/13//12/14//T10//!M DONE//";
            // The right-arm flag fills {0} and the left-arm flag fills {1}. For example, a wafer
            // only on the left arm gives "//DS10//DS21//…".
            encodedCommand = string.Format(encodedCommand, bRightArmWaferExist ? 1 : 0, bLeftArmWaferExist ? 1 : 0);
            return BatchExecuteCommand(encodedCommand, 5);
        }

        /// <summary>
        /// 读取故障标志
        /// </summary>
        /// <param name="sFlag"></param>
        /// <returns></returns>
        public bool ReadErrFlag(string sFlag = "E00")
        {
            // Returns false when there is no reply. Whenever a reply arrives, the error state is
            // cleared afterwards, whether or not sFlag was found.
            string sInfo = SendAndReceive("$1ER", 3000);                         // 读取error
            if (sInfo == null) return false;
            SendAndReceive("$1ERC", 3000);                                       // Enclear the error state
            return sInfo.Contains(sFlag);
        }

        /// <summary>
        /// 清除故障标志
        /// </summary>
        public void ClearErrFlag()
        {
            // Sends the error-clear and reset commands back to back and ignores both replies.
            SendAndReceive("$1ERC", 3000);                                       // Enclear the error state
            SendAndReceive("$1RD", 3000);                                        // # Reset the error state
        }

        /// <summary>
        /// 读取初始化标识
        /// </summary>
        /// <param name="iIDataIndex"></param>
        /// <param name="sFlag"></param>
        /// <returns></returns>
        private bool ReadInitFlag(int iIDataIndex = 300, string sFlag = "//!M INIT")
        {
            // The flag lives in stored-command slot 300. "$1IR300" reads it back, and the text
            // must contain "//!M INIT".
            string sStatus = SendAndReceive("$1IR" + iIDataIndex.ToString(), 3000);  // 读取初始化标志
            if (sStatus == null) return false;
            return sStatus.Contains(sFlag);
        }

        /// <summary>
        /// 写入初始化标志
        /// </summary>
        /// <param name="iIDataIndex"></param>
        /// <param name="sFlag"></param>
        /// <returns></returns>
        private bool WriteInitFlag(int iIDataIndex = 300, string sFlag = "//!M INIT")
        {
            // Stores the flag text through the same two-step store that motion commands use, then
            // confirms it by reading the slot back.
            if (!CreateCompoundCommand(sFlag, iIDataIndex)) return false;
            return ReadInitFlag(iIDataIndex, sFlag); // 读初始化标志
        }
        
        /// <summary>
        /// 机器人打开夹片阀
        /// </summary>
        /// <param name="sArm"></param>
        /// <returns></returns>
        public bool TurnOnArmValve(string sArm = "RightArm")
        {
            // Right arm maps to 1 and any other string to 2, but only "LeftArm" is meant for 2
            // here. "LeftArm" yields "$1DS21"; the off form ends in 0. The result is true whenever
            // any reply arrives.
            int iArm = 1;
            if (sArm == "LeftArm") iArm = 2;
            return SendAndReceive(string.Format("$1DS{0}1", iArm), 3000) != null;
        }

        public bool TurnOffArmValve(string sArm = "RightArm")
        {
            int iArm = 1;
            if (sArm == "LeftArm") iArm = 2;
            return SendAndReceive(string.Format("$1DS{0}0", iArm), 3000) != null;
        }

        /// <summary>
        /// 检查机械手中是否存在晶圆
        /// </summary>
        /// <param name="sArm"></param>
        /// <returns></returns>
        private bool CheckArmPressure(string sArm = "RightArm")
        {
            int iEnumCode = 0;
            if (bMinusPressure) // 负压
            {
                iEnumCode = 1;
                if (sArm == "LeftArm") iEnumCode = 2;
            }
            else // 正压
            {
                iEnumCode = 6;
                if (sArm == "LeftArm") iEnumCode = 10;
            }
            // The code is formatted in hex, so the positive-pressure left-arm code 10 is sent as
            // "$1CSA", and right-arm code 6 as "$1CS6".
            string sStatus = SendAndReceive(string.Format("$1CS{0:X}", iEnumCode), 3000);  
            if (sStatus == null) return false;            
            // A wafer is taken as present when the reply contains "$11". No reply counts as
            // absent.
            return sStatus.Contains("$11");
         
        }

        /// <summary>
        /// 执行Mapping操作
        /// </summary>
        /// <param name="iCassetteID">cassette编号</param>
        /// <param name="bForce">bool  强制执行映射操作</param>
        /// <param name="iWaferSize"> int  晶圆物理尺寸  3英寸或者4英寸</param>
        /// <returns></returns>
        public List<int> Mapping(int iCassetteID, bool bForce = false, int iWaferSize = 4)
        {
            // Both checks throw rather than return. The ID must be within 1..mCassetteNum as set
            // by Initialize.
            if (!mInitialize) throw new Exception("Robot还未初始化.");
            if (iCassetteID < 1 || iCassetteID > mCassetteNum) throw new Exception("执行Mapping时CassetteID非法.");

            // 强制Mapping
            List<int> lstMap = new List<int>();

            // bForce only drops the cached result, so the scan below runs and overwrites the slot
            // data.
            if (bForce) mMapping[iCassetteID - 1] = false;
            // A cached cassette returns a new list copied from mCassette, so the caller cannot
            // change the stored map through it.
            if (mMapping[iCassetteID - 1])
            {
                for (int i = 0; i < mSlotNum; ++i)
                {
                    lstMap.Add(mCassette[iCassetteID - 1, i]);
                }
                return lstMap;
            }

            // 开始Mapping
            string encodedCommand = string.Format("//BC{0:X}//WCP{1:X}//PM10//WSP1000//T40//WFS//!M DONE//", iCassetteID, iWaferSize == 4 ? 1 : 2);          
            // An empty list signals failure of the scan, of the read-back, or of the length check
            // below. In all three cases the cassette stays unmapped.
            if (!BatchExecuteCommand(encodedCommand, 6)) return new List<int>();

            // 读取结果
            string sMapping = SendAndReceive("$1WFK", 3000);
            if (string.IsNullOrEmpty(sMapping)) return new List<int>();
            // 处理数据
            sMapping = sMapping.Replace("$1", "");
            string[] sMappings = sMapping.Split(',');
            // More entries than slots is rejected. Fewer entries leaves the remaining slots with
            // their previous values.
            if (sMappings.Length > mSlotNum) return new List<int>();
            for (int i = 0; i < sMappings.Length; ++i)
            {
                int iVal = 0;
                // "E" is stored as -1. Any other text that fails to parse is stored as 0, which
                // means empty.
                int.TryParse(sMappings[i], out iVal);
                if (sMappings[i] == "E")
                {
                    mCassette[iCassetteID - 1, i] = -1;
                }
                else
                {
                    mCassette[iCassetteID - 1, i] = iVal;
                }
            }
            // The returned list always has mSlotNum entries, read back from mCassette.
            for (int i = 0; i < mSlotNum; ++i)
            {
                lstMap.Add(mCassette[iCassetteID - 1, i]);
            }
            // The cache is marked only after a full parse, and PickWafer and DropWafer in safe
            // mode require it.
            mMapping[iCassetteID - 1] = true;
            return lstMap;
        }


        /// <summary>
        /// 从Aligner或者Stage直接调换一片Wafer
        /// </summary>
        /// <param name="sPosition"></param>
        /// <param name="iCassetteID"></param>
        /// <param name="iSlotID"></param>
        /// <param name="sPickArm"></param>
        /// <param name="bSafeMode"></param>
        /// <returns></returns>
        public bool PickAndDrop(string sPosition = "Stage", int iCassetteID = 0, int iSlotID = 0, string sPickArm = "LeftArm",
                                  bool bSafeMode = false, int iWaferType = 4)
        {
            // Safe mode checks the in-memory flags before moving. In safe mode only Stage and
            // Aligner are accepted, and any other position returns false. Without safe mode, any
            // position is used as given.
            if (bSafeMode)
            {
                if (!mInitialize) throw new Exception("Robot还未初始化.");
                if (sPickArm == "LeftArm") { if (mLeftArmWaferExist) throw new Exception("LeftArm上有wafer."); }
                else { if (mRightArmWaferExist) throw new Exception("RightArm有wafer."); }
                //
                if (sPosition == "Stage")
                {
                    if (!mStageWaferExist) throw new Exception("执行PickWafer时,Stage无可取Wafer.");
                    if (!CmdSet.STAGE_IS_READY()) throw new Exception("执行PickWafer时,Stage没有就绪.");
                }
                else if (sPosition == "Aligner")
                {
                    if (!mAlignerWaferExist) throw new Exception("执行PickWafer时,Aligner无可取Wafer.");
                }
                else return false;
            }
            

            // The picking arm is numbered 2 with "M3PM" unless the string is exactly "RightArm".
            // Any unexpected string is therefore treated as the left arm.
            int iPickArm = 2;               // 左臂为2号
            string sArmCmd = "M3PM";        // 左臂就是M3PM
            if (sPickArm == "RightArm") { iPickArm = 1; sArmCmd = "M1PM"; }


            #region 取片
            
            // The pick uses the picking arm's own point at sPosition.
            Tuple<int, int> aTuplePick = GetBankPointInfo(sPickArm, sPosition, "Lower", iWaferType, iCassetteID, iSlotID);
            int movePlus1 = 1;
            // Cassette points (at or above m_CasstePtStart) step by m_actionQJ, which lands on the
            // same slot's "Upper" point. Fixed points step by 1, so right-arm Aligner goes from
            // point 1 to point 2.
            if ((aTuplePick.Item2 >= m_CasstePtStart)) movePlus1 = m_actionQJ;
            
            int ikB = iPickArm;
            string sBC = aTuplePick.Item1.ToString("X");
            int ikPM_a = aTuplePick.Item2;
            int ikPM_a_plus1 = aTuplePick.Item2 + movePlus1;
            int ikPM_u = ikPM_a + 300;
            int ikPM_u_plus1 = ikPM_u + movePlus1;

            string encodedCommandPick = "";
            string encodedCommandDrop = "";
            string encodedCommandPickAndDrop = "";
            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {

                // The sensor code is "A" for arm 2 and "6" for arm 1, the same hex forms
                // CheckArmPressure uses for positive pressure. The non-ZMH branch puts the arm
                // number 1 or 2 in that place, matching the negative-pressure codes.
                string sReadPos = iPickArm == 2 ? "A" : "6";
                encodedCommandPick = string.Format("//DS{0}0//BC{1}//PM{2}//SP1//M4PM{3}",
                                      new object[] { ikB, sBC, ikPM_a, ikPM_a_plus1 });
                encodedCommandPick += string.Format("//{0}{1}", sArmCmd, ikPM_a + 10);           // 取Wafer
                encodedCommandPick += string.Format("//DS{0}1//T10", ikB);
                encodedCommandPick += string.Format("//M4PM{0}//SP0", ikPM_a_plus1 + 10);        // 取回Wafer

                encodedCommandPick += "//T40" + "//?A1CS" + sReadPos;
                // This segment ends in "!M FAIL", so if the robot reaches it,
                // ExecuteCompoundCommand reports failure for the whole swap.
                encodedCommandPick += string.Format("/!A A,01/JNZ*A1//SP1//M4PM{0}//DS{1}0//{2}{3}//M4PM{4}//SP0//11//13//!M FAIL/!E", ikPM_a + 10, ikB,
                                                                                                        sArmCmd, ikPM_a_plus1, ikPM_a);        // 复位
                encodedCommandPick += string.Format("//*A1//13");
            }
            else
            {
                encodedCommandPick = string.Format("//DS{0}1//BC{1}//PM{2}//SP1//M4PM{3}//SP0//T40", ikB, sBC, ikPM_a, ikPM_a_plus1);

                // Same structure as the ZMH pick, but without the +10 point offsets and the
                // separate arm-move step.
                encodedCommandPick += string.Format("//?A1CS{0}/!A A,01/JNZ*A1//DS{1}0//SP1//M4PM{2}//SP0//11//13//!M FAIL/!E", ikB, ikB, ikPM_a);
                encodedCommandPick += string.Format("//*A1//13");
            }

            #endregion

            #region 放片
            // The drop uses the other arm's point at the same position. The arm number and command
            // are swapped to match, so picking with "LeftArm" drops with arm 1 and "M1PM".
            Tuple<int, int> aTupleDrop = GetBankPointInfo(sPickArm == "LeftArm" ? "RightArm" : "LeftArm", sPosition,
                                                            "Lower", iWaferType, iCassetteID, iSlotID);

            movePlus1 = 1;
            if ((aTupleDrop.Item2 >= m_CasstePtStart)) movePlus1 = m_actionQJ;
            iPickArm = 2;               // 左臂为2号
            sArmCmd = "M3PM";        // 左臂就是M3PM
            if (sPickArm == "LeftArm") { iPickArm = 1; sArmCmd = "M1PM"; }

            ikB = iPickArm;
            sBC = aTupleDrop.Item1.ToString("X");
            ikPM_a = aTupleDrop.Item2;
            ikPM_a_plus1 = aTupleDrop.Item2 + movePlus1;
            ikPM_u = ikPM_a + 300;
            ikPM_u_plus1 = ikPM_u + movePlus1;

            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {
                encodedCommandDrop = string.Format("//PM{0}//SP1//T40//M4PM{1}//DS{2}0//T10//{3}{4}//M4PM{5}//SP0//11//13//!M DONE//",
                                                                    ikPM_a_plus1 + 10, ikPM_a + 10,
                                                                    ikB, sArmCmd, ikPM_a_plus1, ikPM_a);                    // 放下Wafer
            }
            else
            {
                encodedCommandDrop = string.Format("/{0}{1}/M2PM{2}//SP1//DS{3}0//T10//M4PM{4}//SP0//11//13//!M DONE",
                                                             sArmCmd, ikPM_a_plus1, ikPM_a_plus1,
                                                             ikB, ikPM_a);                    // 放下Wafer
            }

            #endregion

            // Pick and drop are stored together in one slot, so the whole exchange runs as one
            // execution and is judged by a single DONE or FAIL.
            encodedCommandPickAndDrop = encodedCommandPick + encodedCommandDrop;

            bool bRet = BatchExecuteCommand(encodedCommandPickAndDrop, 20);
            if (bRet)
            {
                // On success the picking arm now holds a wafer and the other arm is empty. The
                // stage and aligner flags are not changed.
                if (sPickArm == "LeftArm")
                {
                    mRightArmWaferExist = false;
                    mLeftArmWaferExist = true;
                }
                else
                {
                    mRightArmWaferExist = true;
                    mLeftArmWaferExist = false;
                }
                return true;
            }
            else
            {
                CyretixLog.Instance.WriteLog("[Robot] 取片失败！" + encodedCommandPickAndDrop);
                return false;
            }
        }


        /// <summary>
        /// 从Cassette或Stage取Wafer
        /// </summary>
        /// <param name="sPosition"></param>
        /// <param name="iCassetteID"></param>
        /// <param name="iSlotID"></param>
        /// <param name="sArm"></param>
        /// <returns></returns>
        public bool PickWafer(string sPosition = "Cassette", int iCassetteID = 0, int iSlotID = 0, string sArm = "RightArm", bool bSafeMode = false, int iWaferType = 4)
        {
            // Safe-mode cassette checks require Mapping first and the slot value 1. A slot ID
            // outside 1..mSlotNum makes the array access throw IndexOutOfRangeException.
            if (bSafeMode)
            {
                if (!mInitialize) throw new Exception("Robot还未初始化.");
                if (sArm == "RightArm") { if (mRightArmWaferExist) throw new Exception("RightArm上有wafer."); }
                else { if (mLeftArmWaferExist) throw new Exception("LeftArm上有wafer."); }
                //
                if (sPosition == "Cassette")
                {
                    if (iCassetteID < 1 || iCassetteID > mCassetteNum) throw new Exception("执行PickWafer时,CassetteID非法.");
                    if (!mMapping[iCassetteID - 1]) throw new Exception("执行PickWafer时,该Cassette还未Mapping.");
                    if (!(mCassette[iCassetteID - 1, iSlotID - 1] == 1))
                        throw new Exception(string.Format("执行PickWafer时,Cassette{0},Slot{1}无可取Wafer", iCassetteID, iSlotID));
                }
                else if (sPosition == "Stage")
                {
                    if (!mStageWaferExist) throw new Exception("执行PickWafer时,Stage无可取Wafer.");
                    if (!CmdSet.STAGE_IS_READY()) throw new Exception("执行PickWafer时,Stage没有就绪.");
                }
                else if (sPosition == "Aligner")
                {
                    if (!mAlignerWaferExist) throw new Exception("执行PickWafer时,Aligner无可取Wafer.");
                }
            }

            // Defaults to right arm 1 with "M1PM". Only "LeftArm" switches to 2 and "M3PM".
            int iArm = 1;                   // 右臂为1号
            string sArmCmd = "M1PM";        // 右臂就是M1PM
            if (sArm == "LeftArm") { iArm = 2; sArmCmd = "M3PM"; }

            Tuple<int, int> aPM = GetBankPointInfo(sArm, sPosition
                        , "Lower", iWaferType,  iCassetteID, iSlotID);

            int movePlus1 = 1;
            // The step is m_actionQJ for cassette points and 1 for fixed points; see the trace in
            // PickAndDrop.
            if ((aPM.Item2 >= m_CasstePtStart)) movePlus1 = m_actionQJ;


            int k = iArm;
            string sBC = aPM.Item1.ToString("X");
            int ikPM_a = aPM.Item2;
            int ikPM_u = aPM.Item2 + 300;

            int kPM_a_plus1 = aPM.Item2 + movePlus1;
            int kPM_u_plus1 = ikPM_u + movePlus1;

            string encodedCommand = "";
            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {
                // 如果从cassette取片
                if (sPosition == "Cassette")
                {
                    // For ZMH cassette picks the arm moves to the point 300 above the slot's
                    // point, and then to that point plus the step. For example, point 90 gives 390
                    // and then 420 with the default step of 30.
                    encodedCommand = string.Format("//DS{0}0//BC{1}//PM{2}//SP1//M4PM{3}",
                                     new object[] { k, sBC, ikPM_a, kPM_a_plus1 });
                    encodedCommand += string.Format("//{0}{1}", sArmCmd, ikPM_u);           // 取Wafer
                    encodedCommand += string.Format("//DS{0}1//T10", k);
                    encodedCommand += string.Format("//M4PM{0}", kPM_u_plus1);              // 取回Wafer
                    encodedCommand += "//SP0//11//13//!M DONE//";
                }
                else
                {
                    encodedCommand = string.Format("//DS{0}0//BC{1}//PM{2}//SP1//M4PM{3}",
                                     new object[] { k, sBC, ikPM_a, kPM_a_plus1 });

                    // Non-cassette ZMH picks use the slot point plus 10 for the arm move and for
                    // the return move.
                    encodedCommand += string.Format("//{0}{1}", sArmCmd, ikPM_a + 10);           // 取Wafer

                    encodedCommand += string.Format("//DS{0}1//T10", k);
                    encodedCommand += string.Format("//M4PM{0}", kPM_a_plus1 + 10);              // 取回Wafer
                    encodedCommand += "//SP0//11//13//!M DONE";
                }
            }
            else
            {
                // In the other machine types the cassette and non-cassette templates build the
                // same steps, only in two format calls.
                if (sPosition == "Cassette")
                {
                    encodedCommand = string.Format("//DS{0}0//BC{1}//PM{2}//SP1//M4PM{3}",
                                     new object[] { k, sBC, ikPM_a, kPM_a_plus1 });
                    encodedCommand += string.Format("//DS{0}1//T10", k);
                    encodedCommand += "//SP0//11//13//!M DONE";
                }
                else
                {
                    encodedCommand = string.Format("//DS{0}0//BC{1}//PM{2}//SP1//M4PM{3}//DS{4}1//T10//",
                                        k, sBC, ikPM_a, kPM_a_plus1, k);
                    encodedCommand += "//SP0//11//13//!M DONE";
                }
 
            }
           
            // Stored and run in slot 20, the same slot PickAndDrop uses.
            bool bRet = BatchExecuteCommand(encodedCommand, 20);
            if (bRet)
            {
                if (sPosition == "Cassette")
                {
                    // The cassette map is updated only when both IDs are in range, so without safe
                    // mode a bad ID still moves the robot but leaves the map untouched.
                    if (iCassetteID >= 1 && iCassetteID <= mCassetteNum && iSlotID >= 1 && iSlotID <= mSlotNum)
                        mCassette[iCassetteID - 1, iSlotID - 1] = 0;
                }
                else if (sPosition == "Aligner") mAlignerWaferExist = false;
                else if (sPosition == "Stage") mStageWaferExist = false;
                // The arm flag is set only for the exact strings "RightArm" and "LeftArm".
                if (sArm == "RightArm") mRightArmWaferExist = true;
                else if (sArm == "LeftArm") mLeftArmWaferExist = true;
                return true;
            }
            else
            {
                CyretixLog.Instance.WriteLog("[Robot] 取片失败！" + encodedCommand);
                return false;
            }
        }

        /// <summary>
        /// 控制机械手放片
        /// </summary>
        /// <param name="sPosition"></param>
        /// <param name="iCassetteID"></param>
        /// <param name="iSlotID"></param>
        /// <param name="sArm"></param>
        /// <param name="bSafeMode"></param>
        /// <returns></returns>
        public bool DropWafer(string sPosition = "Cassette", int iCassetteID = 0, int iSlotID = 0, string sArm = "RightArm", bool bSafeMode = false, int iWaferType = 4)
        {
            // These are the mirror of PickWafer's checks: the arm must hold a wafer and the target
            // must be empty, meaning slot value 0 or a cleared stage or aligner flag.
            if (bSafeMode)
            {
                if (!mInitialize) throw new Exception("Robot还未初始化.");
                if (sArm == "RightArm") { if (!mRightArmWaferExist) throw new Exception("RightArm上没有wafer."); }
                else { if (!mLeftArmWaferExist) throw new Exception("LeftArm上没有wafer."); }
                //
                if (sPosition == "Cassette")
                {
                    if (iCassetteID < 1 || iCassetteID > mCassetteNum) throw new Exception("执行DropWafer时,CassetteID非法.");
                    if (!mMapping[iCassetteID - 1]) throw new Exception("执行DropWafer时,该Cassette还未Mapping.");
                    if (mCassette[iCassetteID - 1, iSlotID - 1] != 0) throw new Exception(string.Format("执行DropWafer时,Cassette{0},Slot{1}无可放空位.", iCassetteID, iSlotID));
                }
                else if (sPosition == "Stage")
                {
                    if (mStageWaferExist) throw new Exception("执行DropWafer时,Stage无可放空位.");
                    if (!CmdSet.STAGE_IS_READY()) throw new Exception("执行PickWafer时,Stage没有就绪.");
                }
                else if (sPosition == "Aligner")
                {
                    if (mAlignerWaferExist) throw new Exception("执行DropWafer时,Aligner无可放空位.");
                }
            }
            // Sent before the command is built, in every mode. Its reply is not checked.
            TurnOnArmValve(sArm);


            int iArm = 1;                   // 右臂为1号
            string sArmCmd = "M1PM";        // 右臂就是M1PM
            if (sArm == "LeftArm") { iArm = 2; sArmCmd = "M3PM"; }

            Tuple<int, int> aPM = GetBankPointInfo(sArm, sPosition
                        , "Lower", iWaferType, iCassetteID, iSlotID);

            int movePlus1 = 1;
            if ((aPM.Item2 >= m_CasstePtStart)) movePlus1 = m_actionQJ;


            int k = iArm;

            string sBC = aPM.Item1.ToString("X");
            int ikPM_a = aPM.Item2;
            int ikPM_u = aPM.Item2 + 300;

            int kPM_a_plus1 = aPM.Item2 + movePlus1;
            int kPM_u_plus1 = ikPM_u + movePlus1;

            string encodedCommand = "";
            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {
                if (sPosition == "Cassette")
                {
                    // The ZMH cassette drop approaches at the point 300 above (+300 plus the step,
                    // then +300), and finishes at the slot point plus the step and then the slot
                    // point. For example, point 90 gives 420, 390, 120 and then 90.
                    encodedCommand = string.Format("//BC{0}//PM{1}//SP1//T40//M4PM{2}//DS{3}0//T10//{4}{5}//M4PM{6}//SP0//11//13//!M DONE//",
                                                            sBC, kPM_u_plus1, ikPM_u,
                                                            k, sArmCmd, kPM_a_plus1, ikPM_a);         // 放下Wafer
                }
                else
                {
                    // Non-cassette ZMH drops use +10 approach points, for example right-arm
                    // Aligner point 1 gives 12 and then 11, then 2 and 1.
                    encodedCommand = string.Format("//BC{0}//PM{1}//SP1//T40//M4PM{2}//DS{3}0//T10//{4}{5}//M4PM{6}//SP0//11//13//!M DONE//",
                                                            sBC, kPM_a_plus1 + 10, ikPM_a + 10,
                                                            k, sArmCmd, kPM_a_plus1, ikPM_a);     // 放下Wafer
                }
            }
            else
            {
                // Other machine types use the step point and then the slot point only, with no
                // arm-move step.
                encodedCommand = string.Format("//BC{0}//PM{1}//SP1//DS{2}0//T10//M4PM{3}//SP0//11//13//!M DONE//",
                                                             sBC, kPM_a_plus1,
                                                             k, ikPM_a);         // 放下Wafer
            }
            
            // Drops use slot 3, so they never overwrite a stored pick in slot 20.
            bool bRet = BatchExecuteCommand(encodedCommand, 3);



            if (bRet)
            {
                if (sPosition == "Cassette")
                {
                    // On success the slot becomes 1 (occupied), the target flag is set, and the
                    // arm flag is cleared. The cassette update applies only when the IDs are in
                    // range.
                    if (iCassetteID >= 1 && iCassetteID <= mCassetteNum && iSlotID >= 1 && iSlotID <= mSlotNum)
                        mCassette[iCassetteID - 1, iSlotID - 1] = 1;
                }
                else if (sPosition == "Aligner") mAlignerWaferExist = true;
                else if (sPosition == "Stage") mStageWaferExist = true;
                if (sArm == "RightArm") mRightArmWaferExist = false;
                else if (sArm == "LeftArm") mLeftArmWaferExist = false;
                return true;
            }
            else
            {
                CyretixLog.Instance.WriteLog("[Robot] 放片失败！" + encodedCommand);
                return false;
            }
        }

        /// <summary>
        /// 移动到指定位置
        /// </summary>
        /// <param name="sPosition"></param>
        /// <param name="sArm"></param>
        /// <param name="bSafeMode"></param>
        /// <returns></returns>
        public bool MovePoint(string sPosition = "Vision", string sArm = "RightArm", bool bSafeMode = false, int iWaferType = 4)
        {
            // In safe mode only Vision and Waiting are allowed. Without it, any position goes
            // through GetBankPointInfo, and Cassette with the default IDs resolves to bank 0.
            if (bSafeMode)
            {
                if (!mInitialize) throw new Exception("Robot还未初始化.");
                if (sPosition != "Vision" && sPosition != "Waiting")
                    throw new Exception(string.Format("执行MovePoint时,不允许目标位置,{0}.", sPosition));
            }
            Tuple<int, int> aPM = GetBankPointInfo(sArm, sPosition
                        , "Move", iWaferType);

            if (aPM == null) return false;
           string sBC = aPM.Item1.ToString("X");
            // These points always have bank 0, so right-arm Vision gives "//BC0//PM11//!M DONE//".
            string encodedCommand = string.Format("//BC{0}//PM{1}//!M DONE//", sBC, aPM.Item2);
            // Moves use their own slot 7.
            return BatchExecuteCommand(encodedCommand, 7);
        }


        /// <summary>
        /// 检查机械手中是否存在晶圆
        /// </summary>
        /// <param name="sArm"></param>
        /// <returns></returns>
        public bool CheckArmExistWafer(string sArm = "RightArm")
        {
            // A positive first reading is trusted at once. Otherwise the valve is opened for 100
            // ms, the arm is checked again, and the valve is closed whatever the result.
            if (CheckArmPressure(sArm)) return true;
            TurnOnArmValve(sArm);                   // 打开夹片阀门
            Thread.Sleep(100);
            bool bWaferExist = CheckArmPressure(sArm);// 检查压力
            TurnOffArmValve(sArm);                  // 关闭夹片阀门
            return bWaferExist;

        }
    } // class
}
