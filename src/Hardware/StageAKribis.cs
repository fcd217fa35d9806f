/*
 * Drives a four-axis motion stage (axes 0, 1 and 2 for X, Y and Z, and axis 4 for rotation)
 * through an ACS SPiiPlus controller over Ethernet, and adds a dispatcher class in front of it.
 * StageAKribis opens the channel and runs homing programs in buffers 1 to 4. When a recipe is
 * loaded, it writes recipe-driven scan variables into buffer 5, and it moves axes point to point.
 * Scans run buffer 5, and the pre-scan runs buffer 6; each waits until the controller program sets
 * its StopFlag variable. StageControl reads the stage type from setup.ini and keeps the one
 * StageAKribis singleton. It forwards motion, IO and variable calls only after a successful
 * initialize, and otherwise returns false or null or does nothing.
 */
using ACS.SPiiPlusNET;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CyretixLib;

namespace NORNERIO.Hardware
{
    /// <summary>
    /// 控制用控制卡
    /// </summary>
    public class StageAKribis : IStage, IDevice
    {
        /// <summary>
        /// Lazily creates the shared instance on first access; StageControl reaches the controller
        /// through this instance, so every caller shares one channel and one connection flag.
        /// </summary>
        public static StageAKribis Instance
        {
            get
            {
                if (mInstance == null) mInstance = new StageAKribis();
                return mInstance;
            }
        }
        private static StageAKribis mInstance = null;
        private static CameraControl myCamera = null;

        #region "Ethernet Connect定义"

        private int AxisNum;
        private Axis Axis;
        public bool IsOpened
        {
            get;
            set;
        } = false;
        /// <summary>
        /// The SPiiPlus API object; every motion, IO and buffer call goes through it. It is created
        /// once in the constructor and reused across Connect and Disconnect cycles.
        /// </summary>
        public Api Ch = null;
        /// <summary>
        /// Records whether OpenCommEthernet succeeded, so Connect does not reopen an open channel
        /// and Disconnect only closes an open one.
        /// </summary>
        private bool bConnected = false;
        /// <summary>
        /// Set true only at the end of a successful STAGE_INITIALIZE and cleared by Close;
        /// StageControl copies it to decide whether to forward calls at all.
        /// </summary>
        public bool m_bInitialize = false;
        private string mLastError = "";
        private const double PRECISION = 0.000001;
        /// <summary>
        /// Sentinel meaning "leave this axis alone": an axis moves only when the absolute value of
        /// its target is below 1000000. The MoveToXYZ default of 1e6 skips the axis, and so does
        /// NaN, the STAGE_MOVE default, because any comparison with NaN is false.
        /// </summary>
        private const double INVALID = 1000000;
        private IntPtr m_hPack = IntPtr.Zero;
        private Mutex m_LocationLock = new Mutex();
        private AutoResetEvent m_EvtStageProcess = new AutoResetEvent(false);
        private Queue<IntPtr> m_qStagePack = new Queue<IntPtr>();

        #endregion

        #region "构造与析构函数"

        /// <summary>
        /// Takes the camera singleton and creates the API object; no connection is made until Open,
        /// Connect or STAGE_INITIALIZE is called.
        /// </summary>
        public StageAKribis()
        {
            myCamera = CameraControl.Instance;
            Ch = new Api();
        }
        /// <summary>
        /// Closes the controller channel if the object is collected while still connected.
        /// </summary>
        ~StageAKribis()
        {
            Disconnect();
        }
        #endregion

        /// <summary>
        /// Only opens the channel: unlike STAGE_INITIALIZE it neither homes the axes nor writes
        /// scan variables, and it leaves m_bInitialize unchanged.
        /// </summary>
        public bool Open()
        {
            if (Connect())
            {
                IsOpened = true;
                return true;
            }
            else
                return false;
        }
        public void Close()
        {
            Disconnect();
            IsOpened = false;
            this.m_bInitialize = false;
        }
        #region "标准接口定义"
        /// <summary>
        /// Connects, homes every axis and then, when a recipe is loaded, pushes the scan setup into
        /// buffer 5 variables for ScanMode1_AOI_BOW to use. Homing finishes before any variable is
        /// written, and a homing failure closes the channel again. An exception, such as one from a
        /// malformed light order or an empty start-position list, shows a message box and returns
        /// false without setting m_bInitialize.
        /// </summary>
        public bool STAGE_INITIALIZE()
        {
            try
            {
                if (!Connect())
                    return false;
                if (!HomeSearch())
                {
                    Disconnect();
                    return false;
                }

                // With no recipe name the scan variables and output reset are skipped, yet
                // initialization still reports success.
                if (GP.RecipeName != "")
                {
                    // Every cell in the first three columns starts at 9, so rows or columns that
                    // the order string leaves out are sent as 9.
                    int[,] lightMatrix = new int[4, 4];
                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            lightMatrix[i, j] = 9;
                        }
                    }
                    // Rows are separated by ';' and values by ','. For example "1,2,3;4,5" gives
                    // row 0 = 1,2,3 and row 1 = 4,5,9, while rows 2 and 3 stay 9,9,9. More than
                    // four rows, or more than four values in a row, throws
                    // IndexOutOfRangeException, and a non-number throws FormatException.
                    string[] sArr = GP.AoiLightZ.slightOrder.Split(';');
                    for (int i = 0; i < sArr.Length; i++)
                    {
                        string[] ss = sArr[i].Split(',');
                        for (int j = 0; j < ss.Length; j++)
                        {
                            lightMatrix[i, j] = int.Parse(ss[j]);
                        }
                    }

                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            // Each cell of the 4x3 block is written on its own into the
                            // lightmatrix array of buffer 5. The from and to indices are equal, so
                            // only that element changes; column 3 of the local array is never
                            // sent.
                            Ch.WriteVariable(lightMatrix[i, j], "lightmatrix", ProgramBuffer.ACSC_BUFFER_5, i, i, j, j);
                        }
                    }
                    Ch.WriteVariable(GP.Stage.StageXStep, "StageXStep", ProgramBuffer.ACSC_BUFFER_5);
                    Ch.WriteVariable(GP.Stage.StageYStep, "PosDist", ProgramBuffer.ACSC_BUFFER_5);
                    // ScanLineNum is the number of start positions, and the next line reads
                    // element 0, so this block needs at least one start position.
                    Ch.WriteVariable(GP.m_lstStartGrabPos.Count, "ScanLineNum", ProgramBuffer.ACSC_BUFFER_5);
                    Ch.WriteVariable(GP.m_lstStartGrabPos[0].LineStartX, "StageX0", ProgramBuffer.ACSC_BUFFER_5);
                    Ch.WriteVariable(GP.Stage.StageMoveVelocity, "moveV", ProgramBuffer.ACSC_BUFFER_5);
                    Ch.WriteVariable(GP.Stage.StageScanVelocity, "scanV", ProgramBuffer.ACSC_BUFFER_5);
                    Ch.WriteVariable(GP.Camera.ChannelNum, "Channelnums", ProgramBuffer.ACSC_BUFFER_5);

                    // For each scan line i, its start Y goes into TrigPosNP[i] and its point count
                    // into PointNum[i].
                    for (int i = 0; i < GP.m_lstStartGrabPos.Count; i++)
                    {
                        Ch.WriteVariable(GP.m_lstStartGrabPos[i].LineStartY, "TrigPosNP", ProgramBuffer.ACSC_BUFFER_5, i, i);
                        Ch.WriteVariable(GP.m_lstStartGrabPos[i].pointsInLine, "PointNum", ProgramBuffer.ACSC_BUFFER_5, i, i);
                    }
                    // Clears outputs 0 to 7 on output port 0 through STAGE_WRITE_IO.
                    for (int i = 0; i < 8; i++)
                    {
                        STAGE_WRITE_IO(i, false);
                    }
                }      

                m_bInitialize = true;
                return true;
            }
            catch (Exception ex)
            {
                // MessageBox.Show blocks, so this call does not return until the operator closes
                // the box.
                System.Windows.Forms.MessageBox.Show(ex.Message + ex.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Home和终止限位
        /// </summary>
        /// <returns></returns>
        private bool HomeSearch()
        {
            IndexStates nState = Ch.GetIndexState(Axis.ACSC_AXIS_0);
            try
            {
                // The four homing programs in buffers 1 to 4 run on separate tasks so the axes
                // home in parallel, and each task waits up to 50 s for its buffer to end. A
                // failure in buffers 1 to 3 surfaces from WaitAll as an exception and returns
                // false. An error in buffer 4 is caught inside its own task, which still reports
                // success.
                Task<bool> result = Task.Factory.StartNew(() =>
                {
                Ch.RunBuffer(ProgramBuffer.ACSC_BUFFER_1, null);//Home程序
                Ch.WaitProgramEnd(ProgramBuffer.ACSC_BUFFER_1, 50000);
                    return true;
                }

                );
                Task<bool> result2 = Task.Factory.StartNew(() =>
                {
                Ch.RunBuffer(ProgramBuffer.ACSC_BUFFER_2, null);//Home程序
                Ch.WaitProgramEnd(ProgramBuffer.ACSC_BUFFER_2, 50000);
                    return true;
                }

                );
                Task<bool> result3 = Task.Factory.StartNew(() =>
                {
                Ch.RunBuffer(ProgramBuffer.ACSC_BUFFER_3, null);//Home程序
                Ch.WaitProgramEnd(ProgramBuffer.ACSC_BUFFER_3, 50000);
                    return true;
                }

                );
                Task<bool> result4 = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Ch.RunBuffer(ProgramBuffer.ACSC_BUFFER_4, null);//Home程序
                        Ch.WaitProgramEnd(ProgramBuffer.ACSC_BUFFER_4, 50000);
                    }
                    catch (Exception ex)
                    {

                    }


                    return true;
                }

                );
                Task.WaitAll(result, result2, result3, result4);
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 移动到XYZT特定位置
        /// </summary>
        /// <param name="StageReadyX"></param>
        /// <param name="StageReadyY"></param>
        /// <param name="StageReadyZ"></param>
        /// <param name="StageReadyThelta"></param>
        /// <returns></returns>
        public bool STAGE_MOVETO_READY(double StageReadyX, double StageReadyY, double StageReadyZ, double StageReadyThelta)
        {
            
            // Delegates to MoveToXYZ, so X and Y move together when both are given, and any target
            // at or beyond the sentinel leaves its axis still.
            return MoveToXYZ(StageReadyX, StageReadyY, StageReadyZ, StageReadyThelta);
        }
        /// <summary>
        /// Returns true only when each of the four feedback positions differs from its target by
        /// strictly less than 0.15. For example, with an X target of 10.00, a reading of 10.12
        /// passes and 10.15 fails. A failed position read returns false. If only the rotation axis
        /// cannot be read, its position counts as 0. Both the raw positions and the differences are
        /// logged.
        /// </summary>
        public bool STAGE_IS_READY(double StageReadyX, double StageReadyY, double StageReadyZ, double StageThelta)
        {
            double[] pos = LocateXYZ();
            if (pos == null)
                return false;
            CyretixLog.Instance.WriteLog(string.Format("LocateXYZ:[{0}]-[{1}]-[{2}]-[{3}]", pos[0], pos[1], pos[2], pos[3]));
            double fx, fy, fz, fThelta;
            fx = pos[0]; fy = pos[1]; fz = pos[2]; fThelta = pos[3];
            double error = 0.15;
            CyretixLog.Instance.WriteLog(string.Format("LocateXYZ:[{0}]-[{1}]-[{2}]-[{3}]", StageReadyX - fx, StageReadyY - fy, StageReadyZ - fz, StageThelta - fThelta));
            if ((Math.Abs(StageReadyX - fx) < error) && (Math.Abs(StageReadyY - fy) < error) && (Math.Abs(StageReadyZ - fz) < error)
                && (Math.Abs(StageThelta - fThelta) < error))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Forwards to the channel with the buffer number cast to ProgramBuffer, so buffer 5 here
        /// is the same buffer that STAGE_INITIALIZE and the scan use.
        /// </summary>
        public void WriteVariable(object obj, string sName, int buffer, int a = -1, int b = -1, int c = -1, int d = -1)
        {
            Ch.WriteVariable(obj, sName, (ProgramBuffer)buffer, a, b, c, d);
        }
        public void CompileBuffer(int buffer)
        {
            Ch.CompileBuffer((ProgramBuffer)buffer);
        }
        /// <summary>
        /// Reads back bit iPort of output port 0, the same bit STAGE_WRITE_IO sets, and returns
        /// true only for the value 1.
        /// </summary>
        public bool STAGE_READ_IO(int iPort)
        {
            if (Ch.GetOutput(0, iPort) == 1)
                return true;
            return false;
        }
        public void STAGE_WRITE_IO(int iPort, bool bValue)
        {
            Ch.SetOutput(0, iPort, bValue == true ? 1 : 0);
        }
        /// <summary>
        /// 运动到指定XY,XY为毫米单位
        /// </summary>
        /// <param name="fx"></param>
        /// <param name="fy"></param>
        /// <returns></returns>
        public bool STAGE_MOVE(double fx = double.NaN, double fy = double.NaN, double fz = double.NaN, double fThelta = double.NaN, bool bPluginAsyncFlag = false)
        {
            // With bPluginAsyncFlag set, the move runs on a new thread and true is returned at
            // once, before the motion finishes and whatever MoveToXYZ reports. Only the
            // synchronous path returns the real result.
            if (bPluginAsyncFlag == true)
            {
                Thread t = new Thread(() => { MoveToXYZ(fx, fy, fz, fThelta); });
                t.Start();                
            }
            else
            {
                return MoveToXYZ(fx, fy, fz, fThelta);
            }

            return true;
        }

        /// <summary>
        /// 运动到指定XY,XY为毫米单位
        /// </summary>
        /// <param name="fx"></param>
        /// <param name="fy"></param>
        /// <returns></returns>
        private bool MoveToXYZ(double fx = INVALID, double fy = INVALID, double fz = INVALID, double fThelta = INVALID)
        {
            // Moves X and Y first, either as one coordinated motion or one after the other.
            // Rotation then runs on a worker task while Z moves on this thread, and the method
            // waits for both. Each axis wait allows up to 10 s, and an exception anywhere outside
            // the rotation task is logged and gives false.
            try
            {
                // Both X and Y must be valid for the coordinated move; if only one is valid, the
                // else branch moves that axis alone.
                if (Math.Abs(fx) < INVALID && Math.Abs(fy) < INVALID)
                {
                    // The axis list ends with ACSC_NONE, which the SPiiPlus multi-axis calls take
                    // as the end marker, and points holds one target for each real axis.
                    Axis[] axes = new Axis[3] { Axis.ACSC_AXIS_0, Axis.ACSC_AXIS_1, Axis.ACSC_NONE };
                    double[] points = new double[2] { fx, fy };
                    Ch.EnableM(axes);
                    // The profile is set on axis 0 only, the first axis of the group, using the
                    // move velocity.
                    Ch.SetVelocity(Axis.ACSC_AXIS_0, GP.Stage.StageMoveVelocity);
                    Ch.SetAcceleration(Axis.ACSC_AXIS_0, 1000);
                    Ch.SetDeceleration(Axis.ACSC_AXIS_0, 1000);
                    Ch.SetKillDeceleration(Axis.ACSC_AXIS_0, 5000);
                    Ch.SetJerk(Axis.ACSC_AXIS_0, 10000);
                    Ch.ToPointM(MotionFlags.ACSC_NONE, axes, points);
                    Ch.WaitMotionEnd(Axis.ACSC_AXIS_0, 10000);
                    Ch.WaitMotionEnd(Axis.ACSC_AXIS_1, 10000);
                    Ch.EndSequenceM(axes);
                }
                else
                {
                    if (Math.Abs(fx) < INVALID)
                    {
                        Ch.Enable(Axis.ACSC_AXIS_0);
                        Ch.SetVelocity(Axis.ACSC_AXIS_0, GP.Stage.StageMoveVelocity);
                        Ch.SetAcceleration(Axis.ACSC_AXIS_0, 1000);
                        Ch.SetDeceleration(Axis.ACSC_AXIS_0, 1000);
                        Ch.SetKillDeceleration(Axis.ACSC_AXIS_0, 5000);
                        Ch.SetJerk(Axis.ACSC_AXIS_0, 10000);
                        Ch.ToPoint(MotionFlags.ACSC_NONE, Axis.ACSC_AXIS_0, fx);
                        Ch.WaitMotionEnd(Axis.ACSC_AXIS_0, 10000);
                        Ch.EndSequence(Axis.ACSC_AXIS_0);
                    }
                    if (Math.Abs(fy) < INVALID)
                    {
                        Ch.Enable(Axis.ACSC_AXIS_1);
                        // A lone Y move uses the scan velocity, whereas a lone X move uses the
                        // move velocity.
                        Ch.SetVelocity(Axis.ACSC_AXIS_1, GP.Stage.StageScanVelocity);
                        Ch.SetAcceleration(Axis.ACSC_AXIS_1, 1000);
                        Ch.SetDeceleration(Axis.ACSC_AXIS_1, 1000);
                        Ch.SetKillDeceleration(Axis.ACSC_AXIS_1, 5000);
                        Ch.SetJerk(Axis.ACSC_AXIS_1, 10000);
                        Ch.ToPoint(MotionFlags.ACSC_NONE, Axis.ACSC_AXIS_1, fy);
                        Ch.WaitMotionEnd(Axis.ACSC_AXIS_1, 10000);
                        Ch.EndSequence(Axis.ACSC_AXIS_1);
                    }
                }
                //旋转单轴运动
                Task<bool> result = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Rotation uses fixed velocity 15 and acceleration 100. An exception on
                        // this task is stored in mLastError and becomes a false result instead of
                        // escaping.
                        if (Math.Abs(fThelta) < INVALID)
                        {
                            Ch.Enable(Axis.ACSC_AXIS_4);
                            Ch.SetVelocity(Axis.ACSC_AXIS_4, 15);
                            Ch.SetAcceleration(Axis.ACSC_AXIS_4, 100);
                            Ch.SetDeceleration(Axis.ACSC_AXIS_4, 100);
                            Ch.SetKillDeceleration(Axis.ACSC_AXIS_4, 500);
                            Ch.SetJerk(Axis.ACSC_AXIS_4, 1000);
                            Ch.ToPoint(MotionFlags.ACSC_NONE, Axis.ACSC_AXIS_4, fThelta);
                            Ch.WaitMotionEnd(Axis.ACSC_AXIS_4, 10000);
                            Ch.EndSequence(Axis.ACSC_AXIS_4);
                        }
                    }
                    catch (Exception ex)
                    {
                        mLastError = ex.Message + ex.StackTrace + ex.Source;
                        return false;
                    }
                    return true;
                }

                );
                //Z轴单轴运动
                if (Math.Abs(fz) < INVALID)
                {
                    // Z moves on the calling thread while the rotation task runs. An exception
                    // here goes to the outer catch, which logs it and returns false without
                    // waiting for the rotation task.
                    Ch.Enable(Axis.ACSC_AXIS_2);
                    Ch.SetVelocity(Axis.ACSC_AXIS_2, 15);
                    Ch.SetAcceleration(Axis.ACSC_AXIS_2, 100);
                    Ch.SetDeceleration(Axis.ACSC_AXIS_2, 100);
                    Ch.SetKillDeceleration(Axis.ACSC_AXIS_2, 500);
                    Ch.SetJerk(Axis.ACSC_AXIS_2, 1000);
                    Ch.ToPoint(MotionFlags.ACSC_NONE, Axis.ACSC_AXIS_2, fz);
                    Ch.WaitMotionEnd(Axis.ACSC_AXIS_2, 10000);
                    Ch.EndSequence(Axis.ACSC_AXIS_2);
                }
                // A rotation failure turns the result false only after both moves have ended.
                Task.WaitAll(result);
                if (!result.Result)
                    return false;
            }
            catch (Exception ex)
            {
                mLastError = ex.Message + ex.StackTrace + ex.Source;
                CyretixLog.Instance.WriteLog(mLastError);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Moves Z alone, at Speed when it is positive and at 15 otherwise. A NaN target, or one at
        /// or beyond the sentinel, returns false with no motion. The enable and profile calls sit
        /// outside the try, so their exceptions reach the caller rather than becoming false.
        /// </summary>
        public bool STAGE_MOVEDZ(double fz, double Speed=0)
        {
            if (Math.Abs(fz) < INVALID)
            {
                Ch.Enable(Axis.ACSC_AXIS_2);
                Ch.SetVelocity(Axis.ACSC_AXIS_2, Speed > 0 ? Speed : 15);   // Speed=0: 默认速度15
                Ch.SetAcceleration(Axis.ACSC_AXIS_2, 100);
                Ch.SetDeceleration(Axis.ACSC_AXIS_2, 100);
                Ch.SetKillDeceleration(Axis.ACSC_AXIS_2, 500);
                Ch.SetJerk(Axis.ACSC_AXIS_2, 1000);
                try
                {
                    Ch.ToPoint(MotionFlags.ACSC_NONE, Axis.ACSC_AXIS_2, fz);
                    Ch.WaitMotionEnd(Axis.ACSC_AXIS_2, 10000);
                    Ch.EndSequence(Axis.ACSC_AXIS_2);
                }
                catch (Exception ex)
                {
                    mLastError = ex.Message + ex.StackTrace + ex.Source;
                    CyretixLog.Instance.WriteLog(mLastError);
                    return false;
                }
                return true;
            }
            else
                return false;
        }
        #endregion

        #region "略配置函数"


        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        private bool Connect()
        {
            // Opens the channel to the address and port held in GP only once; later calls return
            // true without reconnecting. A COM or ACS error is shown through ErrorMsg and returns
            // false.
            if (!bConnected)
            {
                try
                {
                    Ch.OpenCommEthernet(GP.StageIpAddr, GP.StagePort);
                    bConnected = true;
                }
                catch (COMException ex)
                {
                    ErrorMsg(ex);
                    bConnected = false;
                    return false;
                }
                catch (ACSException ex)
                {
                    ErrorMsg(ex);
                    bConnected = false;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        private void Disconnect()
        {
            // Closes only an open channel. A COM error still marks it closed, so the next Connect
            // tries to open it again.
            if (Ch == null)
                return;
            if (bConnected)
            {
                try
                {
                    Ch.CloseComm();
                    bConnected = false;
                }
                catch (COMException ex)
                {
                    bConnected = false;
                    ErrorMsg(ex);
                }
            }
        }
        /// <summary>
        /// Returns feedback positions as [X, Y, Z, rotation], read from axes 0, 1, 2 and 4. If only
        /// the rotation read fails, its slot becomes 0 and the rest are kept. A failure on any of
        /// the first three axes returns null, with the message left in mLastError.
        /// </summary>
        private double[] LocateXYZ(bool bLocateX = true, bool bLocateY = true, bool bLocateZ = true)
        {
            double[] pos = new double[4];
            try
            {
                pos[0] = Ch.GetFPosition(Axis.ACSC_AXIS_0);
                pos[1] = Ch.GetFPosition(Axis.ACSC_AXIS_1);
                pos[2] = Ch.GetFPosition(Axis.ACSC_AXIS_2);
                try
                {
                    pos[3] = Ch.GetFPosition(Axis.ACSC_AXIS_4);
                }
                catch (Exception ex1)
                {
                    mLastError = ex1.Message + ex1.StackTrace + ex1.Source;
                    pos[3] = 0;//旋转轴不存在
                }
            }
            catch (Exception ex)
            {
                mLastError = ex.Message + ex.StackTrace + ex.Source;
                pos = null;
            }
            return pos;
        }
        public double[] STAGE_LOCATION(bool bLocateX = true, bool bLocateY = true, bool bLocateZ = true)
        {
            
            return LocateXYZ(bLocateX, bLocateY, bLocateZ);
        }
        public bool STAGE_SCAN_AOI(int iRunID, int iScanID)
        {
            return ScanMode1_AOI_BOW(iRunID,iScanID);
        }
        /// <summary>
        /// AOI往复运动
        /// </summary>
        public void STAGE_PRE_SCAN()
        {
            // Stops buffer 6 before running it, so each call starts the program from the top.
            // After 100 ms it checks StopFlag every 10 ms and blocks, with no time limit, until
            // the program sets it to a nonzero value.
            Ch.StopBuffer(ProgramBuffer.ACSC_BUFFER_6);
            
            Ch.RunBuffer(ProgramBuffer.ACSC_BUFFER_6,null);//AOI Z轴运动程序
            System.Threading.Thread.Sleep(100);
            int nStopFlag = 0;
            while (nStopFlag == 0)
            {
                System.Threading.Thread.Sleep(10);
                nStopFlag = (int)Ch.ReadVariable("StopFlag", ProgramBuffer.ACSC_BUFFER_6);
            }
        }
        /// <summary>
        /// Runs one AOI scan: Z to StageZ0, rotation to StageThelta0 unless the machine type is
        /// "COW", camera scan begin, the buffer 5 program, then camera scan end. A failed Z move
        /// returns false before anything else happens. A rotation error is only logged and the scan
        /// goes on. Once the buffer is started, the method waits for StopFlag with no time limit
        /// and then returns true.
        /// </summary>
        private bool ScanMode1_AOI_BOW(int iRunID, int iScanID)
        {
            //初始化Z值
            if (!STAGE_MOVEDZ(GP.Stage.StageZ0))
                return false;

            try
            {
                //N3的5X4X新模式，机器盘类型因为旋转正好在90度位置磨合，影响fZ0的计算值
                if (GP.MachineType != "COW")
                {
                #region "缺陷测试"
                // This rotation move uses whatever profile axis 4 last had and allows up to 30 s.
                Ch.Enable(Axis.ACSC_AXIS_4);
                Ch.ToPoint(MotionFlags.ACSC_NONE, Axis.ACSC_AXIS_4, GP.Stage.StageThelta0);
                Ch.WaitMotionEnd(Axis.ACSC_AXIS_4, 30000);
                Ch.EndSequence(Axis.ACSC_AXIS_4);

                #endregion "缺陷测试"
                }

            }
            catch (Exception ex)
            {
                CyretixLog.Instance.WriteLog(string.Format("旋转轴回到检测起始位置{0}，异常{1}-{2}", GP.Stage.StageThelta0, ex.Message, ex.StackTrace));
            }
            GP.waferlog = "Stage移动到起始位置，-准备开始扫描……";
            CyretixLog.Instance.WriteLog(GP.waferlog);
            CameraControl.Instance.CAMERA_SCANBEGIN(iRunID,iScanID);

            // Buffer 5 is stopped, then started 100 ms later, and holds the light matrix, step,
            // velocity and trigger variables that STAGE_INITIALIZE wrote.
            Ch.StopBuffer(ProgramBuffer.ACSC_BUFFER_5);

            GP.waferlog = "Stage-StopBuffer5，-开始扫描……";
            CyretixLog.Instance.WriteLog(GP.waferlog);

            System.Threading.Thread.Sleep(100);
            Ch.RunBuffer(ProgramBuffer.ACSC_BUFFER_5, null);//AOI往复运动程序
            int nStopFlag = 0;
            while (nStopFlag == 0)
            {
                System.Threading.Thread.Sleep(10);
                nStopFlag = (int)Ch.ReadVariable("StopFlag", ProgramBuffer.ACSC_BUFFER_5);
            }

            // The camera is told the scan has ended only after StopFlag becomes nonzero.
            CameraControl.Instance.CAMERA_SCANEND(iRunID, iScanID);

            GP.waferlog = "Stage扫描结束";
            CyretixLog.Instance.WriteLog(GP.waferlog);
            return true;
        }

        /// <summary>
        /// 错误处理
        /// 此功能还是尽量的取消。或者是打LOG，放到EMS报警里面。出现类似的Message box。都有可能会造成设备停顿。导致设备效率下降
        /// </summary>
        /// <param name="Ex"></param>
        private void ErrorMsg(COMException Ex)
        {                  
            // Builds a message from the source, the message text and the error code in hex; for
            // example, ErrorCode 255 gives "HRESULT:0xFF". MessageBox.Show then blocks the calling
            // thread until the box titled EnableEvent is closed.
            string sMsg = string.Format("Error from {0}\n\r", Ex.Source);
            sMsg += Ex.Message + "\n\r";
            sMsg += "HRESULT:" + string.Format("0x{0:X}", Ex.ErrorCode);
            System.Windows.Forms.MessageBox.Show(sMsg, "EnableEvent");
        }
        /// <summary>
        /// 错误处理
        /// 此功能还是尽量的取消。或者是打LOG，放到EMS报警里面。出现类似的Message box。都有可能会造成设备停顿。导致设备效率下降
        /// </summary>
        /// <param name="Ex"></param>
        private void ErrorMsg(ACSException Ex)
        {
            // Same format as the COM overload, using the ACS exception's source, message and error
            // code.
            string sMsg = String.Format("Error from {0}\n\r", Ex.Source);
            sMsg += Ex.Message + "\n\r";
            sMsg += "HRESULT:" + string.Format("0x{0:X}", Ex.ErrorCode);
            System.Windows.Forms.MessageBox.Show(sMsg, "EnableEvent");
        }


        #endregion
    }
    /// <summary>
    /// 应该是一个封装类，通过配置，实现调度真正的Stage
    /// 如果能把真正的Stage作为插件...通过配置加载，那最好...那就封装成插件
    /// </summary>
    public class StageControl
    {
        /// <summary>
        /// Lazily created shared dispatcher, so every caller sees the same stage type and
        /// initialize flag.
        /// </summary>
        public static StageControl Instance
        {
            get
            {
                if (mInstance == null) mInstance = new StageControl();
                return mInstance;
            }
        }
        private static StageControl mInstance = null;
        /// <summary>
        /// Starts as AKribis, so Close reaches the AKribis stage even before STAGE_INITIALIZE has
        /// read the config.
        /// </summary>
        string sStageType = "AKribis";
        StageAKribis AkrStage = null;
        /// <summary>
        /// Gate for every forwarding method below; it mirrors StageAKribis.m_bInitialize after
        /// STAGE_INITIALIZE or Close.
        /// </summary>
        public bool mInitialize = false;

        public StageControl()
        {

        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public bool STAGE_INITIALIZE()
        {
            // Reads StageType from the CyretixStage section of config\setup.ini in the application
            // folder, with AKribis as the default. Any other type returns false and leaves
            // AkrStage null.
            CyretixIniFile inifile = new CyretixIniFile();
            string fileName = AppDomain.CurrentDomain.BaseDirectory + "config\\setup.ini";
            inifile.CreateFile(fileName);
            sStageType = inifile.GetString("CyretixStage", "StageType", "AKribis");
            if (sStageType == "AKribis")
            {
                AkrStage = StageAKribis.Instance;
                // Success is taken from m_bInitialize rather than from the return value; both are
                // true only when connect, homing and the variable writes all succeeded.
                AkrStage.STAGE_INITIALIZE();
                mInitialize = AkrStage.m_bInitialize;
                return mInitialize;
            }
            return false;
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // Closes the stage whether or not it was initialized, then copies the flag Close has
            // just cleared, which blocks every forwarding call until the next initialize.
            if (sStageType == "AKribis")
            {
                AkrStage = StageAKribis.Instance;
                AkrStage.Close();
                mInitialize = AkrStage.m_bInitialize;
            }
        }
        #region "标准接口定义"
        /// <summary>
        /// 运动到指定READYXYZT 。 XY为um,ZT为度
        /// </summary>
        /// <param name="StageReadyX"></param>
        /// <param name="StageReadyY"></param>
        /// <param name="StageReadyZ"></param>
        /// <param name="StageReadyThelta"></param>
        /// <returns></returns>
        public bool STAGE_MOVETO_READY(double StageReadyX, double StageReadyY, double StageReadyZ, double StageReadyThelta)
        {
            // Each forwarding method below follows the same rule: a stage type other than AKribis,
            // or an uninitialized stage, gives false, null or no action without touching the
            // controller.
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    return AkrStage.STAGE_MOVETO_READY(StageReadyX, StageReadyY, StageReadyZ, StageReadyThelta);
            }
            return false;
        }
        /// <summary>
        /// 查询XYZT
        /// </summary>
        /// <param name="StageReadyX"></param>
        /// <param name="StageReadyY"></param>
        /// <param name="StageReadyZ"></param>
        /// <param name="StageThelta"></param>
        /// <returns></returns>
        public bool STAGE_IS_READY(double StageReadyX, double StageReadyY, double StageReadyZ, double StageThelta)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    return AkrStage.STAGE_IS_READY(StageReadyX, StageReadyY, StageReadyZ, StageThelta);
            }
            return false;
        }
        /// <summary>
        /// 写变量
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="sName"></param>
        /// <param name="buffer"></param>
        public void WriteVariable(object obj, string sName, int buffer, int a = -1, int b = -1, int c = -1, int d = -1)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    AkrStage.WriteVariable(obj, sName, buffer, a, b, c, d);
            }
        }
        public void CompileBuffer(int buffer)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    AkrStage.CompileBuffer(buffer);
            }
        }
        public bool STAGE_READ_IO(int iPort)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    return AkrStage.STAGE_READ_IO(iPort);
            }
            return false;
        }
        public void STAGE_WRITE_IO(int iPort, bool bValue)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    AkrStage.STAGE_WRITE_IO(iPort, bValue);
            }
        }
        /// <summary>
        /// 运动轴
        /// </summary>
        /// <param name="fx"></param>
        /// <param name="fy"></param>
        /// <param name="fz"></param>
        /// <param name="fThelta"></param>
        /// <returns></returns>
        public bool STAGE_MOVE(double fx = double.NaN, double fy = double.NaN, double fz = double.NaN, double fThelta = double.NaN, bool bPluginAsyncFlag = false)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    return AkrStage.STAGE_MOVE(fx,fy,fz,fThelta,bPluginAsyncFlag);
            }
            return false;
        }
        public bool STAGE_MOVEDZ(double fz, double Speed = 0)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    return AkrStage.STAGE_MOVEDZ(fz,Speed);
            }
            return false;
        }
        /// <summary>
        /// 查询XYZ
        /// </summary>
        /// <param name="bLocateX"></param>
        /// <param name="bLocateY"></param>
        /// <param name="bLocateZ"></param>
        /// <returns></returns>
        public double[] STAGE_LOCATION(bool bLocateX = true, bool bLocateY = true, bool bLocateZ = true)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    return AkrStage.STAGE_LOCATION(bLocateX, bLocateY, bLocateZ);
            }
            return null;
        }
        public bool STAGE_SCAN_AOI(int iRunID, int iScanID)
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    return AkrStage.STAGE_SCAN_AOI(iRunID,iScanID);
            }
            return false;
        }
        public void STAGE_PRE_SCAN()
        {
            if (sStageType == "AKribis")
            {
                if (mInitialize)
                    AkrStage.STAGE_PRE_SCAN();
            }

        }
        #endregion
    }
}
