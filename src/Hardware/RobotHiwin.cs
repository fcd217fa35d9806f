/*
 * Drives a wafer-handling robot over a text command protocol on a TCP socket, and keeps a local
 * model of where wafers are: on each arm, on the aligner, on the stage and in each cassette slot.
 * SetRobotPara must run first because it builds the socket controller that every other method
 * uses. Connect, then Initialize, then Mapping of a cassette are the usual order. PickWafer and
 * DropWafer in safe mode check this model before they send a command, and update it only after the
 * robot accepts the command. Each command is one CRLF-terminated line, followed by one blocking
 * read of the reply, which ReadResult judges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using CyretixLib;
using Newtonsoft.Json;



namespace NORNERIO.Hardware
{
    /// <summary>
    /// Holds all robot state in one shared instance, so every caller sees the same arm, aligner,
    /// stage and cassette flags.
    /// </summary>
    class RobotHiwin
    {
        /// <summary>
        /// Layout defaults, which Initialize overwrites; the cassette and slot counts size mMapping
        /// and mCassette.
        /// </summary>
        private int mWaferSize = 4;
        private int mCassetteNum = 4;
        private int mSlotNum = 12;
        private int mStopAngle = 180;
        /// <summary>
        /// Last wafer-size group sent with SGRP. SetCurGroup compares against it to skip resending,
        /// and it starts at the enum's default value.
        /// </summary>
        private EnumCassetteCountGrop _group;
        public bool mInitialize = false;

        /// <summary>
        /// Selects the command dialect: "COW" uses GET/PUT and valve-based sensing, "ZMH" uses
        /// GETC/PUTC and other input numbers; any other value makes pick, drop and sensing send
        /// nothing.
        /// </summary>
        private string ArmType = "COW";
        /// <summary>
        /// Wafer-presence flags. Initialize and UpdateAlignerStageWaferStatus set them from
        /// sensors, and successful pick, drop or swap commands update them.
        /// </summary>
        private bool mLeftArmWaferExist = false;
        private bool mRightArmWaferExist = false;
        private bool mAlignerWaferExist = false;
        private bool mStageWaferExist = false;
        /// <summary>
        /// One flag per cassette (index = cassette ID - 1), set once Mapping has a stored result;
        /// null until Initialize allocates it.
        /// </summary>
        private bool[] mMapping = null;
        /// <summary>
        /// Slot states per cassette [cassette ID - 1, slot - 1]: 0 empty, 1 wafer, -1 abnormal
        /// mapping reading.
        /// </summary>
        private int[,] mCassette = null;
        private ClientSocketController _ClientSocketController = null;

        // static
        private static RobotHiwin mInstance = null;
        /// <summary>
        /// Lazily created on first access; every later access returns the same object.
        /// </summary>
        public static RobotHiwin Instance { get {
            if (mInstance == null) mInstance = new RobotHiwin();
            return mInstance;
        } }

        /// <summary>
        /// Returns the shared factory, which hands out one controller per IP:port pair.
        /// </summary>
        private SocketFactory _SocketFactory {
            get{return SocketFactory.GetHandler();}
        }

        /// <summary>
        /// Reads the endpoint and arm type from config\RobotHiwin.ini under the application base
        /// directory, with built-in fallbacks. This must run before any command method, since
        /// _ClientSocketController stays null until here.
        /// </summary>
        public void SetRobotPara() {
            string RobotPath = AppDomain.CurrentDomain.BaseDirectory + @"config\RobotHiwin.ini";
            CyretixIniFile inifile = new CyretixIniFile();
            inifile.CreateFile(RobotPath);
            SocketParameter para=new SocketParameter();
            para.ServerIP = inifile.GetString("RobotHiwin", "ServerIP", "127.0.0.1");
            para.ServerPort= inifile.GetInt("RobotHiwin","ServerPort",8888);
            _ClientSocketController=_SocketFactory.GetSocketController(para);
            ArmType= inifile.GetString("RobotHiwin", "ArmType", "COW");
        }

        /// <summary>
        /// Opens the socket without a receive thread, so replies are pulled with Read. Read returns
        /// the bytes of a single Receive, so each command expects its whole reply in one chunk.
        /// </summary>
        public bool Connect()
        {
            if (_ClientSocketController.Connect(false))
            {
                // Sends the servo-on command; the result is true unless the reply is empty or
                // contains '?'.
                _ClientSocketController.Send(string.Format("SVON A\r\n"));
                System.Threading.Thread.Sleep(25);
                return ReadResult(_ClientSocketController.Read());
            }
            else return false;

        }
        /// <summary>
        /// Clears mInitialize as well, so safe-mode pick and drop refuse to run until Initialize
        /// succeeds again.
        /// </summary>
        public void Disconnect()
        {
            if (_ClientSocketController != null)
                _ClientSocketController.Disconnect();
            mInitialize = false;
        }

        /// <summary>
        /// Returns 1 without contacting the robot.
        /// </summary>
        public int TestRobotPower() {
            return 1;
        }

        public void ClearErrFlag() {
        }

        /// <summary>
        /// Sends "ERR 4" and returns true only when the reply, with CRLF removed, equals sFlag
        /// exactly.
        /// </summary>
        public bool ReadErrFlag(String sFlag) {
            _ClientSocketController.Send(string.Format("ERR 4\r\n"));
            System.Threading.Thread.Sleep(25);
            string readMsg = _ClientSocketController.Read();
            readMsg = readMsg.Replace("\r\n", "");
            if (readMsg == sFlag)
                return true;
            return false;
        }

        /// <summary>
        /// Any arm name other than "RightArm" selects arm B. Output 1 serves arm A and output 2
        /// serves arm B. Success requires the reply to be exactly "&gt;".
        /// </summary>
        public bool TurnOnArmValve(string sArm = "RightArm")
        {
            string Arm = "A";
            if (sArm == "RightArm") Arm = "A"; else Arm = "B";
            // Output 1 for arm A and 2 for arm B, set to 1; TurnOffArmValve sends the same output
            // with 0.
            _ClientSocketController.Send(string.Format("OUTP {0},1\r\n", Arm=="A" ? 1:2));
            System.Threading.Thread.Sleep(25);
            string readMsg = _ClientSocketController.Read().Replace("\r\n","");
            if (readMsg == ">") return true;
            return false;
        }

        public bool TurnOffArmValve(string sArm = "RightArm")
        {
            string Arm = "A";
            if (sArm == "RightArm") Arm = "A"; else Arm = "B";
            _ClientSocketController.Send(string.Format("OUTP {0},0\r\n", Arm == "A" ? 1 : 2));
            System.Threading.Thread.Sleep(25);
            string readMsg = _ClientSocketController.Read().Replace("\r\n", "");
            if (readMsg == ">") return true;
            return false;
        }

        /// <summary>
        /// Returns true when the arm is judged to hold a wafer. For an unknown ArmType it returns
        /// false without sending anything.
        /// </summary>
        public bool CheckArmExistWafer(string sArm = "RightArm") {
            string Arm = "A";
            if (sArm == "RightArm") Arm = "A"; else Arm = "B";

            if (ArmType == "COW")
            {
                // In the COW dialect the arm's output is switched on first, and its reply is read
                // and discarded before the input is queried.
                _ClientSocketController.Send(string.Format("OUTP {0},1\r\n", Arm == "A" ? 1 : 2));
                System.Threading.Thread.Sleep(25);
                string readMsg = _ClientSocketController.Read();
                _ClientSocketController.Send(string.Format("INPUT A,{0}\r\n", Arm == "A" ? 1 : 2));
                System.Threading.Thread.Sleep(25);
                readMsg = _ClientSocketController.Read().Replace("\r\n", "");
                // A reply of "1" counts as no wafer. Any other reply, including the empty string a
                // failed Read returns, counts as a wafer present.
                if (readMsg == "1")
                    return false;
                else
                    return true;
            }
            else if (ArmType == "ZMH")
            {
                // ZMH reads input 6 for arm A and 9 for arm B, with no output switched first.
                _ClientSocketController.Send(string.Format("INPUT A,{0}\r\n", Arm == "A" ? 6 : 9));
                System.Threading.Thread.Sleep(25);
                string readMsg = _ClientSocketController.Read().Replace("\r\n", "");
                if (readMsg == "1")
                    return false;
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Judges a command reply: an empty or null reply is a failure, any '?' in it is a failure,
        /// and everything else is success. One-argument calls bind to this overload.
        /// </summary>
        private bool ReadResult(String readMsg) {
            if (!String.IsNullOrEmpty(readMsg)) {
                // 如果指令执行 报错
                if (readMsg.Contains("?")) {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the wafer size as a member of EnumCassetteCountGrop and sends "SGRP &lt;name&gt;"
        /// only when it differs from the cached _group. A numeric string parses even with no
        /// matching member, and then ToString yields the number itself.
        /// </summary>
        public bool SetCurGroup(int iWaferSize = 4)
        {
            // Skips the robot round trip when the group is already active. This is what lets pick,
            // drop and map call it every time at little cost.
            if (_group == (EnumCassetteCountGrop)Enum.Parse(typeof(EnumCassetteCountGrop), iWaferSize.ToString()))
                return true;

            _group = (EnumCassetteCountGrop)Enum.Parse(typeof(EnumCassetteCountGrop), iWaferSize.ToString());
            _ClientSocketController.Send(string.Format("SGRP {0}\r\n", _group.ToString()));
            System.Threading.Thread.Sleep(25);
            string readMsg = _ClientSocketController.Read();
            if (!ReadResult(readMsg))
                return false;
            return true;
        }

        /// <summary>
        /// Order matters: the group switch and the HOM homing command must both succeed before any
        /// sensing, and any failure returns false with mInitialize unchanged.
        /// </summary>
        public bool Initialize(bool bFast = true, int iWaferSize = 4, int iCassetteNum = 4, int iSlotNum = 25, int iStopAngle = 180) {
            // 执行group切换
            if (!SetCurGroup(iWaferSize))
                return false;
            // Homing command; a '?' or empty reply aborts initialization.
            _ClientSocketController.Send(string.Format("HOM\r\n"));
            System.Threading.Thread.Sleep(25);
            if (!ReadResult(_ClientSocketController.Read()))
                return false;

            // Arm presence is read from the robot's own inputs. The aligner is checked only for
            // machine types "COT_ZMH" or "COW", and the stage through CmdSet.
            mLeftArmWaferExist = CheckArmExistWafer("LeftArm");
            mRightArmWaferExist = CheckArmExistWafer("RightArm");
            if (GP.MachineType == "COT_ZMH")
            {
                mAlignerWaferExist = ZMHAligner.Instance.CheckWaferExist();
            }
            else if (GP.MachineType == "COW")
            {
                mAlignerWaferExist = CowAligner.Instance.CheckWaferExist();
            }
            // Stage presence comes from CmdSet with the argument 300.
            mStageWaferExist = CmdSet.HOLDER_WAFER_EXIST(300);

            mWaferSize = iWaferSize;
            mCassetteNum = iCassetteNum;
            mSlotNum = iSlotNum;
            mStopAngle = iStopAngle;
            // The mapping cache is reallocated empty, so every cassette must be mapped again after
            // each Initialize.
            mMapping = new bool[mCassetteNum];
            Array.Clear(mMapping, 0, mMapping.Length);
            mCassette = new int[mCassetteNum, mSlotNum];
            Array.Clear(mCassette, 0, mCassetteNum * mSlotNum);

            mInitialize = true;
            return true;
        }

        /// <summary>
        /// Forgets the stored map for one cassette, so the next Mapping call queries the robot. IDs
        /// run from 1 to mCassetteNum, and anything else throws.
        /// </summary>
        public void ClearMapping(int iCassetteID)
        {
            if (iCassetteID < 1 || iCassetteID > mCassetteNum)
                throw (new Exception("CassetteID 错误."));
            mMapping[iCassetteID - 1] = false;
        }

        // cassette 位置转换
        private string SwitchStation(EnumWaferLocation location, int cassetteIndex) {
            // Turns a location into the one-character station code that follows the arm letter.
            // Cassette index 0 gives 66 ('B'), index 16 gives 82 ('R'), and index 17 gives 83,
            // which is bumped to 84 ('T'). Cassette codes therefore skip 83, which Waiting, Vision
            // and Stage share, and 65, which the aligner uses. For non-cassette locations the
            // index argument is ignored.
            switch (location)
            {
                case EnumWaferLocation.Cassette:
                    cassetteIndex += 66;
                    if (cassetteIndex >= 83)
                        cassetteIndex += 1;
                    break;

                case EnumWaferLocation.Aligner:
                    cassetteIndex = 65;
                    break;

                case EnumWaferLocation.Waiting:
                case EnumWaferLocation.Vision:
                case EnumWaferLocation.Stage:
                    cassetteIndex = 83;
                    break;
            }
            return ((char)cassetteIndex).ToString();
        }

        /// <summary>
        /// Same judgement as the one-argument overload, except that a reply without '&gt;' throws
        /// with the reply as its message unless isMapping is true. Mapping passes true here because
        /// its result string is slot digits.
        /// </summary>
        private bool ReadResult(String readMsg, Boolean isMapping = false)
        {
            if (!String.IsNullOrEmpty(readMsg))
            {
                // 如果指令执行 报错
                if (readMsg.Contains("?"))
                {
                    return false;
                }
                else
                {
                    if (!readMsg.Contains(">") && !isMapping)
                    {
                        throw new Exception(readMsg);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns one status per slot (0, 1 or -1), or null if the group switch, MAP or RSR fails.
        /// iCassetteID is 1-based and not range-checked here, and Initialize must have allocated
        /// the caches.
        /// </summary>
        public List<int> Mapping(int iCassetteID, bool bForce = false, int iWaferSize = 4)
        {
            // 执行group切换
            if (!SetCurGroup(iWaferSize))
                return null;
            List<int> lstWaferStatus = new List<int>();
            // Forcing clears the cached flag, so the robot is queried even if a map is stored.
            if (bForce)
                mMapping[iCassetteID - 1] = false;
            String msg, cmd, Results;
            // A cached map is returned from mCassette, which PickWafer and DropWafer keep current,
            // without contacting the robot.
            if (mMapping[iCassetteID - 1])
            {
                for (int i = 0; i < mSlotNum; i++)
                {
                    lstWaferStatus.Add(mCassette[iCassetteID - 1, i]);
                }
                return lstWaferStatus;
            }
            // Cassette 1 becomes "A" + 'B', and the command is lower-cased, giving "MAP ab".
            msg = string.Format("{0}{1}", "A", SwitchStation(EnumWaferLocation.Cassette, iCassetteID - 1));
            cmd = string.Format("MAP {0}\r\n", msg.ToLower());
            _ClientSocketController.Send(cmd);
            System.Threading.Thread.Sleep(25);
            Results = _ClientSocketController.Read();
            if (!ReadResult(Results))
            {
                return null;
            }

            // RSR fetches the result of the MAP scan just started.
            _ClientSocketController.Send("RSR\r\n");
            System.Threading.Thread.Sleep(25);
            Results = _ClientSocketController.Read();
            if (!ReadResult(Results, true))
            {
                return null;
            }
            // After CRLF is stripped, the reply must hold at least mSlotNum characters, since a
            // shorter one makes list[i] throw ArgumentOutOfRangeException.
            Results = Results.Replace("\r\n", "");

            CyretixLog.Instance.WriteLog(string.Format("RobotHW MAP指令{0} 结果:{1} ", cmd, Results));

            // mapping后保存状态
            List<char> list = Results.ToList();
            // Each of the first mSlotNum characters maps one slot in order. Example with 4 slots
            // and reply "1020": statuses 1, 0, -1, 0.
            for (int i = 0; i < mSlotNum; i++)
            {
                char cChar = list[i];
                switch (cChar)
                {
                    case '0':
                        lstWaferStatus.Add(0);
                        mCassette[iCassetteID - 1, i] = 0;
                        break;
                    case '1':
                        lstWaferStatus.Add(1);
                        mCassette[iCassetteID - 1, i] = 1;
                        break;
                    // Any character other than '0' or '1' is stored as -1, and safe-mode pick and
                    // drop reject such a slot.
                    default:
                        lstWaferStatus.Add(-1);  // 同时放入两片wafer 等异常情况
                        mCassette[iCassetteID - 1, i] = -1;
                        break;
                }
            }
            // Marks the map as valid only after every slot is stored, so a thrown parse leaves the
            // cassette unmapped.
            mMapping[iCassetteID - 1] = true;
            return lstWaferStatus;
        }

        /// <summary>
        /// Hands a wafer from one arm to the other at the aligner or stage station with the LVGP
        /// command. The cassette, slot and safe-mode arguments do not affect the command.
        /// </summary>
        public bool PickAndDrop(string sPosition="Stage",int iCassetteID = 0, int iSlotID = 0, string sPickArm = "RightArm", bool bSafeMode = false, int iWaferType = 4)
        {
            string sPickArmLetter = "A";
            if (sPickArm == "RightArm") sPickArmLetter = "A"; else sPickArmLetter = "B";

            EnumWaferLocation eWaferLocation = EnumWaferLocation.Stage;
            // A position other than "Aligner" or "Stage" keeps the Stage location.
            if (sPosition == "Aligner") { eWaferLocation = EnumWaferLocation.Aligner; iSlotID = 1; }
            if (sPosition == "Stage") { eWaferLocation = EnumWaferLocation.Stage; iSlotID = 1; }
            string source = string.Format("{0}{1}", sPickArmLetter, SwitchStation(eWaferLocation, 1));
            // The destination always names the other arm at the same station. Picking arm A at the
            // stage gives source "AS" and destination "BS".
            string destination = string.Format("{0}{1}", sPickArmLetter == "A" ? "B" : "A", SwitchStation(eWaferLocation, 1));

            string cmd = string.Format("LVGP  {0} {1},{2}\r\n", source, destination, 1);
            _ClientSocketController.Send(cmd);
            System.Threading.Thread.Sleep(10);
            string readMsg = _ClientSocketController.Read();
            // On success the picking arm is recorded as loaded and the other as empty. Any name
            // other than "LeftArm" counts as the right arm.
            if (ReadResult(readMsg))
            {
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
            return false;
        }

        /// <summary>
        /// Picks one wafer with the given arm. Safe-mode checks throw before anything is sent,
        /// while command failures, including exceptions inside the try block, are logged and return
        /// false. iCassetteID and iSlotID are 1-based.
        /// </summary>
        public bool PickWafer(string sPosition = "Cassette", int iCassetteID = 0, int iSlotID = 0, string sArm = "RightArm", bool bSafeMode = false, int iWaferType = 4)
        {
            // Safe mode requires Initialize, an empty arm and a source known to hold a wafer. For
            // a cassette, that means it was mapped and the slot reads 1.
            if (bSafeMode)
            {
                if (!mInitialize)
                    throw (new Exception("RobotHW Robot还未初始化."));
                if (sArm == "RightArm")
                {
                    if (mRightArmWaferExist)
                        throw (new Exception("RobotHW RightArm上有wafer."));
                }
                else
                {
                    if (mLeftArmWaferExist)
                        throw (new Exception("RobotHW LeftArm上有wafer."));
                }
                // The slot index is used unchecked here, so iSlotID outside 1 to mSlotNum throws
                // IndexOutOfRangeException rather than the message below.
                if (sPosition == "Cassette")
                {
                    if (iCassetteID < 1 || iCassetteID > mCassetteNum)
                        throw (new Exception("RobotHW 执行PickWafer时,CassetteID非法."));
                    if (!mMapping[iCassetteID - 1])
                        throw (new Exception("RobotHW 执行PickWafer时,该Cassette还未Mapping."));
                    if (mCassette[iCassetteID - 1, iSlotID - 1] != 1)
                        throw (new Exception(string.Format("RobotHW 执行PickWafer时,Cassette{0},Slot{1}无可取Wafer", iCassetteID, iSlotID)));
                }
                else if (sPosition == "Stage")
                {
                    if (!mStageWaferExist)
                        throw (new Exception("RobotHW 执行PickWafer时,Stage无可取Wafer."));
                    if (CmdSet.STAGE_IS_READY() != true)
                        throw (new Exception("RobotHW 执行PickWafer时,Stage没有就绪."));

                }
                else if (sPosition == "Aligner")
                {
                    if (!mAlignerWaferExist)
                        throw (new Exception("RobotHW 执行PickWafer时,Aligner无可取Wafer."));
                }
            }
            // 执行group切换
            if (!SetCurGroup(iWaferType))
            {
                // A failed group switch is logged and returns false, with no motion command sent.
                CyretixLog.Instance.WriteLog(string.Format("RobotHW PickWafer执行SetCurGroup（{0}）返回 false",iWaferType));
                return false;
            }
            string Arm = "A";
            if (sArm == "RightArm") Arm = "A"; else Arm = "B";
            EnumWaferLocation eWaferLocation = EnumWaferLocation.Cassette;
            // An unrecognized position keeps the Cassette location. Aligner and Stage force slot
            // 1, since those stations hold one wafer.
            if (sPosition == "Cassette")
            {
                eWaferLocation = EnumWaferLocation.Cassette;
            }
            if (sPosition == "Aligner")
            {
                eWaferLocation = EnumWaferLocation.Aligner;
                iSlotID = 1;
            }
            if (sPosition == "Stage")
            {
                eWaferLocation = EnumWaferLocation.Stage;
                iSlotID = 1;
            }

            // Exceptions from Send or from the two-argument ReadResult are turned into a logged
            // false, so the caller only sees the bool.
            try
            {
                bool bOk = false;

                // Arm A at cassette 2 slot 5 sends "GET AC,5" in the COW dialect or "GETC AC,5" in
                // ZMH. With any other ArmType nothing is sent and bOk stays false.
                if (ArmType == "COW")
                {
                    string sArmCassette = string.Format("{0}{1}", Arm, SwitchStation(eWaferLocation, iCassetteID - 1));
                    string cmd = string.Format("GET {0},{1}\r\n", sArmCassette, iSlotID);
                    _ClientSocketController.Send(cmd);
                    System.Threading.Thread.Sleep(25);
                    string readMsg = _ClientSocketController.Read();
                    bOk = ReadResult(readMsg);

                    CyretixLog.Instance.WriteLog(string.Format("RobotHW Arm:{0}，Position:{1} PickWafer指令{2} 结果:{3} ", sArm, sPosition, cmd, bOk));

                }
                else if (ArmType == "ZMH")
                {
                    string sArmCassette = string.Format("{0}{1}", Arm, SwitchStation(eWaferLocation, iCassetteID - 1));

                    string cmd = string.Format("GETC {0},{1}\r\n", sArmCassette, iSlotID);
                    _ClientSocketController.Send(cmd);
                    System.Threading.Thread.Sleep(25);
                    string readMsg = _ClientSocketController.Read();
                    bOk = ReadResult(readMsg);
                    CyretixLog.Instance.WriteLog(string.Format("RobotHW Arm:{0}，Position:{1} PickWafer指令{2} 结果:{3} ", sArm, sPosition, cmd, bOk));
                }
                // The model changes only after the robot accepts the command. The source is
                // cleared and the arm marked loaded.
                if (bOk)
                {
                    if (sPosition == "Cassette")
                    {
                        // Cassette slots are updated only when both IDs are in range, so an
                        // out-of-range pick in non-safe mode still succeeds without touching the
                        // map.
                        if (iCassetteID >= 1 && iCassetteID <= mCassetteNum && iSlotID >= 1 && iSlotID <= mSlotNum)
                            mCassette[iCassetteID - 1, iSlotID - 1] = 0;
                    }
                    else if (sPosition == "Aligner")
                        mAlignerWaferExist = false;
                    else if (sPosition == "Stage")
                        mStageWaferExist = false;
                    if (sArm == "RightArm")
                        mRightArmWaferExist = true;
                    else if (sArm == "LeftArm")
                        mLeftArmWaferExist = true;
                }
                return bOk;
            }
            catch (Exception ex) {

                // Returning false here leaves every presence flag unchanged.
                CyretixLog.Instance.WriteLog(string.Format("RobitHW PickWafer err try:{0},{1}",ex.Message,ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Mirrors PickWafer for placing a wafer. The arm must be loaded and the target empty in
        /// safe mode, and the command is PUT (COW) or PUTC (ZMH), so arm B at stage sends "PUT
        /// BS,1".
        /// </summary>
        public bool DropWafer(string sPosition = "Cassette", int iCassetteID = 0, int iSlotID = 0, string sArm = "RightArm", bool bSafeMode = false, int iWaferType = 4) {
            if (bSafeMode)
            {
                if (!mInitialize)
                    throw (new Exception("RobotHW Robot还未初始化."));
                if (sArm == "RightArm")
                {
                    if (!mRightArmWaferExist)
                        throw (new Exception("RobotHW RightArm上没有wafer."));
                }
                else
                {
                    if (!mLeftArmWaferExist)
                        throw (new Exception("RobotHW LeftArm上没有wafer."));
                }
                if (sPosition == "Cassette")
                {
                    if (iCassetteID < 1 || iCassetteID > mCassetteNum)
                        throw (new Exception("RobotHW 执行DropWafer时,CassetteID非法."));
                    if (!mMapping[iCassetteID - 1])
                        throw (new Exception("RobotHW 执行DropWafer时,该Cassette还未Mapping."));
                    // A cassette slot must read exactly 0, so both occupied (1) and abnormal (-1)
                    // slots are rejected.
                    if (mCassette[iCassetteID - 1, iSlotID - 1] != 0)
                        throw (new Exception(string.Format("RobotHW 执行DropWafer时,Cassette{0},Slot{1}无可放空位.", iCassetteID, iSlotID)));
                }
                else if (sPosition == "Stage")
                {
                    if (mStageWaferExist)
                        throw (new Exception("RobotHW 执行DropWafer时,Stage无可放空位."));
                    if (CmdSet.STAGE_IS_READY() != true)
                        throw (new Exception("RobotHW 执行PickWafer时,Stage没有就绪."));
                }
                else if (sPosition == "Aligner")
                {
                    if (mAlignerWaferExist)
                        throw (new Exception("RobotHW 执行DropWafer时,Aligner无可放空位."));
                }
            }
            // 执行group切换
            if (!SetCurGroup(iWaferType))
            {
                CyretixLog.Instance.WriteLog(string.Format("RobotHW DropWafer执行SetCurGroup（{0}）返回 false", iWaferType));
                return false;
            }
            string Arm = "A";
            if (sArm == "RightArm") Arm = "A"; else Arm = "B";
            EnumWaferLocation eWaferLocation = EnumWaferLocation.Cassette;
            if (sPosition == "Cassette")
            {
                eWaferLocation = EnumWaferLocation.Cassette;
            }
            if (sPosition == "Aligner")
            {
                eWaferLocation = EnumWaferLocation.Aligner;
                iSlotID = 1;
            }
            if (sPosition == "Stage")
            {
                eWaferLocation = EnumWaferLocation.Stage;
                iSlotID = 1;
            }

            try
            {
                bool bOk = false;
                if (ArmType == "COW")
                {
                    // The station code is built exactly as in PickWafer, so the same cassette and
                    // slot address both directions.
                    string sArmCassette = string.Format("{0}{1}", Arm, SwitchStation(eWaferLocation, iCassetteID - 1));
                    string cmd = string.Format("PUT {0},{1}\r\n", sArmCassette, iSlotID);
                    _ClientSocketController.Send(cmd);
                    System.Threading.Thread.Sleep(25);
                    string readMsg = _ClientSocketController.Read();
                    bOk = ReadResult(readMsg);

                    CyretixLog.Instance.WriteLog(string.Format("RobotHW Arm:{0}，Position:{1} DropWafer指令{2} 结果:{3} ", sArm, sPosition, cmd, bOk));
                }
                else if (ArmType == "ZMH")
                {

                    string sArmCassette = string.Format("{0}{1}", Arm, SwitchStation(eWaferLocation, iCassetteID - 1));
                    string cmd = string.Format("PUTC {0},{1}\r\n", sArmCassette, iSlotID);
                    _ClientSocketController.Send(cmd);
                    System.Threading.Thread.Sleep(25);
                    string readMsg = _ClientSocketController.Read();
                    bOk = ReadResult(readMsg);

                    CyretixLog.Instance.WriteLog(string.Format("RobotHW Arm:{0}，Position:{1} DropWafer指令{2} 结果:{3} ", sArm, sPosition, cmd, bOk));
                }

                // On success the target is marked occupied and the arm empty. Arm names other than
                // "RightArm" and "LeftArm" leave both arm flags as they were.
                if (bOk)
                {
                    if (sPosition == "Cassette")
                    {
                        // The slot is set to 1 only for in-range IDs, which keeps the cached map
                        // consistent for later Mapping calls.
                        if (iCassetteID >= 1 && iCassetteID <= mCassetteNum && iSlotID >= 1 && iSlotID <= mSlotNum)
                            mCassette[iCassetteID - 1, iSlotID - 1] = 1;
                    }
                    else if (sPosition == "Aligner")
                        mAlignerWaferExist = true;
                    else if (sPosition == "Stage")
                        mStageWaferExist = true;
                    if (sArm == "RightArm")
                        mRightArmWaferExist = false;
                    else if (sArm == "LeftArm")
                        mLeftArmWaferExist = false;
                }

                return bOk;
            }
            catch (Exception ex) {
                // Failures are reported only through the log and a false return.
                CyretixLog.Instance.WriteLog(string.Format("RobitHW DropWafer err try:{0},{1}", ex.Message, ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Re-reads aligner and stage presence from the hardware, without the robot's arm sensors.
        /// For machine types other than "COT_ZMH" and "COW", the aligner flag keeps its previous
        /// value.
        /// </summary>
        public void UpdateAlignerStageWaferStatus()
        {
            if (GP.MachineType == "COT_ZMH")
            {
                mAlignerWaferExist = ZMHAligner.Instance.CheckWaferExist();
            }
            else if (GP.MachineType == "COW")
            {
                mAlignerWaferExist = CowAligner.Instance.CheckWaferExist();
            }
            mStageWaferExist = CmdSet.HOLDER_WAFER_EXIST(300);
        }

        /// <summary>
        /// Sends GETST for the station, slot 1, and retries until one reply is accepted, up to 3
        /// attempts. An unrecognized position such as "Stage" keeps the Stage location.
        /// </summary>
        public bool MovePoint(string sPosition = "Vision", string sArm = "RightArm", bool bSafeMode = false, int iWaferType = 4)
        {
            
            if (!SetCurGroup(iWaferType))
                return false;
            string Arm = "A";
            if (sArm == "RightArm") Arm = "A"; else Arm = "B";
            EnumWaferLocation eWaferLocation = EnumWaferLocation.Stage;
            if (sPosition == "Aligner") eWaferLocation = EnumWaferLocation.Aligner;
            if (sPosition == "Waiting") eWaferLocation = EnumWaferLocation.Waiting;
            if (sPosition == "Vision") eWaferLocation = EnumWaferLocation.Vision;

            // Each rejected or empty reply counts one attempt. Three failures in a row return
            // false, and the first accepted reply returns true at once.
            int i = 0;
            while (i < 3)
            {
                // Waiting, Vision and Stage all resolve to the same station code, so they produce
                // the same command.
                string sArmCassette = string.Format("{0}{1}", Arm, SwitchStation(eWaferLocation, 0));
                string cmd = string.Format("GETST {0},{1}\r\n", sArmCassette, 1);
                _ClientSocketController.Send(cmd);
                System.Threading.Thread.Sleep(25);
                string readMsg = _ClientSocketController.Read();
                if(!ReadResult(readMsg))
                   i = i + 1;
                else
                    return true;
            }
            return false;
            
        }
    }
}
