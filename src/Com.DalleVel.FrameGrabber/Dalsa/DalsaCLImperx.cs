/*
 * Runs image acquisition through a Sapera LT acquisition device whose camera settings go over a
 * serial port, as one shared instance. Callers are expected to go Connect, AllocBuffer, then
 * SwitchWorkMode, which starts acquisition, and to undo this with FreeBuffer and Close. While
 * grabbing, the Sapera transfer callback only counts frames that reach a buffer. A background task
 * polls that count, reads the buffers in the same ring order and passes each frame to
 * GrabImageEvent, to optional BMP saving and to any pending Snap or SnapAsync request. Both sides
 * stop when the volatile InnerShouldStop flag is set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DALSA.SaperaLT.SapClassBasic;
using CyretixLib;
using Com.DalleVel.GenICam.PFNC;

namespace Com.DalleVel.FrameGrabber.Dalsa
{
    /// <summary>
    /// Imperx相机
    /// </summary>
    public class DalsaCLImperx : FrameGrabber
    {
        #region 单例
        /// <summary>
        /// A Lazy&lt;T&gt; built with only a factory is thread-safe by default, so concurrent first
        /// reads of Instance still create a single object; the private constructor keeps other code
        /// from making a second one.
        /// </summary>
        private static readonly Lazy<DalsaCLImperx> lazy = new Lazy<DalsaCLImperx>(() => new DalsaCLImperx());
        public static DalsaCLImperx Instance
        {
            get
            {
                return lazy.Value;
            }
        }
        private DalsaCLImperx() { }
        #endregion

        /// <summary>
        /// 采集服务器Location
        /// </summary>
        public SapLocation ServerLocation { get; private set; }
        /// <summary>
        /// 采集对象
        /// </summary>
        public SapAcquisition Acquisition { get; private set; }
        /// <summary>
        /// 相机配置串口
        /// </summary>
        public ImperxSerialPort SerialPort { get; private set; }
        /// <summary>
        /// 缓存
        /// </summary>
        public SapBuffer Buffers { get; private set; }
        /// <summary>
        /// 传输对象
        /// </summary>
        public SapAcqToBuf Xfer { get; private set; }
        /// <summary>
        /// 停止标志
        /// </summary>
        public bool ShouldStop
        {
            // The flag starts true and only AcquisitionStart sets it false, so this reads true
            // until acquisition has been started and again after AcquisitionStop.
            get
            {
                return InnerShouldStop;
            }
        }
        /// <summary>
        /// 是否正在采集
        /// </summary>
        public bool CameraOpened => InnerCameraOpened;

        /// <summary>
        /// 后台采集任务
        /// </summary>
        Task AcquireTask;
        /// <summary>
        /// 图像参数
        /// </summary>
        GrabImageArgs SnapArgs;

        /// <summary>
        /// With board 0 the board is picked automatically; a nonzero board is used as given,
        /// without checking it. Success needs a newly created acquisition plus a serial port that
        /// opens under a name beginning with COM. Failures after ServerLocation is set go through
        /// Close before returning false.
        /// </summary>
        public override bool Connect(string dcf = null, uint board = 0, uint channel = 0)
        {
            if (board == 0)
            {
                //枚举采集服务器
                int serverCount = SapManager.GetServerCount();
                int i;
                // The scan starts at server index 1, so index 0 is never chosen. Example: channel
                // 1 with servers 1 and 2 holding 1 and 2 acquisition resources skips server 1 (1
                // is not above 1) and picks server 2, channel 1.
                for (i = 1; i < serverCount; ++i)
                {
                    //枚举采集服务器上的采集资源数量
                    int resourceCount = SapManager.GetResourceCount(i, SapManager.ResourceType.Acq);
                    if (channel < resourceCount)
                    {
                        ServerLocation = new SapLocation(i, (int)channel);
                        break;
                    }
                }
                // No server had enough resources, so the method returns before anything is created
                // and Close is not called here.
                if (i >= serverCount) return false;
            }
            else
                ServerLocation = new SapLocation((int)board, (int)channel);
            //构造采集服务器
            if (string.IsNullOrEmpty(dcf))
                Acquisition = new SapAcquisition(ServerLocation);
            else
                Acquisition = new SapAcquisition(ServerLocation, dcf);
            // An acquisition object that already reports itself initialized is not used and falls
            // through to Close and false.
            if (Acquisition != null && !Acquisition.Initialized)
            {
                //创建服务器
                if (Acquisition.Create())
                {
                    //打开相机用于配置的串口
                    string serialPortName = Acquisition.SerialPortName;
                    // Only a port name starting with COM, compared without regard to case, is
                    // opened. An empty or other name leaves the acquisition created, but the
                    // method then closes it and returns false.
                    if (!string.IsNullOrEmpty(serialPortName) && serialPortName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            SerialPort = new ImperxSerialPort(serialPortName);
                            return true;
                        }
                        catch (Exception e)
                        {
                            // A port that fails to open is only logged. Control then falls through
                            // to Close, which destroys the acquisition created above.
                            CyretixLog.Instance.WriteLog(e.Message);
                        }
                    }
                }
            }
            Close();
            return false;
        }

        /// <summary>
        /// Releases in the reverse order of setup. FreeBuffer first stops the grab task and
        /// destroys the transfer and buffers, which depend on the acquisition; then the serial port
        /// goes, then the acquisition. The serial port is only disposed when an acquisition object
        /// exists. A second call finds every member null and does nothing beyond FreeBuffer's stop.
        /// </summary>
        public override void Close()
        {
            FreeBuffer();
            if (Acquisition != null)
            {
                if (SerialPort != null)
                {
                    SerialPort.Dispose();
                    SerialPort = null;
                }
                if (Acquisition.Initialized)
                    Acquisition.Destroy();
                Acquisition.Dispose();
                Acquisition = null;
            }
        }

        /// <summary>
        /// Needs a successful Connect, because it uses ServerLocation and Acquisition. The depth is
        /// raised to at least 2, so 1 becomes 2. Scatter-gather memory is preferred, with physical
        /// scatter-gather as the fallback. Any step that fails frees what was made and returns
        /// false.
        /// </summary>
        public override bool AllocBuffer(int bufferingSizeMax = 100, int background = 0)
        {
            if (bufferingSizeMax < 2) bufferingSizeMax = 2;
            //构造资源实例
            if (SapBuffer.IsBufferTypeSupported(ServerLocation, SapBuffer.MemoryType.ScatterGather))
                Buffers = new SapBufferWithTrash(bufferingSizeMax, Acquisition, SapBuffer.MemoryType.ScatterGather);
            else
                Buffers = new SapBufferWithTrash(bufferingSizeMax, Acquisition, SapBuffer.MemoryType.ScatterGatherPhysical);
            if (Buffers != null && !Buffers.Initialized)
            {
                //创建实际资源集合
                if (Buffers.Create())
                {
                    //清空背景色
                    Buffers.Clear(new SapDataRGB((background & 0xFF0000) >> 16, (background & 0x00FF00) >> 8, background & 0x0000FF));
                    //构造传输通道
                    Xfer = new SapAcqToBuf(Acquisition, Buffers);
                    //特定事件驱动
                    Xfer.Pairs[0].EventType = SapXferPair.XferEventType.EndOfFrame;
                    //附加事件处理委托
                    Xfer.XferNotify += AcquireHandler;
                    Xfer.XferNotifyContext = this;
                    if (Xfer != null && !Xfer.Initialized)
                    {
                        //创建传输通道
                        if (Xfer.Create())
                        {
                            //自动清理当前位置超前的资源
                            Xfer.AutoEmpty = true;
                            //检查缓存类型是否已配置
                            if (Buffers.Format == SapFormat.Mono8)
                                return true;
                        }
                    }
                }
            }
            FreeBuffer();
            return false;
        }

        /// <summary>
        /// Stops acquisition first, so the task and the transfer stop touching the buffers. It then
        /// destroys the transfer before the buffers it writes into. With nothing allocated it only
        /// runs AcquisitionStop.
        /// </summary>
        public override void FreeBuffer()
        {
            //强制把采集停下来
            AcquisitionStop();
            if (Xfer != null)
            {
                if (Xfer.Initialized)
                    Xfer.Destroy();
                Xfer.Dispose();
                Xfer = null;
            }
            if (Buffers != null)
            {
                if (Buffers.Initialized)
                    Buffers.Destroy();
                Buffers.Dispose();
                Buffers = null;
            }
        }

        /// <summary>
        /// Requires AllocBuffer: with Buffers null the first block throws, which is logged and
        /// returns false, and so does a device data type that PixelFormat cannot map. Fills the
        /// per-frame template from the buffer geometry and then starts Grab and a polling task.
        /// Returns true, with CameraOpened set, only when Grab succeeds.
        /// </summary>
        public override bool AcquisitionStart()
        {
            try
            {
                AcquireArgs.PixelWidth = Buffers.Width;
                AcquireArgs.PixelHeight = Buffers.Height;
                AcquireArgs.PixelFormat = PixelFormat;
                AcquireArgs.Stride = Buffers.Pitch;
                // The address stays empty in the template because each cloned frame fills in its
                // own.
                AcquireArgs.Address = IntPtr.Zero;
            }
            catch (Exception e)
            {
                CyretixLog.Instance.WriteLog(String.Format("获取图像参数异常：{0}", e.Message));
                return false;
            }
            try
            {
                // Both happen before Grab, so no frame callback can arrive while InnerShouldStop
                // is still true; in that state AcquireHandler drops every frame.
                StatisticsArgs.Clear();
                InnerShouldStop = false;
                //启动异步采集
                if (Xfer.Grab())
                {
                    //创建后台任务处理采集到的图像
                    AcquireTask = Task.Run(() =>
                    {
                        // The task keeps its own count of frames taken. It starts at 0 to match
                        // buffer index 0, where acquisition starts again after ResetIndex in
                        // AcquisitionStop.
                        uint lastBufferReadyCount = 0;
                        while (!InnerShouldStop)
                        {
                            //等待新的缓存就绪
                            if (lastBufferReadyCount == StatisticsArgs.BufferReadyCount)
                            {
                                Thread.Sleep(10);
                                continue;
                            }
                            IntPtr pdata = IntPtr.Zero;
                            //按就绪顺序处理缓存（采集从第0个缓存开始循环使用）
                            if (Buffers.GetAddress((int)(lastBufferReadyCount % Buffers.Count), out pdata))
                            {
                                ++lastBufferReadyCount;
                                try
                                {
                                    // Each frame gets its own clone of the template, so handlers
                                    // may keep the args after the loop moves on.
                                    GrabImageArgs args = (GrabImageArgs)AcquireArgs.Clone();
                                    // Index takes the processed count before the increment. The
                                    // first frame is therefore 0, and the file name below, built
                                    // from BufferProcessedCount - 1, equals Index.
                                    args.Index = StatisticsArgs.BufferProcessedCount++;
                                    //拷贝模式下把缓存数据复制出来，否则直接传递缓存地址
                                    if ((Schema & FrameOperationMode.Copy) == FrameOperationMode.Copy)
                                    {
                                        // Copy mode allocates a managed array of height times
                                        // stride bytes, so the image lives on after the buffer is
                                        // released. For example, 1024 rows of 2048 bytes gives
                                        // 2,097,152 bytes.
                                        int length = args.PixelHeight * args.Stride;
                                        args.Address = new byte[length];
                                        Marshal.Copy(pdata, (byte[])args.Address, 0, length);
                                    }
                                    else
                                    {
                                        // Without Copy, handlers get the buffer pointer itself. It
                                        // is released in finally after they return and is later
                                        // refilled when the ring wraps.
                                        args.Address = pdata;
                                    }
                                    //触发抓图事件
                                    OnGrabImageEvent(args);
                                    // Saving reads straight from the buffer pointer, not from the
                                    // copy. Mono8 goes through the gray writer and every other
                                    // format through the BGR writer, and the return codes of both
                                    // writers are ignored.
                                    if ((Schema & FrameOperationMode.Save) == FrameOperationMode.Save)
                                    {
                                        if (args.PixelFormat == PfncFormat.Mono8)
                                        {
                                            GrayToBmpFile($"{SaveFolder}\\{StatisticsArgs.BufferProcessedCount - 1}.bmp", pdata, args.PixelWidth, args.PixelHeight, args.Stride);
                                        }
                                        else
                                        {
                                            BgrToBmpFile($"{SaveFolder}\\{StatisticsArgs.BufferProcessedCount - 1}.bmp", pdata, args.PixelWidth, args.PixelHeight, args.Stride);
                                        }
                                    }
                                    // Each flag is cleared before its result is delivered, so one
                                    // request is answered by one frame: the next one this loop
                                    // handles after the flag was set.
                                    if (IsSnapAsync)
                                    {
                                        IsSnapAsync = false;
                                        OnSnapAsyncHandler?.Invoke(this, args);
                                    }
                                    if (IsSnapSync)
                                    {
                                        IsSnapSync = false;
                                        // SnapArgs is stored before Set, so Snap reads it only
                                        // once the frame is in place.
                                        SnapArgs = args;
                                        SnapSyncEvent.Set();
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failing handler or save is only logged, and the loop goes
                                    // on with the next frame.
                                    CyretixLog.Instance.WriteLog(String.Format("图像保存和同步异常：{0}", e.Message));
                                }
                                finally
                                {
                                    // This runs even when a handler throws, so every address
                                    // obtained above is released.
                                    Buffers.ReleaseAddress(pdata);
                                }
                            }
                        }
                    });
                    // The assignment also sets CameraOpened, which AcquisitionStop checks before
                    // it stops the transfer. If Grab returns false, no task is started and the
                    // method returns false.
                    return InnerCameraOpened = true;
                }
            }
            catch (Exception e)
            {
                CyretixLog.Instance.WriteLog(e.Message);
                // An exception from Grab or from starting the task raises the stop flag again,
                // which keeps SnapAsync and Snap refusing requests.
                InnerShouldStop = true;
            }
            return false;
        }

        /// <summary>
        /// Raises the stop flag, which ends the task loop and makes AcquireHandler ignore frames,
        /// then waits up to StopWaitTimeout ms. The task reference is dropped even if the task is
        /// still running after that. The transfer is only stopped when AcquisitionStart had
        /// succeeded: exposure mode is set to Off over the serial port, and abort picks Abort over
        /// Freeze.
        /// </summary>
        public override void AcquisitionStop(bool abort = false)
        {
            //停止任务
            InnerShouldStop = true;
            //等待任务
            if (AcquireTask != null)
            {
                if (!AcquireTask.IsCompleted)
                    AcquireTask.Wait(StopWaitTimeout);
                AcquireTask = null;
            }
            if (InnerCameraOpened)
            {
                ExposureMode = ExposureMode.Off;
                //中止采集
                if (abort)
                    Xfer?.Abort();
                //冷冻采集
                else
                    Xfer?.Freeze();
                // Returning the buffer index to the start lines the next run up with the task's
                // count, which begins at 0.
                Buffers?.ResetIndex();
                InnerCameraOpened = false;
            }
        }

        /// <summary>
        /// Stops any running acquisition unless the current mode is Idle, then sets the new mode,
        /// which raises WorkModeChangedEvent; Idle ends there with true. Other modes set trigger
        /// and exposure over the serial port and attach request.State when it is an
        /// EventHandler&lt;GrabImageArgs&gt;, then start acquisition. A failed start, or a failed
        /// preparation for Trigger saving, sets the mode back to Idle and returns false.
        /// </summary>
        public override bool SwitchWorkMode(WorkModeMsg request)
        {
            if (WorkMode != EnumWorkMode.Idle)
                AcquisitionStop();
            WorkMode = request.Mode;
            if (WorkMode == EnumWorkMode.Idle)
                return true;

            // All earlier subscribers are removed, so only the handler passed with this request
            // stays attached.
            ClearAllEvents(nameof(GrabImageEvent));
            switch (WorkMode)
            {
                case EnumWorkMode.Free:
                    TriggerSource = TriggerSource.PlsGen;
                    ExposureMode = ExposureMode.TriggerWidth;
                    TriggerEnable = false;
                    if (request.State is EventHandler<GrabImageArgs>)
                    {
                        GrabImageEvent += (EventHandler<GrabImageArgs>)request.State;
                    }
                    break;
                case EnumWorkMode.Trigger:
                    // With Save, the folder is emptied of .bmp files, or created, before the
                    // native Prepare call. File names counted from 0 therefore start in an empty
                    // folder.
                    if ((Schema & FrameOperationMode.Save) == FrameOperationMode.Save)
                    {
                        try
                        {
                            if (Directory.Exists(SaveFolder))
                            {
                                foreach (string file in Directory.EnumerateFiles(SaveFolder, "*.bmp"))
                                    File.Delete(file);
                            }
                            else
                            {
                                Directory.CreateDirectory(SaveFolder);
                            }
                            Prepare();
                        }
                        catch (Exception e)
                        {
                            CyretixLog.Instance.WriteLog(String.Format("SwitchWorkMode - EnumWorkMode.Trigger异常：{0}", e.Message));
                            WorkMode = EnumWorkMode.Idle;
                            return false;
                        }
                    }
                    TriggerSource = TriggerSource.PlsGen;
                    ExposureMode = ExposureMode.TriggerWidth;
                    TriggerEnable = true;
                    if (request.State is EventHandler<GrabImageArgs>)
                    {
                        GrabImageEvent += (EventHandler<GrabImageArgs>)request.State;
                    }
                    break;
                case EnumWorkMode.Snap:
                    // Snap mode takes frames on software trigger, which Snap and SnapAsync send
                    // over the serial port. Its handler goes to the snap callback rather than
                    // GrabImageEvent, so it sees only snapped frames.
                    TriggerSource = TriggerSource.Software;
                    ExposureMode = ExposureMode.Timed;
                    TriggerEnable = true;
                    if (request.State is EventHandler<GrabImageArgs>)
                    {
                        SetSnapAsyncHandler((EventHandler<GrabImageArgs>)request.State);
                    }
                    break;
            }
            if (AcquisitionStart())
            {
                return true;
            }
            WorkMode = EnumWorkMode.Idle;
            return false;
        }

        /// <summary>
        /// Completes a mode set by SwitchWorkMode. Free moves exposure from TriggerWidth to Timed,
        /// and Trigger moves the trigger source from PlsGen to IN1. Snap and Idle are left
        /// unchanged.
        /// </summary>
        public override void EnterWorkMode()
        {
            switch (WorkMode)
            {
                case EnumWorkMode.Free:
                    ExposureMode = ExposureMode.Timed;
                    break;
                case EnumWorkMode.Trigger:
                    TriggerSource = TriggerSource.IN1;
                    break;
            }
        }

        #region 基于Aquire任务的事件触发Direct模式采图
        /// <summary>
        /// 停止标志
        /// </summary>
        volatile bool InnerShouldStop = true;
        /// <summary>
        /// Only a successful AcquisitionStart sets this true, and AcquisitionStop sets it false.
        /// </summary>
        volatile bool InnerCameraOpened;
        /// <summary>
        /// 图像参数模板
        /// </summary>
        readonly GrabImageArgs AcquireArgs = new GrabImageArgs();
        /// <summary>
        /// 计数器
        /// </summary>
        readonly GrabImageStatisticsArgs StatisticsArgs = new GrabImageStatisticsArgs();
        /// <summary>
        /// 传输完成回调，累计就绪缓存数量
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AcquireHandler(object sender, SapXferNotifyEventArgs e)
        {
            // Runs on the Sapera callback thread. Frames flagged as trash are not counted, and
            // nothing is counted while stopping, so the task only reads buffers that have just
            // received a frame.
            if (InnerShouldStop || e.Trash) return;
            ++StatisticsArgs.BufferReadyCount;
        }
        /// <summary>
        /// 停止任务的等待时间
        /// </summary>
        public int StopWaitTimeout = 1000;
        #endregion

        #region 基于事件触发GrabImageEvent模式采图
        /// <summary>
        /// 软触发快照开关量
        /// </summary>
        volatile bool IsSnapAsync = false;
        /// <summary>
        /// 软触发快照回调事件委托
        /// </summary>
        EventHandler<GrabImageArgs> OnSnapAsyncHandler = null;

        /// <summary>
        /// The handler replaces the previous one rather than adding to it, and it is invoked from
        /// the acquisition task thread.
        /// </summary>
        public override void SetSnapAsyncHandler(EventHandler<GrabImageArgs> handler)
        {
            OnSnapAsyncHandler = handler;
        }

        /// <summary>
        /// Returns false while stopped. The flag is set before the software trigger so that the
        /// frame it causes is not missed. This needs the serial port from Connect.
        /// </summary>
        public override bool SnapAsync()
        {
            if (InnerShouldStop) return false;
            IsSnapAsync = true;
            SerialPort.SoftwareTrigger();
            return true;
        }
        #endregion

        #region 基于软触发同步采图
        /// <summary>
        /// 软触发快照开关
        /// </summary>
        volatile bool IsSnapSync = false;
        /// <summary>
        /// 软触发快照信号量
        /// </summary>
        readonly ManualResetEvent SnapSyncEvent = new ManualResetEvent(false);

        /// <summary>
        /// Only allowed while acquisition runs in Snap mode; otherwise it throws
        /// UnauthorizedAccessException. The event is reset before the flag and the trigger, so an
        /// earlier signal cannot satisfy this wait. After millisecondsTimeout ms it throws
        /// TimeoutException. Called through a FrameGrabber reference, the default timeout is 500,
        /// because C# takes optional values from the static type.
        /// </summary>
        public override GrabImageArgs Snap(int millisecondsTimeout = 1000)
        {
            if (InnerShouldStop || WorkMode != EnumWorkMode.Snap) throw new UnauthorizedAccessException();

            SnapSyncEvent.Reset();
            IsSnapSync = true;
            SerialPort.SoftwareTrigger();
            if (SnapSyncEvent.WaitOne(millisecondsTimeout))
            {
                return SnapArgs;
            }
            else
            {
                throw new TimeoutException();
            }
        }
        #endregion

        protected override void OnGrabImageEvent(GrabImageArgs e)
        {
            base.OnGrabImageEvent(e);
        }

        protected override void OnWorkModeChangedEvent(WorkModeChangedArgs e)
        {
            base.OnWorkModeChangedEvent(e);
        }

        /// <summary>
        /// 获取采图计数
        /// </summary>
        /// <returns></returns>
        public GrabImageStatisticsArgs GetStatistics()
        {
            return (GrabImageStatisticsArgs)StatisticsArgs.Clone();
        }

        /// <summary>
        /// 采集状态显示模式
        /// </summary>
        public override StatusMode DisplayStatusMode
        {
            get
            {
                // Converts through the integer value, so both StatusMode enums need the same
                // number for each mode.
                return (StatusMode)Enum.ToObject(typeof(StatusMode), (int)SapManager.DisplayStatusMode);
            }
            set
            {
                SapManager.DisplayStatusMode = (SapManager.StatusMode)Enum.ToObject(typeof(SapManager.StatusMode), (uint)value);
            }
        }
        /// <summary>
        /// 相机层·图像水平像素
        /// </summary>
        public override int PixelWidth
        {
            get
            {
                int value = 0;
                // Each parameter getter here reads one Sapera acquisition parameter and throws
                // NotSupportedException when the read fails.
                if (Acquisition.GetParameter(SapAcquisition.Prm.IMAGE_SIZE_X, out value))
                {
                    return value;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 相机层·图像垂直像素
        /// </summary>
        public override int PixelHeight
        {
            get
            {
                int value = 0;
                if (Acquisition.GetParameter(SapAcquisition.Prm.IMAGE_SIZE_Y, out value))
                {
                    return value;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 相机层·像素位深
        /// </summary>
        public int PixelDepth
        {
            get
            {
                int value = 0;
                if (Acquisition.GetParameter(SapAcquisition.Prm.PIXEL_DEPTH, out value))
                {
                    return value;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 相机层·图像数据编码类型
        /// </summary>
        public override PfncFormat PixelFormat
        {
            get
            {
                SapAcquisition.Val value;
                if (Acquisition.GetParameter(SapAcquisition.Prm.DATA_TYPE, out value))
                {
                    // Only unsigned byte and BGR24 data map to a format. Any other value throws,
                    // which also makes AcquisitionStart fail.
                    if (value == SapAcquisition.Val.DATA_TYPE_UBYTE)
                        return PfncFormat.Mono8;
                    else if (value == SapAcquisition.Val.DATA_TYPE_BGR24)
                        return PfncFormat.BGR8;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 采图缓冲二进制内容类别
        /// </summary>
        public SapFormat CaptureImageFormat
        {
            get
            {
                // Needs AllocBuffer, and throws while Buffers is null.
                return Buffers.Format;
            }
        }
        /// <summary>
        /// 相机或采集卡·采集列数偏移(不含显示和FFC)
        /// </summary>
        public override int SourceSizeX
        {
            get
            {
                int value = 0;
                // Reads and writes the VR_ORIGIN_X parameter; a set that the acquisition rejects
                // throws NotSupportedException.
                if (Acquisition.GetParameter(SapAcquisition.Prm.VR_ORIGIN_X, out value))
                {
                    return value;
                }
                throw new NotSupportedException();
            }
            set
            {
                if (!Acquisition.SetParameter(SapAcquisition.Prm.VR_ORIGIN_X, value, true))
                    throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 相机或采集卡·采集行数偏移(不含显示和FFC)
        /// </summary>
        public override int SourceSizeY
        {
            get
            {
                int value = 0;
                if (Acquisition.GetParameter(SapAcquisition.Prm.VR_ORIGIN_Y, out value))
                {
                    return value;
                }
                throw new NotSupportedException();
            }
            set
            {
                if (!Acquisition.SetParameter(SapAcquisition.Prm.VR_ORIGIN_Y, value, true))
                    throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 扫描类型
        /// </summary>
        public DeviceScanType DeviceScanType
        {
            get
            {
                SapAcquisition.Val value;
                if (Acquisition.GetParameter(SapAcquisition.Prm.SCAN, out value))
                {
                    // Only 2D area and 1D line scan are mapped; anything else throws.
                    if (value == SapAcquisition.Val.SCAN_2DAREA)
                        return DeviceScanType.Areascan;
                    else if (value == SapAcquisition.Val.SCAN_1DLINE)
                        return DeviceScanType.Linescan;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 厂家名称
        /// </summary>
        public string DeviceVendorName
        {
            get
            {
                string value = string.Empty;
                if (Acquisition.GetParameter(SapAcquisition.Prm.DEVICE_VENDOR_ID, out value))
                {
                    return value;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 型号名称
        /// </summary>
        public string DeviceModelName
        {
            get
            {
                string value = string.Empty;
                if (Acquisition.GetParameter(SapAcquisition.Prm.DEVICE_MODEL_NAME, out value))
                {
                    return value;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// 序列号
        /// </summary>
        public string DeviceSerialNumber => SerialPort.DeviceSerialNumber;

        #region Imperx自定义
        /// <summary>
        /// These properties forward to the serial port opened by Connect and cannot be used before
        /// it succeeds. SwitchWorkMode, EnterWorkMode and AcquisitionStop change camera triggering
        /// and exposure through these setters.
        /// </summary>
        public bool TriggerEnable
        {
            get
            {
                return SerialPort.TriggerEnable;
            }
            set
            {
                SerialPort.TriggerEnable = value;
            }
        }
        public TriggerSource TriggerSource
        {
            get
            {
                return SerialPort.TriggerSource;
            }
            set
            {
                SerialPort.TriggerSource = value;
            }
        }
        public TriggerActivation TriggerActivation
        {
            get
            {
                return SerialPort.TriggerActivation;
            }
            set
            {
                SerialPort.TriggerActivation = value;
            }
        }
        public ExposureMode ExposureMode
        {
            get
            {
                return SerialPort.ExposureMode;
            }
            set
            {
                SerialPort.ExposureMode = value;
            }
        }
        public uint ExposureTime
        {
            get
            {
                return SerialPort.ExposureTime;
            }
            set
            {
                SerialPort.ExposureTime = value;
            }
        }
        public uint AcquisitionFramePeriod
        {
            get
            {
                return SerialPort.AcquisitionFramePeriod;
            }
            set
            {
                SerialPort.AcquisitionFramePeriod = value;
            }
        }
        #endregion
        #region 服务器信息
        /// <summary>
        /// These use the server index chosen in Connect.
        /// </summary>
        public string ServerName => SapManager.GetServerName(ServerLocation.ServerIndex);
        public string SerialNumber => SapManager.GetSerialNumber(ServerLocation.ServerIndex);
        public string Label => Acquisition.Label;
        public string SerialPortName => Acquisition.SerialPortName;
        #endregion
        #region DLL依赖
        /// <summary>
        /// Native helpers. Prepare runs when entering Trigger mode with saving, and the two writers
        /// save each frame. CharSet.Unicode passes file names as UTF-16.
        /// </summary>
        [DllImport("FileUtils.dll", EntryPoint = "Prepare")]
        public static extern bool Prepare();
        [DllImport("FileUtils.dll", EntryPoint = "GrayToBmpFile", CharSet = CharSet.Unicode)]
        public static extern int GrayToBmpFile(string filename, IntPtr gray, int width, int height, int stride);
        [DllImport("FileUtils.dll", EntryPoint = "BgrToBmpFile", CharSet = CharSet.Unicode)]
        public static extern int BgrToBmpFile(string filename, IntPtr bgr, int width, int height, int stride);
        #endregion
    }
}
