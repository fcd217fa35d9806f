// Stand-in for ACS Motion Control's SPiiPlus .NET library (ACS.SPiiPlusNET): the members StageAKribis.cs calls, driving a
// simulated controller in the caller's process (Controller.Sim). Axes move at their set velocity (ToPointM: vector
// motion at the leading axis' velocity), variables are kept per program buffer, buffers 1-4 home axes 0, 1, 2 and 4,
// buffers 5 and 6 run the bow (back-and-forth) scan from their variables and end by setting StopFlag = 1 (RunBuffer
// returns once the program has begun, i.e. StopFlag is back to 0).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ACS.SPiiPlusNET
{
    public enum Axis { ACSC_NONE = -1, ACSC_AXIS_0 = 0, ACSC_AXIS_1 = 1, ACSC_AXIS_2 = 2, ACSC_AXIS_3 = 3, ACSC_AXIS_4 = 4 }
    public enum ProgramBuffer
    {
        ACSC_NONE = -1, ACSC_BUFFER_0 = 0, ACSC_BUFFER_1, ACSC_BUFFER_2, ACSC_BUFFER_3, ACSC_BUFFER_4,
        ACSC_BUFFER_5, ACSC_BUFFER_6, ACSC_BUFFER_7, ACSC_BUFFER_8, ACSC_BUFFER_9
    }
    [Flags] public enum MotionFlags { ACSC_NONE = 0 }
    [Flags] public enum IndexStates { ACSC_NONE = 0, ACSC_HOMED = 1 }

    public class ACSException : Exception
    {
        public const int NOT_CONNECTED = 3001, CONNECT_FAILED = 3002, MOTOR_DISABLED = 3003, TIMEOUT = 3004,
            NO_VARIABLE = 3005, NO_PROGRAM = 3006, PROGRAM_RUNNING = 3007, BAD_ARGUMENT = 3008;
        public int ErrorCode { get; private set; }
        public ACSException(int iCode, string sMsg) : base(sMsg) { ErrorCode = iCode; Source = "ACS.SPiiPlusNET"; }
    }

    /// <summary>与控制器的一个连接</summary>
    public class Api
    {
        private Controller m_Ctl = null;
        private Controller C { get { if (m_Ctl == null) throw new ACSException(ACSException.NOT_CONNECTED, "Not connected"); return m_Ctl; } }

        public void OpenCommEthernet(string sAddress, int iPort) { m_Ctl = Controller.Sim.Connect(sAddress, iPort); }
        public void CloseComm() { if (C != null) m_Ctl = null; }   // 未连接时C抛出异常

        public void Enable(Axis a) { C.Ax(a).Enabled = true; }
        public void EnableM(Axis[] axes) { foreach (Axis a in Controller.List(axes)) Enable(a); }
        public void SetVelocity(Axis a, double v) { C.Ax(a).Vel = v; }
        /// <summary>
        /// In this stub the acceleration, deceleration, kill-deceleration and jerk values are
        /// ignored once the axis index is checked, and motion runs at full velocity from start to
        /// end. SPiiPlus applies these values to the axis motion profile.
        /// </summary>
        public void SetAcceleration(Axis a, double v) { C.Ax(a); }
        public void SetDeceleration(Axis a, double v) { C.Ax(a); }
        public void SetKillDeceleration(Axis a, double v) { C.Ax(a); }
        public void SetJerk(Axis a, double v) { C.Ax(a); }
        public void ToPoint(MotionFlags f, Axis a, double point) { C.Move(new[] { a }, new[] { point }); }
        public void ToPointM(MotionFlags f, Axis[] axes, double[] points) { C.Move(Controller.List(axes).ToArray(), points); }
        public void WaitMotionEnd(Axis a, int iTimeout) { C.WaitMotionEnd(a, iTimeout, null); }
        public void EndSequence(Axis a) { C.Ax(a); }
        public void EndSequenceM(Axis[] axes) { foreach (Axis a in Controller.List(axes)) C.Ax(a); }
        public double GetFPosition(Axis a) { return C.Ax(a).At(Controller.Now); }
        public IndexStates GetIndexState(Axis a) { return C.Ax(a).Homed ? IndexStates.ACSC_HOMED : IndexStates.ACSC_NONE; }

        public void WriteVariable(object value, string sName, ProgramBuffer buf, int from1 = -1, int to1 = -1, int from2 = -1, int to2 = -1)
        {
            C.Write(value, sName, buf, from1, to1, from2, to2);
        }
        public object ReadVariable(string sName, ProgramBuffer buf, int from1 = -1, int to1 = -1, int from2 = -1, int to2 = -1)
        {
            // to1 and to2 are ignored in this stub, so only the single element at from1, from2
            // comes back. SPiiPlus returns the whole requested range as an array.
            return C.Read(sName, buf, from1, from2);
        }
        public void CompileBuffer(ProgramBuffer buf)
        {
            // Nothing is compiled in this stub; it only checks that the buffer has a program.
            // SPiiPlus compiles the program text held in the buffer.
            if (C.Buf(buf).Program == null) throw new ACSException(ACSException.NO_PROGRAM, "No program in buffer " + (int)buf);
        }
        /// <summary>
        /// The label is ignored in this stub, and every program starts from its beginning. SPiiPlus
        /// starts execution at the given label.
        /// </summary>
        public void RunBuffer(ProgramBuffer buf, string sLabel) { C.Run(buf); }
        public void StopBuffer(ProgramBuffer buf) { C.Stop(buf); }
        public void WaitProgramEnd(ProgramBuffer buf, int iTimeout)
        {
            Thread t = C.Buf(buf).Task;
            if (t != null && !t.Join(iTimeout)) throw new ACSException(ACSException.TIMEOUT, "Program in buffer " + (int)buf + " did not end");
        }
        public int GetOutput(int iPort, int iBit) { return (C.OutPort(iPort, iBit) >> iBit) & 1; }
        public void SetOutput(int iPort, int iBit, int iValue)
        {
            lock (C) { C.OutPort(iPort, iBit); C.Outputs[iPort] = iValue != 0 ? C.Outputs[iPort] | (1 << iBit) : C.Outputs[iPort] & ~(1 << iBit); }
        }
    }

    /// <summary>模拟的SPiiPlus控制器</summary>
    public class Controller
    {
        public static readonly Controller Sim = new Controller();
        private static readonly Stopwatch m_Clock = Stopwatch.StartNew();
        public static double Now { get { return m_Clock.Elapsed.TotalSeconds; } }

        public string Address = "127.0.0.1";
        public int Port = 7700;
        public readonly AxisState[] Axes = new AxisState[5];
        public readonly int[] Outputs = new int[4];
        private readonly Dictionary<int, BufferState> m_Bufs = new Dictionary<int, BufferState>();

        public class AxisState
        {
            public bool Enabled, Homed, Fault;   // Fault: 驱动器故障，运动被拒绝
            public double Vel = 100;
            public double P0, P1, T0, T1;   // 当前运动段：起点、终点、起止时间
            /// <summary>
            /// Position moves in a straight line between P0 and P1 over T0 to T1, with no
            /// acceleration or deceleration phase, unlike the profiled motion of a real SPiiPlus
            /// axis.
            /// </summary>
            public double At(double t) { return t >= T1 ? P1 : t <= T0 ? P0 : P0 + (P1 - P0) * (t - T0) / (T1 - T0); }
        }
        public class BufferState
        {
            public Action<Controller, BufferState> Program;
            public Thread Task;
            public volatile bool Stopping;
            public readonly ManualResetEventSlim Begun = new ManualResetEventSlim();   // 程序已执行完开头的语句
            public readonly Dictionary<string, object> Vars = new Dictionary<string, object>();
        }

        private Controller()
        {
            for (int i = 0; i < Axes.Length; i++) Axes[i] = new AxisState();
            int[] homeAxis = { 0, 1, 2, 4 };
            for (int b = 1; b <= 4; b++)
            {
                int a = homeAxis[b - 1];
                Buf(b).Program = (c, s) => { s.Begun.Set(); c.Axes[a].Enabled = true; c.Move(new[] { (Axis)a }, new[] { 0.0 }); if (c.WaitMotionEnd((Axis)a, int.MaxValue, s)) c.Axes[a].Homed = true; };
            }
            Buf(5).Program = BowScan;
            Buf(6).Program = BowScan;
        }

        public Controller Connect(string sAddress, int iPort)
        {
            if (sAddress != Address || iPort != Port)
                throw new ACSException(ACSException.CONNECT_FAILED, string.Format("No controller at {0}:{1}", sAddress, iPort));
            return this;
        }
        public static List<Axis> List(Axis[] axes)
        {
            List<Axis> l = new List<Axis>();
            foreach (Axis a in axes) { if (a == Axis.ACSC_NONE) break; l.Add(a); }
            return l;
        }
        public AxisState Ax(Axis a)
        {
            if ((int)a < 0 || (int)a >= Axes.Length) throw new ACSException(ACSException.BAD_ARGUMENT, "Invalid axis " + (int)a);
            return Axes[(int)a];
        }
        /// <summary>轴在t时刻的位置(传感器取样用)</summary>
        public double PositionAt(int iAxis, double t) { return Axes[iAxis].At(t); }

        /// <summary>点到点运动；多轴时以第一轴速度作矢量运动</summary>
        public void Move(Axis[] axes, double[] points)
        {
            lock (this)
            {
                if (points.Length < axes.Length) throw new ACSException(ACSException.BAD_ARGUMENT, "Too few points");
                double t = Now, dist = 0;
                foreach (Axis a in axes)
                    if (!Ax(a).Enabled || Ax(a).Fault) throw new ACSException(ACSException.MOTOR_DISABLED, "Motor " + (int)a + " disabled");
                for (int i = 0; i < axes.Length; i++) dist += Math.Pow(points[i] - Ax(axes[i]).At(t), 2);
                double v = Ax(axes[0]).Vel;
                double dur = dist == 0 ? 0 : v > 0 ? Math.Sqrt(dist) / v : double.PositiveInfinity;
                for (int i = 0; i < axes.Length; i++)
                {
                    AxisState s = Ax(axes[i]);
                    s.P0 = s.At(t); s.P1 = points[i]; s.T0 = t; s.T1 = t + dur;
                }
            }
        }
        /// <summary>等运动结束；程序被停止时返回false</summary>
        public bool WaitMotionEnd(Axis a, int iTimeout, BufferState prog)
        {
            AxisState s = Ax(a);
            double tEnd = Now + iTimeout / 1000.0;
            while (Now < s.T1)
            {
                if (prog != null && prog.Stopping) return false;
                if (Now >= tEnd) throw new ACSException(ACSException.TIMEOUT, "Motion of axis " + (int)a + " did not end");
                Thread.Sleep((int)Math.Max(1, Math.Min(10, (Math.Min(s.T1, tEnd) - Now) * 1000)));
            }
            return true;
        }

        public BufferState Buf(ProgramBuffer buf) { return Buf((int)buf); }
        private BufferState Buf(int b)
        {
            lock (m_Bufs)
            {
                if (b < -1 || b > 9) throw new ACSException(ACSException.BAD_ARGUMENT, "Invalid buffer " + b);
                BufferState s;
                if (!m_Bufs.TryGetValue(b, out s)) m_Bufs[b] = s = new BufferState();
                return s;
            }
        }
        public void Run(ProgramBuffer buf)
        {
            BufferState s = Buf(buf);
            lock (s)
            {
                if (s.Program == null) throw new ACSException(ACSException.NO_PROGRAM, "No program in buffer " + (int)buf);
                if (s.Task != null && s.Task.IsAlive) throw new ACSException(ACSException.PROGRAM_RUNNING, "Buffer " + (int)buf + " is running");
                s.Stopping = false;
                s.Begun.Reset();
                s.Task = new Thread(() => { try { s.Program(this, s); } finally { s.Begun.Set(); } }) { IsBackground = true };
                s.Task.Start();
                s.Begun.Wait();
            }
        }
        public void Stop(ProgramBuffer buf)
        {
            BufferState s = Buf(buf);
            s.Stopping = true;
            if (s.Task != null) s.Task.Join();
        }

        private static string Key(string sName, int i, int j) { return i < 0 ? sName : j < 0 ? string.Format("{0}({1})", sName, i) : string.Format("{0}({1})({2})", sName, i, j); }
        public void Write(object value, string sName, ProgramBuffer buf, int from1, int to1, int from2, int to2)
        {
            BufferState s = Buf(buf);
            Array arr = value as Array;
            int n = 0;
            lock (s.Vars)
                for (int i = from1; i <= Math.Max(from1, to1); i++)
                    for (int j = from2; j <= Math.Max(from2, to2); j++)
                        s.Vars[Key(sName, i, j)] = arr != null && from1 >= 0 ? arr.GetValue(n++) : value;
        }
        public object Read(string sName, ProgramBuffer buf, int i = -1, int j = -1)
        {
            BufferState s = Buf(buf);
            object v;
            lock (s.Vars)
                if (!s.Vars.TryGetValue(Key(sName, i, j), out v))
                    throw new ACSException(ACSException.NO_VARIABLE, "Variable " + Key(sName, i, j) + " not found in buffer " + (int)buf);
            return v;
        }
        private double Num(BufferState s, string sName, int i = -1)
        {
            object v;
            lock (s.Vars) return s.Vars.TryGetValue(Key(sName, i, -1), out v) ? Convert.ToDouble(v) : 0;
        }
        public int OutPort(int iPort, int iBit)
        {
            if (iPort < 0 || iPort >= Outputs.Length || iBit < 0 || iBit > 31) throw new ACSException(ACSException.BAD_ARGUMENT, "Invalid output " + iPort + "." + iBit);
            return Outputs[iPort];
        }

        /// <summary>AOI往复扫描：每行X到位，Y从TrigPosNP(i)扫过PointNum(i)*PosDist，行间换向；输出0.0为扫描中</summary>
        private static void BowScan(Controller c, BufferState s)
        {
            lock (s.Vars) s.Vars["StopFlag"] = 0;
            s.Begun.Set();
            c.Axes[0].Enabled = c.Axes[1].Enabled = true;
            int nLines = (int)c.Num(s, "ScanLineNum");
            for (int i = 0; i < nLines && !s.Stopping; i++)
            {
                double y0 = c.Num(s, "TrigPosNP", i), y1 = y0 + (i % 2 == 0 ? 1 : -1) * c.Num(s, "PointNum", i) * c.Num(s, "PosDist");
                c.Axes[0].Vel = c.Axes[1].Vel = c.Num(s, "moveV");
                c.Move(new[] { Axis.ACSC_AXIS_0, Axis.ACSC_AXIS_1 }, new[] { c.Num(s, "StageX0") + i * c.Num(s, "StageXStep"), y0 });
                if (!c.WaitMotionEnd(Axis.ACSC_AXIS_0, int.MaxValue, s)) return;
                c.Axes[1].Vel = c.Num(s, "scanV");
                lock (c) c.Outputs[0] |= 1;
                c.Move(new[] { Axis.ACSC_AXIS_1 }, new[] { y1 });
                bool bDone = c.WaitMotionEnd(Axis.ACSC_AXIS_1, int.MaxValue, s);
                lock (c) c.Outputs[0] &= ~1;
                if (!bDone) return;
            }
            if (!s.Stopping) lock (s.Vars) s.Vars["StopFlag"] = 1;
        }
    }
}
