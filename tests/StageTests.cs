/*
 * Exercises stage motion, IO, buffer variables and scanning through StageControl and CmdSet
 * against the simulated controller in Controller.Sim. StageTestBase's field initializers snapshot
 * the static GP settings. Its constructor then saves two config files and swaps in fresh settings.
 * Dispose writes the originals back, so changes one test makes do not reach the next. Each test
 * calls STAGE_INITIALIZE before moving, because calls made before it, or after Close, return false
 * or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Threading;
using ACS.SPiiPlusNET;
using CyretixLib;
using LaserSensor;
using NORNERIO.Hardware;
using Stubs.Machine;
using TalvoVia.ServiceNetIOContec;
using Xunit;

namespace NORNERIO.Hardware.Tests
{
    /// <summary>平台/聚焦测试的公共部分：保存并恢复GP、设置文件和传感器状态</summary>
    public abstract class StageTestBase : IDisposable
    {
        /// <summary>
        /// Config paths are appended directly to this directory, with "config\\" and the file name
        /// and no separator added.
        /// </summary>
        protected static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Maps each relative config path to its original bytes. The value is null when the file
        /// did not exist, which tells Dispose to delete any copy a test created.
        /// </summary>
        private readonly Dictionary<string, byte[]> m_Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the GP values from
        /// before the constructor replaces them.
        /// </summary>
        private readonly StageParam m_Stage = GP.Stage;
        private readonly CameraParam m_Camera = GP.Camera;
        private readonly AoiLightZParam m_Light = GP.AoiLightZ;
        private readonly CotInspectParam m_Inspect = GP.CotInspect;
        private readonly List<StartGrabPos> m_GrabPos = GP.m_lstStartGrabPos;
        private readonly int m_Port = GP.StagePort, m_FinderType = GP.FinderType;
        private readonly string m_Recipe = GP.RecipeName, m_Machine = GP.MachineType, m_CameraType = GP.CameraType;
        private readonly double m_ZDef = GP.dStageZDefaut, m_Rx = GP.StageReadyX, m_Ry = GP.StageReadyY, m_Rz = GP.StageReadyZ, m_Rt = GP.StageReadyThelta;
        private readonly double m_Z20 = GP.dReview20StageZDefaut, m_Z50 = GP.dReview50StageZDefaut;

        protected StageTestBase()
        {
            // A missing file is recorded as null rather than skipped, so that Dispose deletes it
            // instead of leaving a test-written copy behind.
            foreach (string f in new[] { "config\\setup.ini", "config\\AFLaser.ini" })
                m_Files[f] = File.Exists(Dir + f) ? File.ReadAllBytes(Dir + f) : null;
            // Both velocities are 500. The initialize test expects moveV in buffer 5 to be 500.0,
            // which comes from this value.
            GP.Stage = new StageParam { StageMoveVelocity = 500, StageScanVelocity = 500 };
            GP.Camera = new CameraParam();
            GP.AoiLightZ = new AoiLightZParam();
            GP.CotInspect = new CotInspectParam();
            GP.m_lstStartGrabPos = new List<StartGrabPos>();
            // Points stage communication at the simulator's port, so no real controller is
            // contacted.
            GP.StagePort = Controller.Sim.Port;
            GP.RecipeName = "";
        }

        /// <summary>
        /// Also restores settings the constructor never reset, such as FinderType, MachineType and
        /// CameraType, because individual tests change them.
        /// </summary>
        public virtual void Dispose()
        {
            foreach (var kv in m_Files)
                if (kv.Value == null) File.Delete(Dir + kv.Key); else File.WriteAllBytes(Dir + kv.Key, kv.Value);
            GP.Stage = m_Stage; GP.Camera = m_Camera; GP.AoiLightZ = m_Light; GP.CotInspect = m_Inspect; GP.m_lstStartGrabPos = m_GrabPos;
            GP.StagePort = m_Port; GP.FinderType = m_FinderType; GP.RecipeName = m_Recipe; GP.MachineType = m_Machine; GP.CameraType = m_CameraType;
            GP.dStageZDefaut = m_ZDef; GP.StageReadyX = m_Rx; GP.StageReadyY = m_Ry; GP.StageReadyZ = m_Rz; GP.StageReadyThelta = m_Rt;
            GP.dReview20StageZDefaut = m_Z20; GP.dReview50StageZDefaut = m_Z50;
            // Returns both laser sensors to zero surface height, zero slopes and unit scale.
            foreach (Sensor s in new[] { Sensor.HLC2, Sensor.LKIF2 }) { s.SurfaceZ = s.SlopeX = s.SlopeY = 0; s.Scale = 1; }
        }

        /// <summary>
        /// Writes one double under sSection and sKey into config\\sFile through the ini helper.
        /// </summary>
        protected static void Ini(string sFile, string sSection, string sKey, double dValue)
        {
            CyretixIniFile ini = new CyretixIniFile();
            ini.CreateFile(Dir + "config\\" + sFile);
            ini.WriteDouble(sSection, sKey, dValue);
        }

        /// <summary>
        /// Compares all four coordinates, in x, y, z, t order, within 1e-9. If STAGE_LOCATION
        /// returns null, the assertion fails.
        /// </summary>
        protected static void AssertAt(double x, double y, double z, double t)
        {
            double[] pos = StageControl.Instance.STAGE_LOCATION();
            Assert.Equal(new[] { x, y, z, t }, pos, new Near(1e-9));
        }

        /// <summary>
        /// Equality within a tolerance. GetHashCode returns 0 for every value, so two values the
        /// comparer calls equal never get different hashes.
        /// </summary>
        protected class Near : IEqualityComparer<double>
        {
            private readonly double m_Tol;
            public Near(double dTol) { m_Tol = dTol; }
            public bool Equals(double a, double b) { return Math.Abs(a - b) <= m_Tol; }
            public int GetHashCode(double d) { return 0; }
        }
    }

    public class StageTests : StageTestBase
    {
        [Fact]
        public void CallsBeforeInitialize_AndOtherStageType_Fail()
        {
            // Closes first, so the singleton is uninitialized whatever earlier tests left behind.
            StageControl.Instance.Close();
            StageControl st = StageControl.Instance;
            Assert.False(st.STAGE_MOVE(1, 1));
            Assert.False(st.STAGE_MOVEDZ(1));
            Assert.False(st.STAGE_MOVETO_READY(0, 0, 0, 0));
            Assert.False(st.STAGE_IS_READY(0, 0, 0, 0));
            Assert.False(st.STAGE_READ_IO(0));
            Assert.False(st.STAGE_SCAN_AOI(1, 0));
            Assert.Null(st.STAGE_LOCATION());

            // An unrecognised StageType makes initialization fail. The base class restores
            // setup.ini afterwards.
            File.WriteAllText(Dir + "config\\setup.ini", "[CyretixStage]\r\nStageType=Other\r\n");
            Assert.False(st.STAGE_INITIALIZE());
        }

        [Fact]
        public void Initialize_HomesAxes_WritesRecipeVariables_ClearsOutputs()
        {
            Assert.True(StageControl.Instance.STAGE_INITIALIZE());
            // Moves the stage and sets outputs 2 and 8, then closes, so the second initialize
            // starts from a non-home, non-clear state.
            StageControl.Instance.STAGE_MOVE(5, 6, 0.5, 3);
            StageControl.Instance.STAGE_WRITE_IO(2, true);
            StageControl.Instance.STAGE_WRITE_IO(8, true);
            StageControl.Instance.Close();

            GP.RecipeName = "R1";
            GP.AoiLightZ.slightOrder = "1,2,3;4,5,6";
            GP.Stage.StageXStep = 2.5; GP.Stage.StageYStep = 0.01; GP.Camera.ChannelNum = 2;
            GP.m_lstStartGrabPos.Add(new StartGrabPos { LineStartX = -3, LineStartY = -7, pointsInLine = 100 });
            GP.m_lstStartGrabPos.Add(new StartGrabPos { LineStartX = -0.5, LineStartY = 4, pointsInLine = 80 });
            Assert.True(StageControl.Instance.STAGE_INITIALIZE());

            AssertAt(0, 0, 0, 0);
            // Axes 0, 1, 2 and 4 must be homed; axis 3 is not checked.
            Assert.All(new[] { 0, 1, 2, 4 }, a => Assert.True(Controller.Sim.Axes[a].Homed));
            // Reads a variable from buffer 5. An index of -1 means the variable is read as a
            // scalar, not an array element.
            Func<string, int, int, object> v = (n, i, j) => Controller.Sim.Read(n, ProgramBuffer.ACSC_BUFFER_5, i, j);
            // With lightOrder "1,2,3;4,5,6", element (1,2) is 6, the third entry of the second
            // group.
            Assert.Equal(6, v("lightmatrix", 1, 2));
            Assert.Equal(9, v("lightmatrix", 3, 0));
            Assert.Equal(2.5, v("StageXStep", -1, -1));
            // PosDist carries StageYStep. ScanLineNum is the number of grab positions, 2, and
            // StageX0 is the first position's LineStartX, -3.
            Assert.Equal(0.01, v("PosDist", -1, -1));
            Assert.Equal(2, v("ScanLineNum", -1, -1));
            Assert.Equal(-3.0, v("StageX0", -1, -1));
            Assert.Equal(500.0, v("moveV", -1, -1));
            Assert.Equal(2, v("Channelnums", -1, -1));
            // Element 1 of TrigPosNP and PointNum come from the second grab position: LineStartY 4
            // and pointsInLine 80.
            Assert.Equal(4.0, v("TrigPosNP", 1, -1));
            Assert.Equal(80, v("PointNum", 1, -1));
            // After re-initialize, output 2 reads false but output 8 is still true.
            Assert.False(StageControl.Instance.STAGE_READ_IO(2));
            Assert.True(StageControl.Instance.STAGE_READ_IO(8));
        }

        [Fact]
        public void Move_SyncAsync_NaNAxesStay_IsReady()
        {
            Assert.True(StageControl.Instance.STAGE_INITIALIZE());
            StageControl st = StageControl.Instance;
            Assert.True(st.STAGE_MOVE(1, 2, 0.3, 1));
            AssertAt(1, 2, 0.3, 1);
            // Omitted or NaN coordinates leave that axis in place. MOVEDZ(0.1) takes Z from 0.3 to
            // 0.1, so it sets Z absolutely. NaN is rejected. The result is (4, 2, 0.1, 2).
            Assert.True(st.STAGE_MOVE(4));
            Assert.True(st.STAGE_MOVE(double.NaN, double.NaN, double.NaN, 2));
            Assert.True(st.STAGE_MOVEDZ(0.1));
            Assert.False(st.STAGE_MOVEDZ(double.NaN));
            AssertAt(4, 2, 0.1, 2);

            // An offset of about 0.1 on any axis still counts as ready. An offset of 0.2 on theta
            // (2.2 against 2) or on X (4.2 against 4) does not.
            Assert.True(st.STAGE_IS_READY(4.1, 1.9, 0.2, 2.1));
            Assert.False(st.STAGE_IS_READY(4, 2, 0.1, 2.2));
            Assert.False(st.STAGE_IS_READY(4.2, 2, 0.1, 2));

            // With the fifth argument true, the call returns before the move ends. A 100 mm travel
            // is still short of X=100 when read right away, so the test polls for up to 3 s.
            Assert.True(st.STAGE_MOVE(104, 2, double.NaN, double.NaN, true));
            Assert.True(st.STAGE_LOCATION()[0] < 100);
            Assert.True(SpinWait.SpinUntil(() => st.STAGE_LOCATION()[0] == 104, 3000));
            AssertAt(104, 2, 0.1, 2);

            // 驱动器故障：同步运动报失败；Z 到不了起始高度则不扫描
            try
            {
                // A fault on axis 4 alone fails a theta-only move, so axis 4 drives the fourth
                // coordinate.
                Controller.Sim.Axes[4].Fault = true;
                Assert.False(st.STAGE_MOVE(double.NaN, double.NaN, double.NaN, 3));
                Controller.Sim.Axes[2].Fault = true;
                Assert.False(st.STAGE_MOVE(5, 6, 0.2));
                Assert.False(st.STAGE_SCAN_AOI(1, 0));
            }
            finally
            {
                // Faults are cleared in finally so that later tests see healthy axes.
                Controller.Sim.Axes[2].Fault = Controller.Sim.Axes[4].Fault = false;
            }
        }

        [Fact]
        public void IO_Variables_CompileBuffer()
        {
            Assert.True(StageControl.Instance.STAGE_INITIALIZE());
            StageControl st = StageControl.Instance;
            st.STAGE_WRITE_IO(5, true);
            Assert.True(st.STAGE_READ_IO(5));
            // IO bit 5 maps to bit 5 of the first output word.
            Assert.Equal(1 << 5, Controller.Sim.Outputs[0] & (1 << 5));
            st.STAGE_WRITE_IO(5, false);
            Assert.False(st.STAGE_READ_IO(5));

            st.WriteVariable(1.5, "Gain", 6);
            // Writes the array [7, 8] into Pts indices 2 through 3 of buffer 6, so index 3 reads
            // back 8.
            st.WriteVariable(new[] { 7, 8 }, "Pts", 6, 2, 3);
            Assert.Equal(1.5, Controller.Sim.Read("Gain", ProgramBuffer.ACSC_BUFFER_6));
            Assert.Equal(8, Controller.Sim.Read("Pts", ProgramBuffer.ACSC_BUFFER_6, 3));
            // Only required not to throw.
            st.CompileBuffer(5);
        }

        [Fact]
        public void PreScan_RunsBuffer6BowScanUntilStopFlag()
        {
            Assert.True(StageControl.Instance.STAGE_INITIALIZE());
            StageControl st = StageControl.Instance;
            // Loads the bow-scan parameters into buffer 6 for two scan lines.
            foreach (var kv in new Dictionary<string, object> { { "ScanLineNum", 2 }, { "StageX0", 1.0 }, { "StageXStep", 2.0 }, { "PosDist", 0.5 }, { "moveV", 400.0 }, { "scanV", 200.0 } })
                st.WriteVariable(kv.Value, kv.Key, 6);
            st.WriteVariable(3.0, "TrigPosNP", 6, 0, 0);
            st.WriteVariable(5.0, "TrigPosNP", 6, 1, 1);
            st.WriteVariable(10, "PointNum", 6, 0, 1);
            // When the pre-scan returns, buffer 6 must have set StopFlag to 1.
            st.STAGE_PRE_SCAN();
            Assert.Equal(1, Controller.Sim.Read("StopFlag", ProgramBuffer.ACSC_BUFFER_6));
        }

        [Fact]
        public void CmdSetScanAoi_CameraGrabsWhileBuffer5Scans()
        {
            MonoSerialPatch.Install();
            GP.RecipeName = "R1"; GP.MachineType = "COT_ZMH"; GP.AoiLightZ.slightOrder = "1,2,3";
            GP.Stage.StageThelta0 = 2; GP.Stage.StageZ0 = 0.4; GP.Stage.StageXStep = 3; GP.Stage.StageYStep = 0.5; GP.Stage.StageScanVelocity = 100;
            // Both lines start at column 19. The second line is row 1, so it scans in the opposite
            // direction.
            GP.m_lstStartGrabPos.Add(new StartGrabPos { LineStartX = 1, LineStartY = 0, pointsInLine = 20, ColIndexInRect = 19 });
            GP.m_lstStartGrabPos.Add(new StartGrabPos { LineStartX = 1, LineStartY = 10, pointsInLine = 20, RowIndexInRect = 1, ColIndexInRect = 19 });
            Assert.True(StageControl.Instance.STAGE_INITIALIZE());
            // CameraControl 按 GP.CameraType 只选一次实现：测试前清掉
            GP.CameraType = "dalsa";
            typeof(CameraControl).GetField("objInterface", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // The simulated camera on COM21 lives only for this block.
            using (new CheetahCamera("COM21"))
            {
                Assert.True(CameraControl.Instance.CAMERA_INITIALIZE(""));
                try
                {
                    // 4301 is the id used below to fetch the grabbed images.
                    Assert.True(CmdSet.STAGE_SCAN_AOI(4301));
                    Assert.Equal(1, Controller.Sim.Read("StopFlag", ProgramBuffer.ACSC_BUFFER_5));
                    // Z and theta end at StageZ0 (0.4) and StageThelta0 (2).
                    AssertAt(4, 0, 0.4, 2);
                    Assert.False(CameraControl.Instance.GetGrabedStatus());
                    var images = ImageHandler.Instance.GetImages(4301, 0);
                    Assert.InRange(images.Count, 1, 40);
                    // Row 0 counts columns up and row 1 counts them down. For example, AcqIndex 2
                    // gives Col 21 in row 0 and Col 17 in row 1.
                    Assert.All(images, i => Assert.Equal(i.Row == 0 ? 19 + i.AcqIndex : 19 - i.AcqIndex, i.Col));
                    // Images must come back in ascending row order.
                    Assert.Equal(images.Select(i => i.Row).OrderBy(r => r), images.Select(i => i.Row));
                }
                finally
                {
                    CameraControl.Instance.CAMERA_UNINITIALIZE();
                }
            }
        }

        [Fact]
        public void CmdSet_MoveToReadyWritesIO_IsReady_MoveAsync()
        {
            Assert.True(StageControl.Instance.STAGE_INITIALIZE());
            XDocument map = XDocument.Load(IOContec.Instance.sMapFile);
            // Looks up the Out element with the given Name in the IO map and reads its Bit
            // attribute as an index into the simulated outputs. First throws if the name is
            // absent.
            Func<string, bool> Out = n => Contec.Cdio.Outputs[(int)map.Root.Elements("Out").First(e => (string)e.Attribute("Name") == n).Attribute("Bit")];
            // Clears the outputs before InitIOContec, so the bits checked below reflect only this
            // test's writes.
            Array.Clear(Contec.Cdio.Outputs, 0, Contec.Cdio.Outputs.Length);
            CotIOContec.Instance.InitIOContec(false);
            try
            {
                // Set true beforehand so the test can see that moving to ready clears it.
                CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.S001Sensor, true);
                GP.StageReadyX = 2; GP.StageReadyY = 3; GP.StageReadyZ = 0.2; GP.StageReadyThelta = 1;
                Assert.True(CmdSet.STAGE_MOVETO_READY());
                AssertAt(2, 3, 0.2, 1);
                Assert.False(Out("S001Sensor"));
                Assert.True(Out("CameraSensor"));
                Assert.True(CmdSet.STAGE_IS_READY());

                // CmdSet.STAGE_MOVE returns before arrival, so the test waits for X=52. At that
                // point the stage is far from the ready position and not ready.
                Assert.True(CmdSet.STAGE_MOVE(52));
                Assert.True(SpinWait.SpinUntil(() => StageControl.Instance.STAGE_LOCATION()[0] == 52, 3000));
                Assert.False(CmdSet.STAGE_IS_READY());
            }
            finally
            {
                // Releases the IO device even when an assertion fails.
                CotIOContec.Instance.Free();
            }
        }
    }
}
