/*
 * Tests the camera classes against a simulated Sapera grabber and a simulated Imperx Cheetah
 * camera on serial ports. Each test shrinks frames to 64x32 with a 10 ms frame period and two
 * channels. The grid settings are saved in field initializers and restored in Dispose. Scan tests
 * set two grab rows, start a run, wait until images land in ImageHandler, and check frame order,
 * pixel pattern and the SendBlockGroup log lines. Serial tests read the simulator's registers
 * through its indexer to see what each call wrote, and cover NAC replies, retries and replies that
 * arrive in pieces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Com.DalleVel.FrameGrabber.Dalsa;
using CyretixLib;
using HalconDotNet;
using Stubs.Machine;
using Stubs.Sdk.Sapera;
using Xunit;

namespace NORNERIO.Hardware.Tests
{
    /// <summary>Sapera 采集卡上的相机：模拟采集卡 + 模拟 Imperx Cheetah 相机（COM20 CameraArea，COM21 采集卡相机串口，COM22 直连）</summary>
    public class SaperaCameraTests : IDisposable
    {
        private const int W = 64, H = 32;
        /// <summary>
        /// Field initializers run before the constructor body, so they capture the GP and SaperaSim
        /// values before the constructor overwrites them.
        /// </summary>
        private readonly int m_nWidth = GP.ImgWidth_CCDWidth, m_nHeight = GP.ImgHeight_FrameLines, m_nChannel = GP.Camera.ChannelNum;
        private readonly string m_sCameraType = GP.CameraType;
        private readonly int m_nFramePeriod = SaperaSim.FramePeriodMs;
        /// <summary>
        /// A copy is needed because TwoRowScan clears the shared list in place.
        /// </summary>
        private readonly List<StartGrabPos> m_lstGrabPos = GP.m_lstStartGrabPos.ToList();

        static SaperaCameraTests()
        {
            // The static constructor runs once for the class, before any test instance is created.
            MonoSerialPatch.Install();
        }

        public SaperaCameraTests()
        {
            // GP and SaperaSim get the same size so the camera code and the grabber agree on frame
            // dimensions.
            GP.ImgWidth_CCDWidth = SaperaSim.Width = W;
            GP.ImgHeight_FrameLines = SaperaSim.Height = H;
            SaperaSim.FramePeriodMs = 10;
            GP.Camera.ChannelNum = 2;
        }

        public void Dispose()
        {
            GP.ImgWidth_CCDWidth = SaperaSim.Width = m_nWidth;
            GP.ImgHeight_FrameLines = SaperaSim.Height = m_nHeight;
            SaperaSim.FramePeriodMs = m_nFramePeriod;
            GP.Camera.ChannelNum = m_nChannel;
            GP.CameraType = m_sCameraType;
            GP.m_lstStartGrabPos.Clear();
            GP.m_lstStartGrabPos.AddRange(m_lstGrabPos);
        }

        /// <summary>
        /// Polls every 10 ms until cond holds or ms elapses, then asserts cond so a timeout fails
        /// the test.
        /// </summary>
        private static void WaitFor(Func<bool> cond, int ms = 3000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < ms) Thread.Sleep(10);
            Assert.True(cond());
        }

        /// <summary>模拟采集卡的帧：像素 (x,y) = 首像素 + x + y</summary>
        private static bool IsFrame(IntPtr p, int w, int h)
        {
            // One byte per pixel, w*h bytes in all. The byte cast wraps the sum, so with a first
            // pixel of 250, pixel (3, 4) must equal 257 mod 256 = 1.
            byte[] b = new byte[w * h];
            Marshal.Copy(p, b, 0, b.Length);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (b[y * w + x] != (byte)(b[0] + x + y)) return false;
            return true;
        }

        private static IntPtr Pixels(HObject image)
        {
            HTuple p, t, w, h;
            // The returned pointer refers to the Halcon image's own buffer and is read only while
            // the image is alive.
            HOperatorSet.GetImagePointer1(image, out p, out t, out w, out h);
            return p.IP;
        }

        /// <summary>两行扫描：行号 5、6，起始列 3、4，每行 2 个点位</summary>
        private static void TwoRowScan()
        {
            GP.m_lstStartGrabPos.Clear();
            GP.m_lstStartGrabPos.Add(new StartGrabPos { pointsInLine = 2, RowIndexInRect = 5, ColIndexInRect = 3 });
            GP.m_lstStartGrabPos.Add(new StartGrabPos { pointsInLine = 2, RowIndexInRect = 6, ColIndexInRect = 4 });
        }

        /// <summary>两行、两 CCD：偶数行列号递增，奇数行列号递减（蛇形）；每 pointsInLine x ChannelNum 帧换行</summary>
        private static void AssertScanImages(int iRunID)
        {
            // Each entry is row, column and CCD 0's acquisition index, and CCD 1 is one higher.
            // For CCD 0 that gives 5,3,0 then 5,4,2 then 6,4,0 then 6,3,2. The index restarts on
            // each row, and the two channels interleave 0/1 and 2/3.
            int[][] expected = { new[] { 5, 3, 0 }, new[] { 5, 4, 2 }, new[] { 6, 4, 0 }, new[] { 6, 3, 2 } };
            for (int ccd = 0; ccd < 2; ccd++)
            {
                List<ImageHandler.ScanImage> images = ImageHandler.Instance.GetImages(iRunID, ccd);
                Assert.Equal(expected.Select(e => string.Join(",", e[0], e[1], e[2] + ccd)), images.Select(i => string.Join(",", i.Row, i.Col, i.AcqIndex)));
                Assert.All(images, i => Assert.True(IsFrame(Pixels(i.Image), W, H)));
            }
        }

        private static long LogLength()
        {
            // A missing log counts as length 0, so LogSince then reads the whole file.
            FileInfo fi = new FileInfo(CyretixLog.Instance.LogFile);
            return fi.Exists ? fi.Length : 0;
        }

        private static string[] LogSince(long pos, string sMark)
        {
            // Sharing ReadWrite lets the file open while the logger still holds it for writing.
            // Seeking to pos leaves only lines written since then.
            using (FileStream fs = new FileStream(CyretixLog.Instance.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Position = pos;
                return new StreamReader(fs).ReadToEnd().Split('\n').Where(l => l.Contains(sMark)).ToArray();
            }
        }

        /// <summary>CameraControl 按 GP.CameraType 只选一次实现：测试前清掉</summary>
        private static CameraControl DalsaCameraControl()
        {
            GP.CameraType = "dalsa";
            // If the field name changes, GetField returns null and SetValue throws
            // NullReferenceException.
            typeof(CameraControl).GetField("objInterface", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            return CameraControl.Instance;
        }

        [Fact]
        public void CameraControlDalsa_ScanAndPreScan()
        {
            using (CheetahCamera cam = new CheetahCamera("COM21"))
            {
                CameraControl cc = DalsaCameraControl();
                Assert.True(cc.CAMERA_INITIALIZE(""));
                try
                {
                    TwoRowScan();
                    long pos = LogLength();
                    cc.CAMERA_SCANBEGIN(4101, 1);
                    Assert.Equal(0u, cam[0x0650]);  // 扫描时外部触发 IN1
                    Assert.Equal(1u, cam[0x0654]);
                    // Eight frames are two rows times two points times two CCDs.
                    WaitFor(() => ImageHandler.Instance.GetImages(4101, 0).Count + ImageHandler.Instance.GetImages(4101, 1).Count >= 8);
                    Thread.Sleep(50);  // 两行以后的帧不再入库
                    cc.CAMERA_SCANEND(4101, 1);
                    Assert.False(cc.GetGrabedStatus());
                    AssertScanImages(4101);
                    // One log line per stored frame. Row 6, column 3 appears twice, once per CCD.
                    string[] sent = LogSince(pos, "SendBlockGroup: RunID4101-");
                    Assert.Equal(8, sent.Length);
                    Assert.Equal(2, sent.Count(l => l.Contains("RunID4101-6-3")));

                    // A prescan run stays on row 0, alternates CCD 0 and 1, and advances the
                    // column every two frames.
                    cc.CAMERA_PRESCANBEGIN(4102);
                    WaitFor(() => ImageHandler.Instance.GetPreScanImages(4102).Count >= 4);
                    cc.CAMERA_PRESCANEND();
                    List<ImageHandler.ScanImage> pre = ImageHandler.Instance.GetPreScanImages(4102);
                    Assert.All(pre, i => Assert.Equal(0, i.Row));
                    Assert.Equal(new[] { 0, 1, 0, 1 }, pre.Take(4).Select(i => i.CCD));
                    Assert.Equal(new[] { 0, 0, 1, 1 }, pre.Take(4).Select(i => i.Col));
                    Assert.True(IsFrame(Pixels(pre[3].Image), W, H));
                }
                finally
                {
                    cc.CAMERA_UNINITIALIZE();
                }
                Assert.Equal(0u, cam[0x0720]);  // 停止采集时曝光模式关闭
            }
        }

        [Fact]
        public void CameraControlDalsa_SnapFreeGrabAndExposure()
        {
            using (CheetahCamera cam = new CheetahCamera("COM21"))
            {
                CameraControl cc = DalsaCameraControl();
                Assert.True(cc.CAMERA_INITIALIZE(""));
                try
                {
                    List<object[]> snaps = new List<object[]>();
                    // Slots [0] to [3] are pointer, width, height and snap number. The pattern
                    // check runs inside the callback and is stored as [4], so the assert can use
                    // it after the callback returns.
                    cc.SetSnapCallBack(a => { lock (snaps) snaps.Add(new object[] { a[0], a[1], a[2], a[3], IsFrame((IntPtr)a[0], W, H) }); return true; }, true);
                    Assert.Equal(5u, cam[0x0650]);  // 软触发
                    cc.SnapOneImage();
                    WaitFor(() => snaps.Count >= 1);
                    Assert.Equal(new object[] { W, H, true }, new[] { snaps[0][1], snaps[0][2], snaps[0][4] });  // [3] 快照序号：单例里累计
                    Assert.Equal(1, cam.SoftwareTriggers);

                    int nFree = 0;
                    // Counts only frames of the right size and pattern. Interlocked is used
                    // because the callback runs on the grab thread.
                    cc.SetFreeGrabCallBack(a => { if ((int)a[1] == W && (int)a[2] == H && IsFrame((IntPtr)a[0], W, H)) Interlocked.Increment(ref nFree); return true; }, true);
                    Assert.Equal(0u, cam[0x0654]);  // 自由采图不用触发
                    WaitFor(() => nFree >= 3);
                    // Unregistering ends free grabbing before the exposure calls.
                    cc.SetFreeGrabCallBack(null, false);

                    // The time written lands in register 0x0728 and reads back unchanged through
                    // GetExposureTime.
                    cc.SetExposureTime(2500);
                    Assert.Equal(2500u, cam[0x0728]);
                    Assert.Equal(2500u, cc.GetExposureTime());
                }
                finally
                {
                    cc.CAMERA_UNINITIALIZE();
                }
            }
        }

        [Fact]
        public void CameraControlDalsa_InitFailsWithoutCameraOnSerialPort()
        {
            CameraControl cc = DalsaCameraControl();
            // With no camera on COM21 the call fails, and the test expects the instance to stay
            // uninitialized.
            Assert.False(cc.CAMERA_INITIALIZE(""));
            Assert.False(cc.mInitialize);
            // 采集卡已释放：相机连上后可再次初始化
            using (CheetahCamera cam = new CheetahCamera("COM21"))
            {
                Assert.True(cc.CAMERA_INITIALIZE(""));
                cc.CAMERA_UNINITIALIZE();
            }
        }

        [Fact]
        public void CameraArea_InitScanPreScanSnapAndFreeGrab()
        {
            using (CheetahCamera cam = new CheetahCamera("COM20"))
            {
                CameraArea ca = CameraArea.Instance;
                Assert.True(ca.CAMERA_INITIALIZE(""));
                try
                {
                    Assert.Equal(1, cam.LastLoadedSet);  // 初始化时加载用户配置 1
                    TwoRowScan();
                    long pos = LogLength();
                    ca.CAMERA_SCANBEGIN(4201, 1);
                    WaitFor(() => ImageHandler.Instance.GetImages(4201, 0).Count + ImageHandler.Instance.GetImages(4201, 1).Count >= 8);
                    Thread.Sleep(50);
                    ca.CAMERA_SCANEND(4201, 1);
                    AssertScanImages(4201);
                    Assert.Equal(8, LogSince(pos, "SendBlockGroup: RunID4201-").Length);
                    // 每帧都是新的一帧
                    IEnumerable<byte> first = ImageHandler.Instance.GetImages(4201, 0).Concat(ImageHandler.Instance.GetImages(4201, 1)).Select(i => Marshal.ReadByte(Pixels(i.Image)));
                    Assert.Equal(8, first.Distinct().Count());

                    ca.SetPreScanGrabCallBack(true);
                    ca.CAMERA_PRESCANBEGIN(4202);
                    WaitFor(() => ImageHandler.Instance.GetPreScanImages(4202).Count >= 3);
                    ca.CAMERA_PRESCANEND();
                    ca.SetPreScanGrabCallBack(false);
                    // Expected CCD, row, column order: CCD 0 then 1 on column 0, then CCD 0 on
                    // column 1.
                    Assert.Equal(new[] { "0,0,0", "1,0,0", "0,0,1" }, ImageHandler.Instance.GetPreScanImages(4202).Take(3).Select(i => string.Join(",", i.CCD, i.Row, i.Col)));

                    List<object[]> snaps = new List<object[]>();
                    ca.SetSnapCallBack(a => { lock (snaps) snaps.Add(a); return true; }, true);
                    ca.SnapOneImage();
                    WaitFor(() => snaps.Count == 1);
                    Thread.Sleep(50);
                    Assert.Single(snaps);  // Snap 只采一帧
                    // Width, height and snap number 0 follow the pointer.
                    Assert.Equal(new object[] { W, H, 0 }, snaps[0].Skip(1));
                    ca.SetSnapCallBack(null, false);

                    int nFree = 0;
                    ca.SetFreeGrabCallBack(a => { if (IsFrame((IntPtr)a[0], (int)a[1], (int)a[2])) Interlocked.Increment(ref nFree); return true; }, true);
                    ca.StartGrab();
                    Assert.True(ca.GetGrabedStatus());
                    WaitFor(() => nFree >= 3);
                    ca.StopGrab();
                    Assert.False(ca.GetGrabedStatus());
                    ca.SetFreeGrabCallBack(null, false);
                }
                finally
                {
                    ca.CAMERA_UNINITIALIZE();
                }
            }
        }

        [Fact]
        public void CotAreaCamera_GrabsFramesToCallback()
        {
            List<int> firsts = new List<int>();
            bool bAllFrames = true;
            Assert.True(CotAreaCamera.Instance.COT_CAMERA_INITIALIZE(a =>
            {
                // Each frame's size and pattern must hold. A single bad frame clears the flag for
                // good.
                bAllFrames &= (int)a[1] == W && (int)a[2] == H && IsFrame((IntPtr)a[0], W, H);
                lock (firsts) firsts.Add(Marshal.ReadByte((IntPtr)a[0]));
                return true;
            }));
            try
            {
                CotAreaCamera.Instance.StartGrab();
                Assert.True(CotAreaCamera.Instance.GetGrabedStatus());
                WaitFor(() => firsts.Count >= 8);
                CotAreaCamera.Instance.StopGrab();
                Assert.False(CotAreaCamera.Instance.GetGrabedStatus());
                // The count must not grow in the 50 ms after StopGrab, so no frame may arrive
                // after stopping.
                int n = firsts.Count;
                Thread.Sleep(50);
                Assert.Equal(n, firsts.Count);
                Assert.True(bAllFrames);
                Assert.Equal(n, firsts.Distinct().Count());
            }
            finally
            {
                CotAreaCamera.Instance.COT_CAMERA_UNINITIALIZE();
            }
            Assert.False(CotAreaCamera.Instance.mInitialize);
        }

        [Fact]
        public void ImperxSerialPort_PropertiesRoundTripThroughRegisters()
        {
            using (CheetahCamera cam = new CheetahCamera("COM22"))
            using (ImperxSerialPort port = new ImperxSerialPort("COM22"))
            {
                Assert.Equal(4u, cam[0x0650]);  // 构造时：PlsGen、上升沿、Timed、不触发
                Assert.Equal(2u, cam[0x0720]);
                port.TriggerEnable = true;
                port.TriggerSource = TriggerSource.Software;
                port.TriggerActivation = TriggerActivation.FallingEdge;
                port.ExposureMode = ExposureMode.TriggerWidth;
                port.ExposureTime = 1234;
                port.PulseWidth = 300;
                port.PulseEnable = true;
                port.AcquisitionFramePeriod = 20000;
                // Each property writes one register: 0x0654 trigger enable, 0x0650 source (5 is
                // software), 0x0658 activation, 0x0720 exposure mode, 0x0728 exposure time, 0x0694
                // pulse width, 0x06A0 pulse enable and 0x0704 frame period.
                Assert.Equal(new uint[] { 1, 5, 1, 1, 1234, 300, 1, 20000 },
                    new ushort[] { 0x0654, 0x0650, 0x0658, 0x0720, 0x0728, 0x0694, 0x06A0, 0x0704 }.Select(a => cam[a]));
                cam.ByteDelayMs = 20;  // 应答分几次到达
                Assert.Equal(1234u, port.FeatureGetUint(0x0728));
            }
        }

        [Fact]
        public void ImperxSerialPort_UserSetsResetAndSoftwareTrigger()
        {
            using (CheetahCamera cam = new CheetahCamera("COM22"))
            using (ImperxSerialPort port = new ImperxSerialPort("COM22"))
            {
                port.ExposureTime = 4321;
                // Set 2 saves and set 3 is refused. Set 0 loads factory values, where the exposure
                // is 1000.
                Assert.True(port.SaveToUser(2));
                Assert.False(port.SaveToUser(3));
                Assert.True(port.LoadFromFactoryOrUser(0));
                Assert.Equal(1000u, port.ExposureTime);
                Assert.True(port.LoadFromFactoryOrUser(2));
                Assert.Equal(4321u, port.ExposureTime);
                // Set 5 is refused, and the last loaded set remains 2.
                Assert.False(port.LoadFromFactoryOrUser(5));
                Assert.Equal(2, cam.LastLoadedSet);
                port.SoftwareTrigger();
                Assert.Equal(1, cam.SoftwareTriggers);
                // The reset is expected to restore the factory exposure of 1000 in the register.
                port.DeviceReset();
                Assert.Equal(1, cam.Resets);
                Assert.Equal(1000u, cam[0x0728]);
            }
        }

        [Fact]
        public void ImperxSerialPort_NacAndRetryErrors()
        {
            using (CheetahCamera cam = new CheetahCamera("COM22"))
            using (ImperxSerialPort port = new ImperxSerialPort("COM22"))
            {
                // A NAC surfaces as an exception whose HResult carries the camera's error code.
                ImperxSerialPortException e = Assert.Throws<ImperxSerialPortException>(() => port.TriggerSource = (TriggerSource)7);
                Assert.Equal(5, e.HResult);
                Assert.Equal("Value higher than maximum", ImperxSerialPortException.GetMessage(e.HResult));
                Assert.Equal(4, Assert.Throws<ImperxSerialPortException>(() => port.ExposureTime = 0).HResult);
                // The rejected writes leave both registers at their construction defaults.
                Assert.Equal(4u, cam[0x0650]);
                Assert.Equal(1000u, cam[0x0728]);
                // 读不到有效应答：重试 Retry 次后报 9
                port.Retry = 3;
                e = Assert.Throws<ImperxSerialPortException>(() => port.FeatureGetUint(0x1234));
                Assert.Equal(9, e.HResult);
                Assert.Equal("Exceed number of retries", ImperxSerialPortException.GetMessage(9));
                Assert.Equal("Unexpected error", ImperxSerialPortException.GetMessage(42));
                // 相机不应答：每次读超时后重试，重试完报 9
                cam.Silent = true;
                // A short read timeout keeps the three retries quick when the camera stays silent.
                port.ReadTimeout = 100;
                Assert.Equal(9, Assert.Throws<ImperxSerialPortException>(() => port.FeatureGetUint(0x0728)).HResult);
                Assert.Equal(9, Assert.Throws<ImperxSerialPortException>(() => port.ExposureTime = 5).HResult);
            }
        }

        [Fact]
        public void CCamSerialCom_ReadWriteRegisters()
        {
            using (CheetahCamera cam = new CheetahCamera("COM20"))
            {
                CCamSerialCom com = CCamSerialCom.Instance;
                Assert.True(com.Open("COM20"));
                try
                {
                    // Unlike ImperxSerialPort, CCamSerialCom reports failure through its bool
                    // return instead of throwing.
                    Assert.True(com.WriteRegister(0x0728, 0x00012345));
                    Assert.Equal(0x00012345u, cam[0x0728]);
                    uint v;
                    Assert.True(com.ReadRegister(0x0728, out v));
                    Assert.Equal(0x00012345u, v);
                    Assert.True(com.ReadRegister(0x7040, out v));
                    Assert.Equal(0xBu, v);
                    Assert.False(com.ReadRegister(0x1234, out v));  // NAC
                    // On a NAC the out value is left at 0.
                    Assert.Equal(0u, v);
                    Assert.False(com.WriteRegister(0x0654, 2));       // NAC：超过最大值
                    // The rejected write leaves the register at its previous 0.
                    Assert.Equal(0u, cam[0x0654]);
                    cam.ByteDelayMs = 20;                             // 应答分几次到达
                    Assert.True(com.ReadRegister(0x0728, out v));
                    Assert.Equal(0x00012345u, v);
                }
                finally
                {
                    com.Close();
                }
            }
        }
    }
}
