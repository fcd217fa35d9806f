/*
 * Drives a CoaXPress camera through an Active Silicon PHX frame grabber, exposed as one lazily
 * created instance. Connect creates the native handle, selects board and channel, applies an
 * optional configuration file, opens the grabber and writes camera registers; AllocBuffer then
 * settles the bus format and the number of capture buffers. AcquisitionStart starts the native
 * stream, whose callback only counts ready buffers, while a background task drains them: it raises
 * GrabImageEvent, optionally copies frames or saves BMP files, and completes pending snap
 * requests. The callback, the worker task and callers share volatile flags, the statistics object
 * and the snap event. The expected order is Connect, then SwitchWorkMode or AcquisitionStart, then
 * AcquisitionStop, then Close.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ActiveSilicon;
using static ActiveSilicon.Phx;
using Com.DalleVel.GenICam;
using Com.DalleVel.GenICam.PFNC;
using CyretixLib;
using EV = ActiveSilicon.Phx.etParamValue;
using PfncFormat = Com.DalleVel.GenICam.PFNC.PfncFormat;


namespace Com.DalleVel.FrameGrabber.Firebird {
    /// <summary> Adimec：CXP - 适用于 Active Silicon PHX API </summary>
    public class FirebirdCxpAdimec : FrameGrabber {

        #region . Private Fields .

        /// <summary>
        /// Native grabber handle filled by PHX_Create; zero means no handle, which Close checks
        /// before closing and destroying it.
        /// </summary>
        private uint mhCamera;
        /// <summary>
        /// Set to true only after AcquisitionStart has started the stream, the camera and the
        /// worker; AcquisitionStop uses it to decide whether the camera and stream must be stopped.
        /// </summary>
        private volatile bool InnerCameraOpened;

        /// <summary>
        /// Holding the callback delegates in fields keeps them reachable for as long as the native
        /// library may invoke them.
        /// </summary>
        private PHX_AcquireCallBack AcquireCallBack;
        private PHX_ErrorHandler ErrorHandler;

        private Task AcquireTask;

        /// <summary>
        /// Written by the worker task when a synchronous snap is pending and read by Snap after
        /// SnapSyncEvent is signalled.
        /// </summary>
        private GrabImageArgs SnapArgs;

        #endregion


        /// <summary>
        /// The private constructor forces all access through Instance.
        /// </summary>
        private FirebirdCxpAdimec() {
        }

        public static FirebirdCxpAdimec Instance {
            get { return lazy.Value; }
        }
        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on first access to Instance; later reads return
        /// the same object.
        /// </summary>
        private static readonly Lazy<FirebirdCxpAdimec> lazy =
            new Lazy<FirebirdCxpAdimec>(() => new FirebirdCxpAdimec());



        #region . Public Fields .

        /// <summary>
        /// 获取停止图像捕获的等待超时毫秒数。
        /// </summary>
        public int StopWaitTimeout = 1000;

        /// <summary>
        /// 获取是否应该停止图像捕获。
        /// </summary>
        public bool ShouldStop => InnerShouldStop;
        /// <summary>
        /// Starts as true, meaning no worker is running; AcquisitionStart clears it, and
        /// AcquisitionStop or the worker's own exit sets it again.
        /// </summary>
        private volatile bool InnerShouldStop = true;

        /// <summary>
        /// 获取相机是否已经打开。
        /// </summary>
        public bool CameraOpened => InnerCameraOpened;

        #endregion


        #region . Public Methods .

        /// <summary>
        /// 连接采集卡
        /// </summary>
        /// <param name="dcf">指定Camera Link类型相机DCF配置文件完整路径</param>
        /// <param name="board">指定图像采集卡的编号</param>
        /// <param name="channel">指定图像采集卡的通道号</param>
        public override bool Connect(string dcf = null, uint board = 0U, uint channel = 0U) {
            // Any failure from here on is logged, and Close releases whatever was created, so a
            // false return leaves no open handle.
            try {
                // Board numbers 1 to 7 select a fixed board; every other value, including 0 and
                // numbers such as 9, leaves the automatic choice.
                var boardVal = EV.PHX_BOARD_NUMBER_AUTO;
                switch (board) {
                    case 1:
                        boardVal = EV.PHX_BOARD_NUMBER_1; break;
                    case 2:
                        boardVal = EV.PHX_BOARD_NUMBER_2; break;
                    case 3:
                        boardVal = EV.PHX_BOARD_NUMBER_3; break;
                    case 4:
                        boardVal = EV.PHX_BOARD_NUMBER_4; break;
                    case 5:
                        boardVal = EV.PHX_BOARD_NUMBER_5; break;
                    case 6:
                        boardVal = EV.PHX_BOARD_NUMBER_6; break;
                    case 7:
                        boardVal = EV.PHX_BOARD_NUMBER_7; break;
                    default:
                        break;
                }

                // Channels 1 to 8 map to fixed channels in the same way; any other value keeps
                // automatic selection.
                var channelVal = EV.PHX_CHANNEL_NUMBER_AUTO;
                switch (channel) {
                    case 1:
                        channelVal = EV.PHX_CHANNEL_NUMBER_1; break;
                    case 2:
                        channelVal = EV.PHX_CHANNEL_NUMBER_2; break;
                    case 3:
                        channelVal = EV.PHX_CHANNEL_NUMBER_3; break;
                    case 4:
                        channelVal = EV.PHX_CHANNEL_NUMBER_4; break;
                    case 5:
                        channelVal = EV.PHX_CHANNEL_NUMBER_5; break;
                    case 6:
                        channelVal = EV.PHX_CHANNEL_NUMBER_6; break;
                    case 7:
                        channelVal = EV.PHX_CHANNEL_NUMBER_7; break;
                    case 8:
                        channelVal = EV.PHX_CHANNEL_NUMBER_8; break;
                    default:
                        break;
                }

                // Passing the field rather than a method group keeps the registered error handler
                // rooted after PHX_Create returns.
                ErrorHandler = PhxErrorHandler;
                PhxException.ThrowOnError(
                    nameof(PHX_Create),
                    PHX_Create(ref mhCamera, ErrorHandler));
                // Board and channel must be set after PHX_Create has produced a handle and before
                // PHX_Open, so that the open uses them.
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterSet),
                    PHX_ParameterSet(mhCamera, etParam.PHX_BOARD_NUMBER, ref boardVal));
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterSet),
                    PHX_ParameterSet(mhCamera, etParam.PHX_CHANNEL_NUMBER, ref channelVal));

                // The DCF path is passed as UTF-8 bytes with an added zero terminator. The array
                // is pinned so its address stays fixed during the native call and is freed in
                // finally even if the set fails.
                if (!string.IsNullOrEmpty(dcf)) {
                    GCHandle hDcf = GCHandle.Alloc(Encoding.UTF8.GetBytes(dcf + "\0"), GCHandleType.Pinned);//以0结尾，调用期间固定
                    IntPtr pDcfFileBytes = hDcf.AddrOfPinnedObject();
                    try {
                        PhxException.ThrowOnError(
                            nameof(PHX_ParameterSet),
                            PHX_ParameterSet(mhCamera, etParam.PHX_CONFIG_FILE, ref pDcfFileBytes));
                    } finally { hDcf.Free(); }
                }
                PhxException.ThrowOnError(
                    nameof(PHX_Open),
                    PHX_Open(mhCamera));
                // Reads the pixel format register address from the bootstrap registers, then
                // writes the Mono8 code to that address. The trigger source, activation and
                // exposure writes after it go straight to camera registers, so the grabber must
                // already be open.
                FeatureSetUint(FeatureGetUint((uint)CoaXPressBootstrapRegisters.PixelformatAddress), (uint)PfncFormat.Mono8);//像素格式为Mono8格式
                TriggerSource = TriggerSource.Trigger;
                TriggerActivation = TriggerActivation.RisingEdge;
                ExposureMode = ExposureMode.Timed;
                // The acquisition callback is only stored here; it is handed to the native side
                // when AcquisitionStart starts the stream.
                AcquireCallBack = AcquireHandler;

                Prepare();
                return true;
            } catch (Exception ex) {
                CyretixLog.Instance.WriteLog(string.Format("连接采集卡失败：{0}", ex.Message));
                // Close is safe to call on a partial connection because it only destroys the
                // handle when it is non-zero.
                Close(); return false;
            }
        }

        /// <summary>
        /// Native helpers from FileUtils.dll. Prepare is called after a successful connect and
        /// again before Trigger mode with saving; the worker calls GrayToBmpFile and BgrToBmpFile
        /// with a frame pointer, width, height and stride.
        /// </summary>
        [DllImport("FileUtils.dll", EntryPoint = "Prepare")]
        public static extern bool Prepare();
        [DllImport("FileUtils.dll", EntryPoint = "FreeByteArray")]
        public static extern void Free(ref IntPtr buffer);
        [DllImport("FileUtils.dll", EntryPoint = "ReadFromFile", CharSet = CharSet.Unicode)]
        public static extern int ReadFile(string filename, out IntPtr buffer, out int size);
        [DllImport("FileUtils.dll", EntryPoint = "WriteToFile", CharSet = CharSet.Unicode)]
        public static extern int WriteFile(string filename, IntPtr buffer, int size);
        [DllImport("FileUtils.dll", EntryPoint = "GrayToBmpFile", CharSet = CharSet.Unicode)]
        public static extern int GrayToBmpFile(string filename, IntPtr gray, int width, int height, int stride);
        [DllImport("FileUtils.dll", EntryPoint = "BgrToBmpFile", CharSet = CharSet.Unicode)]
        public static extern int BgrToBmpFile(string filename, IntPtr bgr, int width, int height, int stride);

        /// <summary>
        /// Direct bindings to the PHX library. PHX_ErrHandlerDefault serves the Popup status mode;
        /// PHX_ControlRead and PHX_ControlWrite take the register address and the byte count by
        /// reference.
        /// </summary>
        [DllImport("phxlx64.dll", EntryPoint = "PHX_ErrHandlerDefault", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PHX_ErrHandlerDefault(string szFnName, etStat eErrCode, string szDescString);
        [DllImport("phxlx64.dll", EntryPoint = "PHX_ControlRead", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern etStat PHX_ControlRead(uint hCamera, etControlPort eControlPort, ref uint dwAddress, IntPtr pcMessage, ref uint pdwNum, int dwMsTimeout);
        [DllImport("phxlx64.dll", EntryPoint = "PHX_ControlWrite", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern etStat PHX_ControlWrite(uint hCamera, etControlPort eControlPort, ref uint dwAddress, IntPtr pcMessage, ref uint pdwNum, int dwMsTimeout);

        /// <summary>
        /// 关闭图像采集
        /// </summary>
        public override void Close() {
            // Stops any running acquisition before the handle is released, so the worker never
            // touches a closed handle.
            FreeBuffer();
            if (mhCamera != 0) {
                // Close and Destroy both take the handle by reference. Resetting it to zero
                // afterwards makes a second Close skip this block.
                PHX_Close(ref mhCamera);
                PHX_Destroy(ref mhCamera);
                mhCamera = 0;
            }
        }

        /// <summary>
        /// 分配图像缓冲区
        /// </summary>
        /// <param name="bufferingSizeMax">指定图像缓冲区大小</param>
        /// <param name="background">保留参数</param>
        public override bool AllocBuffer(int bufferingSizeMax = 100, int background = 0) {
            try {
                // Adapts the bus format to the camera's colour and depth. Buffers are configured
                // only when the result is Mono8, so any other format returns false without
                // touching the buffer count.
                EV capformat = EV.PHX_INVALID_PARAMVALUE;
                PhxException.ThrowOnError(
                    nameof(PhxAdaptBusFormat),
                    PhxAdaptBusFormat(out capformat));
                if (capformat != EV.PHX_BUS_FORMAT_MONO8) return false;

                uint value = 0;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_ACQ_NUM_BUFFERS, ref value));
                // Only raises the buffer count. With 8 configured and 100 requested, 100 is set;
                // with 200 configured, 200 stays.
                value = Math.Max(value, (uint)bufferingSizeMax);
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterSet),
                    PHX_ParameterSet(mhCamera, etParam.PHX_ACQ_NUM_BUFFERS, ref value));
                return true;
            } catch (Exception ex) {
                CyretixLog.Instance.WriteLog(string.Format("分配图像捕获缓存失败：{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 释放图像缓冲区
        /// </summary>
        public override void FreeBuffer() {
            AcquisitionStop();
        }

        /// <summary>
        /// Template for each frame: geometry is read once at start, then cloned per frame, so
        /// handlers get independent argument objects.
        /// </summary>
        private readonly GrabImageArgs AcquireArgs = new GrabImageArgs();
        /// <summary>
        /// 开始图像捕获
        /// </summary>
        public override bool AcquisitionStart() {
            try {
                // Each of these properties queries the grabber, so they are read once here rather
                // than once per frame; a failure aborts the start before the stream is opened.
                AcquireArgs.PixelWidth = PixelWidth;
                AcquireArgs.PixelHeight = PixelHeight;
                AcquireArgs.PixelFormat = PixelFormat;
                AcquireArgs.Address = IntPtr.Zero;
                AcquireArgs.Stride = PFNC.GetStride(AcquireArgs.PixelFormat, AcquireArgs.PixelWidth);
            } catch (Exception ex) {
                CyretixLog.Instance.WriteLog(string.Format("获取图像参数异常：{0}", ex.Message));
                return false;
            }

            // Starts the native stream and registers AcquireCallBack, which counts ready buffers
            // for the worker loop below.
            if (PHX_StreamRead(mhCamera, etAcq.PHX_START, AcquireCallBack) != etStat.PHX_OK) return false;

            try {
                // Clearing the counters must precede clearing the stop flag, because the worker
                // compares its own taken count, starting at zero, with BufferReadyCount.
                StatisticsArgs.Clear();

                // The flag is cleared before the task starts; otherwise the loop condition would
                // be true at once and the task would exit immediately.
                InnerShouldStop = false;
                CameraAcquisitionStart();
                AcquireTask = Task.Run(() => {
                    try {
                        uint buffersTaken = 0;
                        while (!InnerShouldStop) {
                            // Polls every 10 ms while the callback has reported no more buffers
                            // than the worker has taken. For example, ready 5 and taken 5 means
                            // sleep; ready 6 means fetch one.
                            if (buffersTaken == StatisticsArgs.BufferReadyCount) {//缓冲区空闲，没有图像可供使用
                                Thread.Sleep(10); continue;
                            }

                            #region 缓冲区已有图像可供使用：获取图像

                            stImageBuff stImgBuff = new stImageBuff() { pvAddress = IntPtr.Zero, pvContext = IntPtr.Zero };
                            // If fetching fails, the count is not advanced, so the same ready
                            // buffer is requested again on the next pass.
                            if (PHX_StreamRead(mhCamera, etAcq.PHX_BUFFER_GET, ref stImgBuff)
                                != etStat.PHX_OK) continue;

                            #endregion

                            buffersTaken += 1;
                            try {
                                #region 图像捕获事件

                                try {
                                    // The clone gives each frame its own arguments; the processed
                                    // count is post-incremented, so frames are indexed 0, 1, 2 and
                                    // so on.
                                    GrabImageArgs imgArgs = (GrabImageArgs)AcquireArgs.Clone();
                                    imgArgs.Index = StatisticsArgs.BufferProcessedCount++;
                                    // Copy mode copies height times stride bytes into a managed
                                    // array. For example, 1024 rows with a 2048-byte stride gives
                                    // 2,097,152 bytes. Without Copy, handlers receive the native
                                    // buffer pointer, which stays valid only until the release in
                                    // the finally block below.
                                    if ((Schema & FrameOperationMode.Copy) == FrameOperationMode.Copy) {
                                        int size = imgArgs.PixelHeight * imgArgs.Stride;
                                        imgArgs.Address = new byte[size];
                                        Marshal.Copy(stImgBuff.pvAddress, (byte[])imgArgs.Address, 0, size);
                                    } else {
                                        imgArgs.Address = stImgBuff.pvAddress;
                                    }
                                    OnGrabImageEvent(imgArgs);

                                    // The file name uses BufferProcessedCount minus one, which
                                    // equals this frame's Index, so frame 0 is saved as 0.bmp.
                                    // Mono8 frames use the gray writer; any other format uses the
                                    // BGR writer on the same native buffer.
                                    if ((Schema & FrameOperationMode.Save) == FrameOperationMode.Save) {
                                        if (imgArgs.PixelFormat == PfncFormat.Mono8) {
                                            GrayToBmpFile(string.Format("{0}\\{1}.bmp", SaveFolder, StatisticsArgs.BufferProcessedCount - 1), stImgBuff.pvAddress, imgArgs.PixelWidth, imgArgs.PixelHeight, imgArgs.Stride);
                                        } else {
                                            BgrToBmpFile(string.Format("{0}\\{1}.bmp", SaveFolder, StatisticsArgs.BufferProcessedCount - 1), stImgBuff.pvAddress, imgArgs.PixelWidth, imgArgs.PixelHeight, imgArgs.Stride);
                                        }
                                    }

                                    // Each snap flag is cleared before delivery, so a single
                                    // request receives exactly one frame even while acquisition
                                    // continues.
                                    if (IsSnapAsync) {
                                        IsSnapAsync = false;
                                        if (OnSnapAsyncHandler != null) OnSnapAsyncHandler(this, imgArgs);
                                    }
                                    if (IsSnapSync) {
                                        IsSnapSync = false;
                                        // SnapArgs is assigned before the event is set, so the
                                        // waiting Snap call reads this frame's arguments.
                                        SnapArgs = imgArgs;
                                        SnapSyncEvent.Set();
                                    }
                                } catch (Exception ex) {
                                    // Handler or saving errors are logged per frame and do not
                                    // stop the loop.
                                    CyretixLog.Instance.WriteLog(string.Format("图像保存和同步异常：{0}", ex.Message));
                                }

                                #endregion
                            } finally {
                                // Every buffer taken is released here even when handling throws,
                                // returning it to the grabber's pool.
                                PHX_StreamRead(mhCamera, etAcq.PHX_BUFFER_RELEASE, IntPtr.Zero);
                            }
                        }
                    } catch (Exception ex) {
                        CyretixLog.Instance.WriteLog(string.Format("采图图像处理任务AcquireTask异常：{0}", ex.Message));
                    } finally {
                        // The worker ending for any reason sets the stop flag, so ShouldStop
                        // reports a dead worker and snap requests are refused.
                        InnerShouldStop = true;
                    }
                });
                // Marks acquisition as running, which makes AcquisitionStop stop the camera and
                // abort the stream.
                return InnerCameraOpened = true;
            } catch (Exception ex) {
                CyretixLog.Instance.WriteLog(ex.Message);
                InnerShouldStop = true;
                // If starting the camera or the task fails after the stream started, the stream is
                // aborted and the worker is told to stop.
                PHX_StreamRead(mhCamera, etAcq.PHX_ABORT, null);
            }
            return false;
        }

        /// <summary>
        /// 停止图像捕获
        /// </summary>
        /// <param name="abort">保留参数</param>
        public override void AcquisitionStop(bool abort = false) {
            // The flag is set first so the worker leaves its loop; the wait is bounded by
            // StopWaitTimeout, and the task reference is dropped even if it has not finished in
            // time.
            InnerShouldStop = true;

            if (AcquireTask != null) {
                if (!AcquireTask.IsCompleted) AcquireTask.Wait(StopWaitTimeout);
                AcquireTask = null;
            }

            // The camera is told to stop before the stream is aborted. With abort false the stream
            // uses PHX_ABORT; with true it uses PHX_ABORT_AND_DISCARD.
            if (InnerCameraOpened) {
                CameraAcquisitionStop();
                PHX_StreamRead(mhCamera, !abort ? etAcq.PHX_ABORT : etAcq.PHX_ABORT_AND_DISCARD, null);
                InnerCameraOpened = false;
            }
        }
        /// <summary>
        /// 切换工作模式
        /// </summary>
        /// <param name="request">指定新的工作模式</param>
        public override bool SwitchWorkMode(WorkModeMsg request) {
            // Any running mode is stopped first. Switching to Idle only records the mode and
            // returns true without starting acquisition.
            if (WorkMode != EnumWorkMode.Idle) { AcquisitionStop(); }
            WorkMode = request.Mode;
            if (WorkMode == EnumWorkMode.Idle) return true;

            // Previous GrabImageEvent subscribers are removed, so only the handler passed in
            // request.State receives frames in the new mode.
            ClearAllEvents("GrabImageEvent");
            switch (WorkMode) {
                case EnumWorkMode.Free:
                    TriggerSource = TriggerSource.Trigger;
                    ExposureMode = ExposureMode.TriggerWidth;
                    // request.State is attached only when it is an EventHandler<GrabImageArgs>;
                    // any other object is ignored.
                    if (request.State is EventHandler<GrabImageArgs>) {
                        GrabImageEvent += (EventHandler<GrabImageArgs>)request.State;
                    }
                    break;
                case EnumWorkMode.Trigger:
                    // With saving enabled, existing .bmp files in SaveFolder are deleted, or the
                    // folder is created, so numbered files from this run start fresh. A
                    // file-system error makes the switch fail before acquisition starts.
                    if ((Schema & FrameOperationMode.Save) == FrameOperationMode.Save) {
                        try {
                            if (Directory.Exists(SaveFolder)) {
                                foreach (string file in Directory.EnumerateFiles(SaveFolder, "*.bmp")) File.Delete(file);
                            } else {
                                Directory.CreateDirectory(SaveFolder);
                            }
                            Prepare();
                        } catch (Exception ex) {
                            CyretixLog.Instance.WriteLog(string.Format("SwitchWorkMode - EnumWorkMode.Trigger异常：{0}", ex.Message));
                            return false;
                        }
                    }
                    TriggerSource = TriggerSource.Trigger;
                    ExposureMode = ExposureMode.TriggerWidth;
                    if (request.State is EventHandler<GrabImageArgs>) {
                        GrabImageEvent += (EventHandler<GrabImageArgs>)request.State;
                    }

                    break;
                case EnumWorkMode.Snap:
                    TriggerSource = TriggerSource.Trigger;
                    ExposureMode = ExposureMode.Timed;
                    if (request.State is EventHandler<GrabImageArgs>) {
                        // Snap mode does not subscribe to GrabImageEvent; the handler is only
                        // called for frames requested through SnapAsync.
                        SetSnapAsyncHandler((EventHandler<GrabImageArgs>)request.State);
                    }
                    break;
            }

            // If acquisition cannot start, the mode falls back to Idle so that a later switch does
            // not try to stop a run that never began.
            if (AcquisitionStart()) {
                return true;
            } else {
                WorkMode = EnumWorkMode.Idle;
                return false;
            }
        }

        /// <summary>
        /// 进入工作模式
        /// </summary>
        public override void EnterWorkMode(bool isFirst = false) {
            // Called after SwitchWorkMode: Free changes exposure from TriggerWidth to Timed, and
            // Trigger moves the trigger source to the IO connector. Other modes are left
            // unchanged.
            switch (WorkMode) {
                case EnumWorkMode.Free:
                    ExposureMode = ExposureMode.Timed;
                    break;
                case EnumWorkMode.Trigger:
                    TriggerSource = TriggerSource.IO_Connector;
                    break;
            }
        }

        public override void SetSnapAsyncHandler(EventHandler<GrabImageArgs> handler) {
            OnSnapAsyncHandler = handler;
        }
        private volatile bool IsSnapAsync = false;
        private EventHandler<GrabImageArgs> OnSnapAsyncHandler = null;

        private volatile bool IsSnapSync = false;
        private readonly ManualResetEvent SnapSyncEvent = new ManualResetEvent(false);

        /// <summary>
        /// 获取一帧图像(异步)
        /// </summary>
        /// <returns>是否启动异步抓取</returns>
        public override bool SnapAsync() => IsSnapAsync = !InnerShouldStop;

        /// <summary>
        /// 获取一帧图像(同步)
        /// </summary>
        /// <param name="millisecondsTimeout">指定超时时间(单位：毫秒)</param>
        /// <returns>返回图像参数信息</returns>
        public override GrabImageArgs Snap(int millisecondsTimeout = 1000) {
            // The event is reset before the flag is set, so a signal left from an earlier snap
            // cannot satisfy this wait. When acquisition is not running,
            // UnauthorizedAccessException is thrown; when no frame arrives within the timeout,
            // TimeoutException is thrown.
            if (!InnerShouldStop) {
                SnapSyncEvent.Reset();
                IsSnapSync = true;
                if (SnapSyncEvent.WaitOne(millisecondsTimeout)) {
                    return SnapArgs;
                } else {
                    throw new TimeoutException();
                }
            } else {
                throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// Bit mask tested against the interrupt mask passed to AcquireHandler.
        /// </summary>
        private const uint BufferReadyInterrupt = 0x2;
        /// <summary>
        /// 采图回调函数
        /// </summary>
        /// <param name="hCamera">相机句柄</param>
        /// <param name="dwInterruptMask">通知触发码</param>
        /// <param name="pvParams">保留参数</param>
        private void AcquireHandler(uint hCamera, uint dwInterruptMask, IntPtr pvParams) {
            // Runs on the native callback thread and only counts ready buffers; fetching and
            // releasing them happens in the worker task.
            if ((dwInterruptMask & BufferReadyInterrupt) == BufferReadyInterrupt) {
                StatisticsArgs.BufferReadyCount += 1;
            }
        }
        protected override void OnGrabImageEvent(GrabImageArgs e) {
            base.OnGrabImageEvent(e);
        }
        protected override void OnWorkModeChangedEvent(WorkModeChangedArgs e) {
            base.OnWorkModeChangedEvent(e);
        }
        /// <summary>
        /// Shared counters: the callback increments the ready count, the worker increments the
        /// processed count, and GetStatistics returns a clone so callers get a snapshot.
        /// </summary>
        private readonly GrabImageStatisticsArgs StatisticsArgs = new GrabImageStatisticsArgs();
        /// <summary>
        /// 获取采图统计信息
        /// </summary>
        public GrabImageStatisticsArgs GetStatistics() {
            return (GrabImageStatisticsArgs)StatisticsArgs.Clone();
        }
        #endregion


        #region . Private Methods .

        /// <summary>
        /// 错误回调函数
        /// </summary>
        /// <param name="szFnName">出错的函数名称</param>
        /// <param name="eErrCode">错误代码</param>
        /// <param name="szDescString">错误描述</param>
        private void PhxErrorHandler(string szFnName, etStat eErrCode, string szDescString) {
            // Popup mode forwards to the library's default handler, Exception mode throws a
            // PhxException out of the callback, and any other mode ignores the error.
            switch (DisplayStatusMode) {
                case StatusMode.Popup:
                    PHX_ErrHandlerDefault(szFnName, eErrCode, szDescString);
                    break;
                case StatusMode.Exception:
                    throw new PhxException(szFnName, eErrCode, szDescString);
            }
        }

        /// <summary>
        /// 适配总线数据格式
        /// </summary>
        private etStat PhxAdaptBusFormat(out EV eCaptureFormat) {
            // Colour, depth and current bus format are read from the grabber first, and later
            // steps choose the format from them.
            EV eSourceColor = EV.PHX_INVALID_PARAMVALUE;
            PhxException.ThrowOnError(
                nameof(PHX_ParameterGet),
                PHX_ParameterGet(mhCamera, etParam.PHX_CAM_SRC_COL, ref eSourceColor));
            uint uiSourceDepth = 0;
            PhxException.ThrowOnError(
                nameof(PHX_ParameterGet),
                PHX_ParameterGet(mhCamera, etParam.PHX_CAM_SRC_DEPTH, ref uiSourceDepth));
            eCaptureFormat = EV.PHX_BUS_FORMAT_MONO8;
            PhxException.ThrowOnError(
                nameof(PHX_ParameterGet),
                PHX_ParameterGet(mhCamera, etParam.PHX_BUS_FORMAT, ref eCaptureFormat));
            // When the bus format equals a DST Bayer value, it is replaced with the bus Bayer
            // format of the same depth whose pattern matches the source colour; a non-Bayer source
            // leaves it unchanged.
            if (eCaptureFormat == EV.PHX_DST_FORMAT_BAY8) {
                switch (eSourceColor) {
                    case EV.PHX_CAM_SRC_BAYER_RG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG8; break;
                    case EV.PHX_CAM_SRC_BAYER_GR: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR8; break;
                    case EV.PHX_CAM_SRC_BAYER_GB: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB8; break;
                    case EV.PHX_CAM_SRC_BAYER_BG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG8; break;
                    default: break;
                }
            } else if (eCaptureFormat == EV.PHX_DST_FORMAT_BAY10) {
                switch (eSourceColor) {
                    case EV.PHX_CAM_SRC_BAYER_RG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG10; break;
                    case EV.PHX_CAM_SRC_BAYER_GR: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR10; break;
                    case EV.PHX_CAM_SRC_BAYER_GB: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB10; break;
                    case EV.PHX_CAM_SRC_BAYER_BG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG10; break;
                    default: break;
                }
            } else if (eCaptureFormat == EV.PHX_DST_FORMAT_BAY12) {
                switch (eSourceColor) {
                    case EV.PHX_CAM_SRC_BAYER_RG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG12; break;
                    case EV.PHX_CAM_SRC_BAYER_GR: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR12; break;
                    case EV.PHX_CAM_SRC_BAYER_GB: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB12; break;
                    case EV.PHX_CAM_SRC_BAYER_BG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG12; break;
                    default: break;
                }
            } else if (eCaptureFormat == EV.PHX_DST_FORMAT_BAY14) {
                switch (eSourceColor) {
                    case EV.PHX_CAM_SRC_BAYER_RG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG14; break;
                    case EV.PHX_CAM_SRC_BAYER_GR: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR14; break;
                    case EV.PHX_CAM_SRC_BAYER_GB: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB14; break;
                    case EV.PHX_CAM_SRC_BAYER_BG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG14; break;
                    default: break;
                }
            } else if (eCaptureFormat == EV.PHX_DST_FORMAT_BAY16) {
                switch (eSourceColor) {
                    case EV.PHX_CAM_SRC_BAYER_RG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG16; break;
                    case EV.PHX_CAM_SRC_BAYER_GR: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR16; break;
                    case EV.PHX_CAM_SRC_BAYER_GB: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB16; break;
                    case EV.PHX_CAM_SRC_BAYER_BG: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG16; break;
                    default: break;
                }
            }

            int capSamplingDepth = 0;
            // Derives the sampling depth from the enum range the format falls in, so this relies
            // on each depth's formats lying between its MONO and BGR values. For example, a 10-bit
            // RGB format yields 10.
            if ((eCaptureFormat >= EV.PHX_BUS_FORMAT_MONO8) && (eCaptureFormat <= EV.PHX_BUS_FORMAT_BGR8)) {
                capSamplingDepth = 8;
            } else if ((eCaptureFormat >= EV.PHX_BUS_FORMAT_MONO10) && (eCaptureFormat <= EV.PHX_BUS_FORMAT_BGR10)) {
                capSamplingDepth = 10;
            } else if ((eCaptureFormat >= EV.PHX_BUS_FORMAT_MONO12) && (eCaptureFormat <= EV.PHX_BUS_FORMAT_BGR12)) {
                capSamplingDepth = 12;
            } else if ((eCaptureFormat >= EV.PHX_BUS_FORMAT_MONO14) && (eCaptureFormat <= EV.PHX_BUS_FORMAT_BGR14)) {
                capSamplingDepth = 14;
            } else if ((eCaptureFormat >= EV.PHX_BUS_FORMAT_MONO16) && (eCaptureFormat <= EV.PHX_BUS_FORMAT_BGR16)) {
                capSamplingDepth = 16;
            }
            // Mono sources keep the current format when it is already a format of the source
            // depth, otherwise they pick the plain Mono format. For example, depth 10 with MONO8
            // on the bus becomes MONO10, while MONO12P on a 12-bit source is kept.
            switch (eSourceColor) {
                case EV.PHX_CAM_SRC_MONO:
                    switch (uiSourceDepth) {
                        case 8:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_MONO8 && capSamplingDepth != 8) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_MONO8;
                            }
                            break;
                        case 10:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_MONO10P
                                && eCaptureFormat != EV.PHX_BUS_FORMAT_MONO10
                                && capSamplingDepth != 10) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_MONO10;
                            }
                            break;
                        case 12:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_MONO12P
                                && eCaptureFormat != EV.PHX_BUS_FORMAT_MONO12
                                && capSamplingDepth != 12) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_MONO12;
                            }
                            break;
                        case 14:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_MONO14P
                                && eCaptureFormat != EV.PHX_BUS_FORMAT_MONO14
                                && capSamplingDepth != 14) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_MONO14;
                            }
                            break;
                        case 16:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_MONO16 && capSamplingDepth != 16) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_MONO16;
                            }
                            break;
                        default:
                            return etStat.PHX_ERROR_BAD_PARAM_VALUE;
                    }
                    break;
                // RGB sources keep RGB or BGR of the matching depth; anything else becomes RGB of
                // that depth. A depth outside 8, 10, 12, 14 and 16 returns BAD_PARAM_VALUE, which
                // AllocBuffer turns into an exception.
                case EV.PHX_CAM_SRC_RGB:
                    switch (uiSourceDepth) {
                        case 8:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_RGB8 && eCaptureFormat != EV.PHX_BUS_FORMAT_BGR8) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_RGB8;
                            }
                            break;
                        case 10:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_RGB10
                                && eCaptureFormat != EV.PHX_BUS_FORMAT_BGR10) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_RGB10;
                            }
                            break;
                        case 12:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_RGB12
                                && eCaptureFormat != EV.PHX_BUS_FORMAT_BGR12) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_RGB12;
                            }
                            break;
                        case 14:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_RGB14
                                && eCaptureFormat != EV.PHX_BUS_FORMAT_BGR14) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_RGB14;
                            }
                            break;
                        case 16:
                            if (eCaptureFormat != EV.PHX_BUS_FORMAT_RGB16
                                && eCaptureFormat != EV.PHX_BUS_FORMAT_BGR16) {
                                eCaptureFormat = EV.PHX_BUS_FORMAT_RGB16;
                            }
                            break;
                        default:
                            return etStat.PHX_ERROR_BAD_PARAM_VALUE;
                    }
                    break;
                // Bayer sources always take the bus Bayer format of the same pattern and depth,
                // regardless of the current bus format.
                case EV.PHX_CAM_SRC_BAYER_RG:
                    switch (uiSourceDepth) {
                        case 8:
                            eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG8;
                            break;
                        case 10:
                            eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG10;
                            break;
                        case 12:
                            eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG12;
                            break;
                        case 14:
                            eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG14;
                            break;
                        case 16:
                            eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_RG16;
                            break;
                        default:
                            return etStat.PHX_ERROR_BAD_PARAM_VALUE;
                    }
                    break;
                case EV.PHX_CAM_SRC_BAYER_GR:
                    switch (uiSourceDepth) {
                        case 8: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR8; break;
                        case 10: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR10; break;
                        case 12: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR12; break;
                        case 14: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR14; break;
                        case 16: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GR16; break;
                        default: return etStat.PHX_ERROR_BAD_PARAM_VALUE;
                    }
                    break;
                case EV.PHX_CAM_SRC_BAYER_GB:
                    switch (uiSourceDepth) {
                        case 8: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB8; break;
                        case 10: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB10; break;
                        case 12: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB12; break;
                        case 14: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB14; break;
                        case 16: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_GB16; break;
                        default: return etStat.PHX_ERROR_BAD_PARAM_VALUE;
                    }
                    break;
                case EV.PHX_CAM_SRC_BAYER_BG:
                    switch (uiSourceDepth) {
                        case 8: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG8; break;
                        case 10: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG10; break;
                        case 12: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG12; break;
                        case 14: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG14; break;
                        case 16: eCaptureFormat = EV.PHX_BUS_FORMAT_BAYER_BG16; break;
                        default: return etStat.PHX_ERROR_BAD_PARAM_VALUE;
                    }
                    break;
                // YUV422 depth 8 or 16 both map to the 8-bit YUV422 format.
                case EV.PHX_CAM_SRC_YUV422:
                    switch (uiSourceDepth) {
                        case 8:
                        case 16:
                            eCaptureFormat = EV.PHX_BUS_FORMAT_YUV422_8;
                            break;
                        default:
                            return etStat.PHX_ERROR_BAD_PARAM_VALUE;
                    }
                    break;
                case EV.PHX_CAM_SRC_RGBA:
                    switch (uiSourceDepth) {
                        case 8: eCaptureFormat = EV.PHX_BUS_FORMAT_RGBA8; break;
                        case 10: eCaptureFormat = EV.PHX_BUS_FORMAT_RGBA10; break;
                        case 12: eCaptureFormat = EV.PHX_BUS_FORMAT_RGBA12; break;
                        case 14: eCaptureFormat = EV.PHX_BUS_FORMAT_RGBA14; break;
                        case 16: eCaptureFormat = EV.PHX_BUS_FORMAT_RGBA16; break;
                        default: return etStat.PHX_ERROR_BAD_PARAM_VALUE;
                    }
                    break;
                // Unknown source colours return an error without writing anything to the grabber.
                default:
                    return etStat.PHX_ERROR_BAD_PARAM_VALUE;
            }

            // The chosen format is written with the cache-flush flag ORed into the parameter, and
            // the caller receives it through the out argument.
            PhxException.ThrowOnError(
                nameof(PHX_ParameterSet),
                PHX_ParameterSet(mhCamera, etParam.PHX_BUS_FORMAT | etParam.PHX_CACHE_FLUSH, ref eCaptureFormat));
            return etStat.PHX_OK;
        }

        /// <summary>
        /// 获取相机是否已被发现
        /// </summary>
        public bool CameraPresent {
            // Any discovery state other than UNKNOWN counts as present; a failed query throws
            // instead of returning false.
            get {
                var discovery = EV.PHX_CXP_DISCOVERY_UNKNOWN;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_CXP_DISCOVERY, ref discovery));
                return discovery != EV.PHX_CXP_DISCOVERY_UNKNOWN;
            }
        }

        /// <summary>
        /// 获取图像宽度
        /// </summary>
        public override int PixelWidth {
            get {
                uint value = 0;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_BUF_DST_XLENGTH, ref value));
                return (int)value;
            }
        }

        /// <summary>
        /// 获取图像高度
        /// </summary>
        public override int PixelHeight {
            get {
                uint value = 0;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_BUF_DST_YLENGTH, ref value));
                return (int)value;
            }
        }

        /// <summary>
        /// 获取图像格式
        /// </summary>
        public PfncFormat CaptureImageFormat {
            get {
                EV value = EV.PHX_BUS_FORMAT_MONO8;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_BUS_FORMAT, ref value));
                // Maps the grabber bus format to a PFNC code. Both XBGR8 and XRGB8 map to Data32,
                // and any format not listed maps to InvalidPixelFormat.
                switch (value) {
                    case EV.PHX_BUS_FORMAT_MONO8: return PfncFormat.Mono8;
                    case EV.PHX_BUS_FORMAT_MONO10: return PfncFormat.Mono10;
                    case EV.PHX_BUS_FORMAT_MONO12: return PfncFormat.Mono12;
                    case EV.PHX_BUS_FORMAT_MONO14: return PfncFormat.Mono14;
                    case EV.PHX_BUS_FORMAT_MONO16: return PfncFormat.Mono16;
                    case EV.PHX_BUS_FORMAT_BAYER_RG8: return PfncFormat.BayerRG8;
                    case EV.PHX_BUS_FORMAT_BAYER_RG10: return PfncFormat.BayerRG10;
                    case EV.PHX_BUS_FORMAT_BAYER_RG12: return PfncFormat.BayerRG12;
                    case EV.PHX_BUS_FORMAT_BAYER_RG14: return PfncFormat.BayerRG14;
                    case EV.PHX_BUS_FORMAT_BAYER_RG16: return PfncFormat.BayerRG16;
                    case EV.PHX_BUS_FORMAT_BAYER_GR8: return PfncFormat.BayerGR8;
                    case EV.PHX_BUS_FORMAT_BAYER_GR10: return PfncFormat.BayerGR10;
                    case EV.PHX_BUS_FORMAT_BAYER_GR12: return PfncFormat.BayerGR12;
                    case EV.PHX_BUS_FORMAT_BAYER_GR14: return PfncFormat.BayerGR14;
                    case EV.PHX_BUS_FORMAT_BAYER_GR16: return PfncFormat.BayerGR16;
                    case EV.PHX_BUS_FORMAT_BAYER_GB8: return PfncFormat.BayerGB8;
                    case EV.PHX_BUS_FORMAT_BAYER_GB10: return PfncFormat.BayerGB10;
                    case EV.PHX_BUS_FORMAT_BAYER_GB12: return PfncFormat.BayerGB12;
                    case EV.PHX_BUS_FORMAT_BAYER_GB14: return PfncFormat.BayerGB14;
                    case EV.PHX_BUS_FORMAT_BAYER_GB16: return PfncFormat.BayerGB16;
                    case EV.PHX_BUS_FORMAT_BAYER_BG8: return PfncFormat.BayerBG8;
                    case EV.PHX_BUS_FORMAT_BAYER_BG10: return PfncFormat.BayerBG10;
                    case EV.PHX_BUS_FORMAT_BAYER_BG12: return PfncFormat.BayerBG12;
                    case EV.PHX_BUS_FORMAT_BAYER_BG14: return PfncFormat.BayerBG14;
                    case EV.PHX_BUS_FORMAT_BAYER_BG16: return PfncFormat.BayerBG16;
                    case EV.PHX_BUS_FORMAT_BGR8: return PfncFormat.BGR8;
                    case EV.PHX_BUS_FORMAT_RGB8: return PfncFormat.RGB8;
                    case EV.PHX_BUS_FORMAT_XBGR8: return PfncFormat.Data32;
                    case EV.PHX_BUS_FORMAT_XRGB8: return PfncFormat.Data32;
                    case EV.PHX_BUS_FORMAT_BGRX8: return PfncFormat.BGRa8;
                    case EV.PHX_BUS_FORMAT_RGBX8: return PfncFormat.RGBa8;
                    case EV.PHX_BUS_FORMAT_YUV422_8: return PfncFormat.YUV422_8;
                    default: return PfncFormat.InvalidPixelFormat;
                }
            }
        }

        public override PfncFormat PixelFormat {
            get {
                // Collapses formats to the two the worker writes: any name starting with "Mono"
                // gives Mono8, for example Mono12, and everything else gives BGR8, including
                // BayerRG8 and InvalidPixelFormat.
                return CaptureImageFormat.ToString().StartsWith("Mono")
                    ? PfncFormat.Mono8 : PfncFormat.BGR8;
            }
        }

        private EV CameraFormat {
            get {
                EV fmt = EV.PHX_CAM_NON_INTERLACED;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_CAM_FORMAT, ref fmt));
                return fmt;
            }
        }

        private EV AcqFieldMode {
            get {
                EV mode = EV.PHX_INVALID_PARAMVALUE;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_ACQ_FIELD_MODE, ref mode));
                return mode;
            }
        }

        /// <summary>
        /// 获取或设置源图像ROI区域宽度
        /// </summary>
        public override int SourceSizeX {
            get {
                uint value = 0;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_ROI_XLENGTH, ref value));
                return (int)value;
            }
            set {
                uint val = (uint)value;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterSet),
                    PHX_ParameterSet(mhCamera, etParam.PHX_ROI_XLENGTH, ref val));
            }
        }

        /// <summary>
        /// 获取或设置源图像ROI区域高度
        /// </summary>
        public override int SourceSizeY {
            get {
                uint value = 0;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_ROI_YLENGTH, ref value));
                // For interlaced cameras in the listed field modes, the reported height is halved.
                // For example, an ROI of 1080 lines reads as 540. The setter writes its value as
                // given, without doubling.
                if (CameraFormat == EV.PHX_CAM_INTERLACED) {
                    var mode = AcqFieldMode;
                    if (mode == EV.PHX_ACQ_FIELD_12 || mode == EV.PHX_ACQ_FIELD_21
                        || mode == EV.PHX_ACQ_FIELD_NEXT || mode == EV.PHX_ACQ_FIELD_1 || mode == EV.PHX_ACQ_FIELD_2) {
                        value >>= 1;
                    }
                }
                return (int)value;
            }
            set {
                uint val = (uint)value;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterSet),
                    PHX_ParameterSet(mhCamera, etParam.PHX_ROI_YLENGTH, ref val));
            }
        }

        /// <summary>
        /// 获取设备供应商名字
        /// </summary>
        public string DeviceVendorName {
            // These strings are read as raw bytes from bootstrap registers, 32 bytes for vendor
            // and model and 16 bytes for the serial; the text ends at the first zero byte.
            get { return FeatureGetString((uint)CoaXPressBootstrapRegisters.Devicevendorname, 32); }
        }

        /// <summary>
        /// 获取设备型号
        /// </summary>
        public string DeviceModelName {
            get { return FeatureGetString((uint)CoaXPressBootstrapRegisters.Devicemodelname, 32); }
        }

        /// <summary>
        /// 获取设备序列号
        /// </summary>
        public string DeviceSerialNumber {
            get { return FeatureGetString((uint)CoaXPressBootstrapRegisters.Deviceserialnumber, 16); }
        }

        /// <summary>
        /// 获取采集卡型号
        /// </summary>
        public string AcqModel {
            get {
                IntPtr value = IntPtr.Zero;
                // The board properties text is split into lines; the result is the part of the
                // third line between its first and second '='. For example, "Model=ABC" gives
                // "ABC". A failed query or a null pointer throws UnauthorizedAccessException.
                if (PHX_ParameterGet(mhCamera, etParam.PHX_BOARD_PROPERTIES, ref value) == etStat.PHX_OK) {
                    if (value != IntPtr.Zero) {
                        string[] info = Marshal.PtrToStringAnsi(value).Split('\n');
                        return info[2].Split('=')[1];
                    } else {
                        throw new UnauthorizedAccessException();
                    }
                }
                throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// 获取采集卡采集状态
        /// </summary>
        public EV AcqStatus {
            get {
                var status = EV.PHX_ACQ_STATUS_IDLE;
                PhxException.ThrowOnError(
                    nameof(PHX_ParameterGet),
                    PHX_ParameterGet(mhCamera, etParam.PHX_ACQ_STATUS, ref status));
                return status;
            }
        }

        /// <summary>
        /// 设置相机寄存器
        /// </summary>
        /// <param name="address">寄存器地址</param>
        /// <param name="value">寄存器值</param>
        public unsafe void FeatureSetUint(UInt32 address, UInt32 value) {
            // The bytes are reversed before writing, so on a little-endian host the register
            // receives big-endian order. For example, 1 is sent as 00 00 00 01.
            UInt32 count = 4;
            byte[] data = BitConverter.GetBytes(value);
            Array.Reverse(data);
            fixed (byte* pData = data)
                PhxException.ThrowOnError(nameof(PHX_ControlWrite),
                    PHX_ControlWrite(mhCamera, etControlPort.PHX_REGISTER_DEVICE, ref address,
                    (IntPtr)pData, ref count, -2)
                    );
        }

        /// <summary>
        /// 读取相机寄存器
        /// </summary>
        /// <param name="address">寄存器地址</param>
        /// <returns>寄存器值</returns>
        public unsafe UInt32 FeatureGetUint(UInt32 address) {
            // Reads four bytes and reverses them back before conversion, mirroring FeatureSetUint,
            // so a value written there reads back unchanged.
            UInt32 count = 4;
            byte[] data = new byte[count];
            fixed (byte* pData = data)
                PhxException.ThrowOnError(nameof(PHX_ControlRead),
                    PHX_ControlRead(mhCamera, etControlPort.PHX_REGISTER_DEVICE, ref address,
                    (IntPtr)pData, ref count, -2)
                    );
            Array.Reverse(data);
            return BitConverter.ToUInt32(data, 0);
        }

        /// <summary>
        /// 读取相机寄存器(ASCII)
        /// </summary>
        /// <param name="address">寄存器地址</param>
        /// <param name="len">寄存器长度</param>
        /// <returns>寄存器值</returns>
        public unsafe string FeatureGetString(UInt32 address, UInt32 len) {
            // The read length is passed by reference and may be updated by the native call; the
            // buffer is pinned only for the duration of the read and the string conversion.
            byte[] data = new byte[len];
            fixed (byte* pData = data) {
                PhxException.ThrowOnError(nameof(PHX_ControlRead),
                    PHX_ControlRead(mhCamera, etControlPort.PHX_REGISTER_DEVICE, ref address,
                    (IntPtr)pData, ref len, -2)
                    );
                return Marshal.PtrToStringAnsi((IntPtr)pData);
            }
        }

        //获取/设置相机属性
        private UInt32 AcquisitionStartAddress { get { return FeatureGetUint((uint)CoaXPressBootstrapRegisters.AcqStartAddress); } }
        /// <summary>
        /// Both command addresses are read from bootstrap registers on every call, and the start
        /// and stop methods write 1 to the address read.
        /// </summary>
        private UInt32 AcquisitionStopAddress { get { return FeatureGetUint((uint)CoaXPressBootstrapRegisters.AcqStopAddress); } }
        /// <summary>
        /// 通知相机开始采集图像
        /// </summary>
        private void CameraAcquisitionStart() {
            FeatureSetUint(AcquisitionStartAddress, 1);
        }
        /// <summary>
        /// 通知相机停止采集图像
        /// </summary>
        private void CameraAcquisitionStop() {
            FeatureSetUint(AcquisitionStopAddress, 1);
        }

        /// <summary>
        /// These properties read or write a single 32-bit camera register at a fixed address.
        /// Enum.ToObject does not validate its input, so the getters can return values that are not
        /// defined in the enum.
        /// </summary>
        public TriggerSource TriggerSource {
            get { return (TriggerSource)Enum.ToObject(typeof(TriggerSource), FeatureGetUint(0x8238)); }
            set { FeatureSetUint(0x8238, (UInt32)value); }
        }

        public TriggerActivation TriggerActivation {
            get { return (TriggerActivation)Enum.ToObject(typeof(TriggerActivation), FeatureGetUint(0x823C)); }
            set { FeatureSetUint(0x823C, (UInt32)value); }
        }

        public ExposureMode ExposureMode {
            get { return (ExposureMode)Enum.ToObject(typeof(ExposureMode), FeatureGetUint(0x8250)); }
            set { FeatureSetUint(0x8250, (UInt32)value); }
        }

        public UInt32 ExposureTime {
            get { return FeatureGetUint(0x8258); }
            set { FeatureSetUint(0x8258, value); }
        }

        /// <summary>
        /// 设置采集卡图像输出帧时长，即采图速度，单位us
        /// </summary>
        public UInt32 AcquisitionFramePeriod { get { return FeatureGetUint(0x8220); } set { FeatureSetUint(0x8220, value); } }
        #endregion

    }
}
