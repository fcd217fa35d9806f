/*
 * Tests the camera layer on simulated grabbers: CameraControl built for type "firebird",
 * FirebirdCxpAdimec used directly, and DalsaCLImperx over the Sapera stub. Frames are checked by
 * their pixel pattern (first pixel plus x plus y, modulo 256). Log output is checked by
 * remembering the log file's length before an action and decoding only the bytes appended after
 * it. Saved frames are checked by parsing the BMP header, palette and bottom-up rows and comparing
 * them with the frame handed to the callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Com.DalleVel.FrameGrabber;
using Com.DalleVel.FrameGrabber.Firebird;
using Dalsa = Com.DalleVel.FrameGrabber.Dalsa;
using DalsaCLImperx = Com.DalleVel.FrameGrabber.Dalsa.DalsaCLImperx;
using Com.DalleVel.GenICam.PFNC;
using CyretixLib;
using HalconDotNet;
using Stubs.Machine;
using Stubs.Sdk.Sapera;
using Xunit;

namespace NORNERIO.Hardware.Tests
{
    /// <summary>
    /// Active Silicon CoaXPress 采集卡上的 Adimec 相机：模拟采集卡 ActiveSilicon.Phx(板 1 通道 1)，
    /// 相机寄存器在 libphxlx64.so，帧像素 = x + y + 帧号
    /// </summary>
    public class FirebirdCameraTests
    {
        /// <summary>
        /// Runs once before the first test of this class.
        /// </summary>
        static FirebirdCameraTests()
        {
            MonoSerialPatch.Install();
        }

        /// <summary>
        /// Polls every 10 ms for up to 3 s, then asserts the condition once more, so a condition
        /// that turns true right at the deadline still passes.
        /// </summary>
        private static void WaitFor(Func<bool> cond)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < 3000) Thread.Sleep(10);
            Assert.True(cond());
        }

        /// <summary>CameraControl 按 GP.CameraType 建一次相机对象后不再更换：清掉它再取实例</summary>
        internal static CameraControl CameraOfType(string type)
        {
            // The finally blocks call this again with the previous type, so later tests get a
            // camera object of the type they expect.
            typeof(CameraControl).GetField("objInterface", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            GP.CameraType = type;
            return CameraControl.Instance;
        }

        /// <summary>帧像素相对左上角按 x + y 递增</summary>
        private static void AssertFramePixels(IntPtr p, int width, int height, int stride)
        {
            // Only the first width bytes of each stride-long row are compared. Values wrap as
            // bytes: with data[0] = 250, pixel (3, 4) must be 1.
            byte[] data = new byte[stride * height];
            Marshal.Copy(p, data, 0, data.Length);
            int bad = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (data[y * stride + x] != (byte)(data[0] + x + y)) bad++;
            Assert.Equal(0, bad);
        }

        private static string NewLog(long from)
        {
            // from must be a byte offset taken earlier from LogLength; the whole file is reread
            // and only the tail is decoded.
            byte[] all = File.ReadAllBytes(CyretixLog.Instance.LogFile);
            return System.Text.Encoding.UTF8.GetString(all, (int)from, all.Length - (int)from);
        }

        private static long LogLength()
        {
            // A line is written before measuring; the length returned is the offset that NewLog
            // later starts from.
            CyretixLog.Instance.WriteLog("FirebirdCameraTests");
            return new FileInfo(CyretixLog.Instance.LogFile).Length;
        }

        [Fact]
        public void CameraControl_Firebird_InitializesAndScans()
        {
            string sOldType = GP.CameraType;
            List<StartGrabPos> lstOld = GP.m_lstStartGrabPos;
            CameraControl cam = CameraOfType("firebird");
            FirebirdCxpAdimec cxp = FirebirdCxpAdimec.Instance;
            try
            {
                Assert.True(cam.CAMERA_INITIALIZE(""));
                // Connect 把相机像素格式设为 Mono8，AllocBuffer 把总线格式适配为 MONO8
                Assert.Equal((uint)PfncFormat.Mono8, cxp.FeatureGetUint(cxp.FeatureGetUint(0x3014)));
                Assert.Equal(PfncFormat.Mono8, cxp.CaptureImageFormat);

                // 两行各两格：偶数行列号递增，奇数行(相机反向)递减
                GP.m_lstStartGrabPos = new List<StartGrabPos>
                {
                    new StartGrabPos { pointsInLine = 2, ColIndexInRect = 5, RowIndexInRect = 3 },
                    new StartGrabPos { pointsInLine = 2, ColIndexInRect = 6, RowIndexInRect = 4 },
                };
                // The offset is taken just before the scan, so the SendBlockGroup lines checked
                // below come only from this run.
                long from = LogLength();
                cam.CAMERA_SCANBEGIN(501, 1);
                Assert.Equal(TriggerSource.IO_Connector, cxp.TriggerSource);
                // 0x300C is read the same indirect way; the register it points to reads 1 during
                // the scan and 0 after CAMERA_SCANEND.
                Assert.Equal(1u, cxp.FeatureGetUint(cxp.FeatureGetUint(0x300C)));
                WaitFor(() => ImageHandler.Instance.GetImages(501, 0).Count >= 4);
                cam.CAMERA_SCANEND(501, 1);
                Assert.Equal(0u, cxp.FeatureGetUint(cxp.FeatureGetUint(0x300C)));

                List<ImageHandler.ScanImage> imgs = ImageHandler.Instance.GetImages(501, 0);
                // Serpentine order: row 3 starts at column 5 and goes 5, 6; row 4 starts at 6 and
                // goes 6, 5. AcqIndex counts 0, 1 within each line.
                Assert.Equal(new[] { "3,5,0", "3,6,1", "4,6,0", "4,5,1" }, imgs.Select(i => i.Row + "," + i.Col + "," + i.AcqIndex));
                // The last three characters of each trimmed SendBlockGroup line for RunID501 give
                // row-column, e.g. "3-5".
                Assert.Equal(new[] { "3-5", "3-6", "4-6", "4-5" }, NewLog(from).Split('\n')
                    .Where(l => l.Contains("SendBlockGroup: RunID501-")).Select(l => l.Trim().Substring(l.Trim().Length - 3)));
                foreach (ImageHandler.ScanImage img in imgs)
                {
                    HTuple pointer, type, width, height;
                    HOperatorSet.GetImagePointer1(img.Image, out pointer, out type, out width, out height);
                    // Only the area is compared, so any split of the same pixel count into width
                    // and height passes; the stride passed on is the width.
                    Assert.Equal(GP.ImgWidth_CCDWidth * GP.ImgHeight_FrameLines, width * height);
                    AssertFramePixels(pointer.IP, width, height, width);
                }

                cam.CAMERA_PRESCANBEGIN(502);
                WaitFor(() => ImageHandler.Instance.GetPreScanImages(502).Count >= 2);
                cam.CAMERA_PRESCANEND();
                // Only the first two prescan images are checked, at row 0 and columns 0 and 1.
                Assert.Equal(new[] { "0,0", "0,1" }, ImageHandler.Instance.GetPreScanImages(502).Take(2).Select(i => i.Row + "," + i.Col));
            }
            finally
            {
                cam.CAMERA_UNINITIALIZE();
                GP.m_lstStartGrabPos = lstOld;
                CameraOfType(sOldType);
            }
        }

        [Fact]
        public void CameraControl_Firebird_SnapFreeGrabAndExposure()
        {
            string sOldType = GP.CameraType;
            CameraControl cam = CameraOfType("firebird");
            try
            {
                Assert.True(cam.CAMERA_INITIALIZE(""));
                // The exposure is read back both through CameraControl and straight from the
                // camera register 0x8258.
                cam.SetExposureTime(2500);
                Assert.Equal(2500u, cam.GetExposureTime());
                Assert.Equal(2500u, FirebirdCxpAdimec.Instance.FeatureGetUint(0x8258));

                List<object[]> snaps = new List<object[]>();
                // The snap callback gets pointer, width and height in p[0..2]; width is also used
                // as the stride.
                cam.SetSnapCallBack(p => { AssertFramePixels((IntPtr)p[0], (int)p[1], (int)p[2], (int)p[1]); lock (snaps) snaps.Add(p); return true; }, true);
                Thread.Sleep(40); // 帧在流动，但未抓拍不回调
                Assert.Empty(snaps);
                cam.SnapOneImage();
                WaitFor(() => snaps.Count == 1);
                // A further 40 ms wait shows one SnapOneImage yields exactly one callback.
                Thread.Sleep(40);
                Assert.Single(snaps);
                Assert.Equal(new object[] { 1024, 512 }, snaps[0].Skip(1).Take(2));

                int nFree = 0;
                cam.SetFreeGrabCallBack(p => { Assert.Equal(3, p.Length); Interlocked.Increment(ref nFree); return true; }, true);
                WaitFor(() => nFree >= 3);
                // After the callback is removed, the count taken here must stay the same over the
                // next 40 ms.
                cam.SetFreeGrabCallBack(null, false);
                int n = nFree;
                Thread.Sleep(40);
                Assert.Equal(n, nFree);
            }
            finally
            {
                cam.CAMERA_UNINITIALIZE();
                // Reflection sets the private nSnapImageNum of the shared instance back to 0
                // before the camera object is replaced.
                typeof(CameraControl).GetField("nSnapImageNum", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cam, 0);
                CameraOfType(sOldType);
            }
        }

        [Fact]
        public void FirebirdCxpAdimec_DeviceStringsAndFailures()
        {
            FirebirdCxpAdimec cxp = FirebirdCxpAdimec.Instance;
            Assert.True(cxp.Connect());  // 板号、通道号自动
            try
            {
                // 相机改为 12 位输出：总线格式随之适配为 MONO12，不是 MONO8 则不分配缓冲
                uint pixelFormatAddress = cxp.FeatureGetUint(0x3014);
                // pixelFormatAddress is the indirect target read from 0x3014; writing Mono12 there
                // changes the camera's output format.
                cxp.FeatureSetUint(pixelFormatAddress, (uint)PfncFormat.Mono12);
                Assert.False(cxp.AllocBuffer());
                Assert.Equal(PfncFormat.Mono12, cxp.CaptureImageFormat);
            }
            finally
            {
                cxp.Close();
            }

            // 已关闭：寄存器读失败经 PhxException.ThrowOnError 记日志并抛出
            long from = LogLength();
            // After Close, reading the serial number throws, and the failure is also written to
            // the log.
            Assert.Throws<PhxException>(() => cxp.DeviceSerialNumber);
            Assert.Contains("PHX_ERROR_BAD_PARAM_VALUE", NewLog(from));

            // 没有 2 号板：错误处理以异常方式上报，Connect 返回 false
            from = LogLength();
            // With reporting set to Exception, the failed connect to board 2 still returns false
            // and leaves its messages in the log.
            cxp.DisplayStatusMode = StatusMode.Exception;
            try
            {
                Assert.False(cxp.Connect(null, 2, 1));
            }
            finally
            {
                cxp.DisplayStatusMode = StatusMode.Popup;
            }
            Assert.Contains("连接采集卡失败", NewLog(from));
            Assert.Contains("PHX_BOARD_NUMBER_2", NewLog(from));
        }

        /// <summary>BMP 文件读回的像素与帧一致，帧即 x + y 递增的原图(8 位灰度带调色板，行自下而上、补齐 4 字节)</summary>
        private static void AssertBmpIsFrame(string file, GrabImageArgs frame)
        {
            byte[] b = File.ReadAllBytes(file);
            // Standard BMP header offsets: 10 is the pixel data offset, 18 the width, 22 the
            // height, 28 the bits per pixel.
            int off = BitConverter.ToInt32(b, 10), w = BitConverter.ToInt32(b, 18), h = BitConverter.ToInt32(b, 22);
            Assert.Equal("BM8", "" + (char)b[0] + (char)b[1] + BitConverter.ToInt16(b, 28));
            Assert.Equal(frame.PixelWidth + "x" + frame.PixelHeight, w + "x" + h);
            // The palette starts at byte 54: 256 four-byte entries whose blue, green and red bytes
            // all equal the entry index.
            Assert.True(Enumerable.Range(0, 256).All(i => b[54 + 4 * i] == i && b[55 + 4 * i] == i && b[56 + 4 * i] == i));
            byte[] px = (byte[])frame.Address;
            // Rows are padded to a multiple of 4 bytes: width 101 gives 104, width 90 gives 92.
            // File row h - 1 - y holds frame row y.
            int line = (w + 3) & ~3, bad = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (b[off + (h - 1 - y) * line + x] != px[y * frame.Stride + x] || px[y * frame.Stride + x] != (byte)(px[0] + x + y)) bad++;
            Assert.Equal(0, bad);
        }

        /// <summary>触发模式下按 Save 方案逐帧写 BMP：切换前清掉旧 BMP，文件读回即帧像素</summary>
        private static void AssertSavesFrames(string dir, Func<EventHandler<GrabImageArgs>, bool> trigger, Action idle)
        {
            List<GrabImageArgs> frames = new List<GrabImageArgs>();
            // A stale 9.bmp is planted first; it must be gone after the run, showing that
            // switching to trigger mode clears old BMP files.
            File.WriteAllText(Path.Combine(dir, "9.bmp"), "old");
            // 处理慢于采集：其间完成的帧也按顺序逐一处理
            Assert.True(trigger((s, e) => { lock (frames) frames.Add(e); Thread.Sleep(30); }));
            // Waiting for 2.bmp means frames 0, 1 and 2 have all been written.
            WaitFor(() => File.Exists(Path.Combine(dir, "2.bmp")));
            idle();
            Assert.False(File.Exists(Path.Combine(dir, "9.bmp")));
            Assert.Equal(new uint[] { 0, 1 }, frames.Take(2).Select(f => f.Index));
            // Frames differ only in the frame number added to each pixel, so consecutive first
            // pixels differ by 1 modulo 256.
            Assert.Equal(1, (byte)(((byte[])frames[1].Address)[0] - ((byte[])frames[0].Address)[0]));
            AssertBmpIsFrame(Path.Combine(dir, "0.bmp"), frames[0]);
            AssertBmpIsFrame(Path.Combine(dir, "1.bmp"), frames[1]);
        }

        [Fact]
        public void FirebirdCxpAdimec_SaveSchemaWritesFramesAsBmp()
        {
            FirebirdCxpAdimec cxp = FirebirdCxpAdimec.Instance;
            string sOldFolder = cxp.SaveFolder, dir = Path.Combine(Path.GetTempPath(), "fbsave" + Guid.NewGuid().ToString("N"));
            Assert.True(cxp.Connect(null, 1, 1));
            try
            {
                Assert.True(cxp.AllocBuffer());
                cxp.SourceSizeX = 101;  // 宽度不是 4 的倍数：帧的行距按相机行距
                cxp.SourceSizeY = 30;
                cxp.SaveFolder = dir;
                // Copy and Save are combined flags; finally resets Schema to None so later tests
                // do not write files.
                cxp.Schema = FrameOperationMode.Copy | FrameOperationMode.Save;
                AssertSavesFrames(dir, h =>
                {
                    // SwitchWorkMode's result is what the helper asserts; EnterWorkMode is called
                    // after it to start the mode.
                    bool ok = cxp.SwitchWorkMode(new WorkModeMsg { Mode = EnumWorkMode.Trigger, State = h });
                    cxp.EnterWorkMode();
                    return ok;
                }, () => cxp.SwitchWorkMode(new WorkModeMsg { Mode = EnumWorkMode.Idle }));
            }
            finally
            {
                cxp.Schema = FrameOperationMode.None;
                cxp.Close();
                cxp.SaveFolder = sOldFolder;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DalsaCLImperx_SaveSchemaWritesFramesAsBmp()
        {
            DalsaCLImperx dalsa = DalsaCLImperx.Instance;
            string sOldPort = SaperaSim.SerialPortName, sOldFolder = dalsa.SaveFolder;
            string dir = Path.Combine(Path.GetTempPath(), "dalsasave" + Guid.NewGuid().ToString("N"));
            int w = SaperaSim.Width, h = SaperaSim.Height;
            // The same port name is given to the grabber simulation and to the CheetahCamera
            // created below.
            SaperaSim.SerialPortName = "COM76";
            SaperaSim.Width = 90;  // 宽度不是 4 的倍数：帧的行距按缓存 Pitch
            SaperaSim.Height = 30;
            try
            {
                using (CheetahCamera cam = new CheetahCamera("COM76"))
                {
                    Assert.True(dalsa.Connect(null, 0, 0));
                    Assert.True(dalsa.AllocBuffer());
                    dalsa.SaveFolder = dir;
                    dalsa.Schema = Dalsa.FrameOperationMode.Copy | Dalsa.FrameOperationMode.Save;
                    AssertSavesFrames(dir, hd =>
                    {
                        bool ok = dalsa.SwitchWorkMode(new Dalsa.WorkModeMsg { Mode = Dalsa.EnumWorkMode.Trigger, State = hd });
                        dalsa.EnterWorkMode();
                        return ok;
                    }, () => dalsa.SwitchWorkMode(new Dalsa.WorkModeMsg { Mode = Dalsa.EnumWorkMode.Idle }));
                    // Clone returns a copy that still carries Index, here 7.
                    Assert.Equal(7u, ((GrabImageArgs)new GrabImageArgs { Index = 7 }.Clone()).Index);
                }
            }
            finally
            {
                dalsa.Schema = Dalsa.FrameOperationMode.None;
                dalsa.Close();
                dalsa.SaveFolder = sOldFolder;
                SaperaSim.SerialPortName = sOldPort;
                // SaperaSim settings are static and shared, so both sizes are restored for other
                // tests.
                SaperaSim.Width = w;
                SaperaSim.Height = h;
                Directory.Delete(dir, true);
            }
        }
    }
}
