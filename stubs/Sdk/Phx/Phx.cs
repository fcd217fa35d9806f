// Stand-in for Active Silicon's Phoenix managed API (class ActiveSilicon.Phx) driving a FireBird CoaXPress frame
// grabber: only the types, values and calls this project uses. One simulated board (board 1) with the camera on
// channel 1. The camera's registers live in the native stand-in libphxlx64.so (stubs/Sdk/phxlx64), read here through
// the same PHX_ControlRead the project calls: the frame size, pixel depth, acquisition start and frame period come from
// them. After PHX_START a thread fills one frame buffer per frame period while the camera acquires, and calls the
// acquire callback with the buffer-ready mask 0x2; PHX_BUFFER_GET serves the oldest ready buffer until PHX_ABORT.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ActiveSilicon
{
    public class Phx
    {
        public enum etStat { PHX_OK = 0, PHX_ERROR_BAD_PARAM_VALUE = 1 }

        public enum etControlPort { PHX_REGISTER_DEVICE = 1 }

        public enum etAcq { PHX_START = 1, PHX_ABORT, PHX_ABORT_AND_DISCARD, PHX_BUFFER_GET, PHX_BUFFER_RELEASE }

        /// <summary>参数编号占高位，PHX_CACHE_FLUSH 为可或上的标志位</summary>
        public enum etParam
        {
            PHX_CACHE_FLUSH = 0x1,
            PHX_BOARD_NUMBER = 0x100, PHX_CHANNEL_NUMBER = 0x200, PHX_CONFIG_FILE = 0x300, PHX_BOARD_PROPERTIES = 0x400,
            PHX_CXP_DISCOVERY = 0x500, PHX_CAM_FORMAT = 0x600, PHX_CAM_SRC_COL = 0x700, PHX_CAM_SRC_DEPTH = 0x800,
            PHX_BUS_FORMAT = 0x900, PHX_ROI_XLENGTH = 0xA00, PHX_ROI_YLENGTH = 0xB00, PHX_BUF_DST_XLENGTH = 0xC00,
            PHX_BUF_DST_YLENGTH = 0xD00, PHX_ACQ_NUM_BUFFERS = 0xE00, PHX_ACQ_FIELD_MODE = 0xF00, PHX_ACQ_STATUS = 0x1000,
        }

        /// <summary>总线格式按位深分组：每组从 MONOn 到 BGRn 连续编号(调用方按此区间判断采样位深)</summary>
        public enum etParamValue
        {
            PHX_INVALID_PARAMVALUE = 0,
            PHX_BOARD_NUMBER_AUTO = 0x100, PHX_BOARD_NUMBER_1, PHX_BOARD_NUMBER_2, PHX_BOARD_NUMBER_3, PHX_BOARD_NUMBER_4,
            PHX_BOARD_NUMBER_5, PHX_BOARD_NUMBER_6, PHX_BOARD_NUMBER_7,
            PHX_CHANNEL_NUMBER_AUTO = 0x200, PHX_CHANNEL_NUMBER_1, PHX_CHANNEL_NUMBER_2, PHX_CHANNEL_NUMBER_3, PHX_CHANNEL_NUMBER_4,
            PHX_CHANNEL_NUMBER_5, PHX_CHANNEL_NUMBER_6, PHX_CHANNEL_NUMBER_7, PHX_CHANNEL_NUMBER_8,
            PHX_CAM_NON_INTERLACED = 0x300, PHX_CAM_INTERLACED,
            PHX_ACQ_FIELD_12 = 0x310, PHX_ACQ_FIELD_21, PHX_ACQ_FIELD_NEXT, PHX_ACQ_FIELD_1, PHX_ACQ_FIELD_2,
            PHX_ACQ_STATUS_IDLE = 0x320,
            PHX_CXP_DISCOVERY_UNKNOWN = 0x330,
            PHX_CAM_SRC_MONO = 0x33F, PHX_CAM_SRC_RGB = 0x340, PHX_CAM_SRC_RGBA, PHX_CAM_SRC_YUV422,
            PHX_CAM_SRC_BAYER_RG, PHX_CAM_SRC_BAYER_GR, PHX_CAM_SRC_BAYER_GB, PHX_CAM_SRC_BAYER_BG,
            PHX_DST_FORMAT_BAY8 = 0x350, PHX_DST_FORMAT_BAY10, PHX_DST_FORMAT_BAY12, PHX_DST_FORMAT_BAY14, PHX_DST_FORMAT_BAY16,
            PHX_BUS_FORMAT_MONO8 = 0x1000, PHX_BUS_FORMAT_BAYER_RG8, PHX_BUS_FORMAT_BAYER_GR8, PHX_BUS_FORMAT_BAYER_GB8,
            PHX_BUS_FORMAT_BAYER_BG8, PHX_BUS_FORMAT_RGB8, PHX_BUS_FORMAT_RGBA8, PHX_BUS_FORMAT_XRGB8, PHX_BUS_FORMAT_XBGR8,
            PHX_BUS_FORMAT_RGBX8, PHX_BUS_FORMAT_BGRX8, PHX_BUS_FORMAT_YUV422_8, PHX_BUS_FORMAT_BGR8,
            PHX_BUS_FORMAT_MONO10 = 0x1100, PHX_BUS_FORMAT_MONO10P, PHX_BUS_FORMAT_BAYER_RG10, PHX_BUS_FORMAT_BAYER_GR10,
            PHX_BUS_FORMAT_BAYER_GB10, PHX_BUS_FORMAT_BAYER_BG10, PHX_BUS_FORMAT_RGB10, PHX_BUS_FORMAT_RGBA10, PHX_BUS_FORMAT_BGR10,
            PHX_BUS_FORMAT_MONO12 = 0x1200, PHX_BUS_FORMAT_MONO12P, PHX_BUS_FORMAT_BAYER_RG12, PHX_BUS_FORMAT_BAYER_GR12,
            PHX_BUS_FORMAT_BAYER_GB12, PHX_BUS_FORMAT_BAYER_BG12, PHX_BUS_FORMAT_RGB12, PHX_BUS_FORMAT_RGBA12, PHX_BUS_FORMAT_BGR12,
            PHX_BUS_FORMAT_MONO14 = 0x1300, PHX_BUS_FORMAT_MONO14P, PHX_BUS_FORMAT_BAYER_RG14, PHX_BUS_FORMAT_BAYER_GR14,
            PHX_BUS_FORMAT_BAYER_GB14, PHX_BUS_FORMAT_BAYER_BG14, PHX_BUS_FORMAT_RGB14, PHX_BUS_FORMAT_RGBA14, PHX_BUS_FORMAT_BGR14,
            PHX_BUS_FORMAT_MONO16 = 0x1400, PHX_BUS_FORMAT_BAYER_RG16, PHX_BUS_FORMAT_BAYER_GR16, PHX_BUS_FORMAT_BAYER_GB16,
            PHX_BUS_FORMAT_BAYER_BG16, PHX_BUS_FORMAT_RGB16, PHX_BUS_FORMAT_RGBA16, PHX_BUS_FORMAT_BGR16,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct stImageBuff
        {
            public IntPtr pvAddress;
            public IntPtr pvContext;
        }

        public delegate void PHX_AcquireCallBack(uint hCamera, uint dwInterruptMask, IntPtr pvParams);
        public delegate void PHX_ErrorHandler(string szFnName, etStat eErrCode, string szDescString);

        #region 模拟采集卡

        private const uint BufferReady = 0x2;
        // 相机 CoaXPress 引导寄存器：存放宽、高、像素格式、采集开始寄存器的地址；帧周期(us)
        private const uint RegWidthAddress = 0x3000, RegHeightAddress = 0x3004, RegAcqStartAddress = 0x300C,
            RegPixelFormatAddress = 0x3014, RegFramePeriod = 0x8220;

        private class Board
        {
            public uint Handle;
            public PHX_ErrorHandler ErrorHandler;
            public bool Opened;
            public readonly Dictionary<etParam, uint> Params = new Dictionary<etParam, uint>();
            // 采集
            public PHX_AcquireCallBack CallBack;
            public Thread Worker;
            public volatile bool Running;
            public IntPtr[] Buffers = new IntPtr[0];
            public int FrameSize, Height, Held = -1;
            public readonly Queue<int> Ready = new Queue<int>();
        }

        private static readonly Dictionary<uint, Board> m_dicBoards = new Dictionary<uint, Board>();
        private static uint m_nNextHandle = 1;

        [DllImport("phxlx64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern etStat PHX_ControlRead(uint hCamera, etControlPort eControlPort, ref uint dwAddress, byte[] pcMessage, ref uint pdwNum, int dwMsTimeout);
        [DllImport("phxlx64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PHX_ErrCodeDecode(StringBuilder szDescString, etStat eErrCode);

        /// <summary>读相机寄存器(大端)</summary>
        private static uint CameraReg(uint hCamera, uint address)
        {
            byte[] data = new byte[4];
            uint count = 4;
            if (PHX_ControlRead(hCamera, etControlPort.PHX_REGISTER_DEVICE, ref address, data, ref count, 0) != etStat.PHX_OK)
                throw new InvalidOperationException(string.Format("camera register 0x{0:X4} not readable", address));
            return (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
        }

        private static Board Find(uint hCamera)
        {
            lock (m_dicBoards)
            {
                Board b;
                return m_dicBoards.TryGetValue(hCamera, out b) ? b : null;
            }
        }

        /// <summary>出错：调用注册的错误处理函数(它可能抛出异常)，返回错误码</summary>
        private static etStat Fail(Board b, string szFnName, string szDetail)
        {
            // Every failure in this stub reports PHX_ERROR_BAD_PARAM_VALUE, whatever went wrong.
            // Phoenix returns a separate error code for each kind of failure, such as a bad
            // handle.
            etStat e = etStat.PHX_ERROR_BAD_PARAM_VALUE;
            StringBuilder sb = new StringBuilder(512);
            PHX_ErrCodeDecode(sb, e);
            if (b != null && b.ErrorHandler != null) b.ErrorHandler(szFnName, e, sb + ": " + szDetail);
            return e;
        }

        /// <summary>按总线格式的分组得到每像素字节数</summary>
        private static int BytesPerPixel(uint busFormat)
        {
            return busFormat < (uint)etParamValue.PHX_BUS_FORMAT_MONO10 ? 1 : 2;
        }

        private static uint Get(Board b, etParam p)
        {
            uint v;
            if (b.Params.TryGetValue(p, out v)) return v;
            switch (p)
            {
                case etParam.PHX_CAM_SRC_COL: return (uint)etParamValue.PHX_CAM_SRC_MONO; // 单色相机
                case etParam.PHX_CAM_SRC_DEPTH:
                    // 相机像素格式(GenICam PFNC Mono8/10/12/14/16)的有效位数
                    switch (CameraReg(b.Handle, CameraReg(b.Handle, RegPixelFormatAddress)))
                    {
                        case 0x01080001: return 8;
                        case 0x01100003: return 10;
                        case 0x01100005: return 12;
                        case 0x01100025: return 14;
                        case 0x01100007: return 16;
                    }
                    throw new ArgumentException("camera pixel format not supported");
                case etParam.PHX_ROI_XLENGTH: return CameraReg(b.Handle, CameraReg(b.Handle, RegWidthAddress));
                case etParam.PHX_ROI_YLENGTH: return CameraReg(b.Handle, CameraReg(b.Handle, RegHeightAddress));
                case etParam.PHX_BUF_DST_XLENGTH: return Get(b, etParam.PHX_ROI_XLENGTH);
                case etParam.PHX_BUF_DST_YLENGTH: return Get(b, etParam.PHX_ROI_YLENGTH);
            }
            throw new ArgumentException(p + " not available");
        }

        #endregion

        public static etStat PHX_Create(ref uint hCamera, PHX_ErrorHandler pErrorHandler)
        {
            lock (m_dicBoards)
            {
                hCamera = m_nNextHandle++;
                m_dicBoards[hCamera] = new Board { Handle = hCamera, ErrorHandler = pErrorHandler };
            }
            return etStat.PHX_OK;
        }

        public static etStat PHX_Open(uint hCamera)
        {
            Board b = Find(hCamera);
            if (b == null || b.Opened) return Fail(b, "PHX_Open", "bad handle or already open");
            uint board, channel;
            if (b.Params.TryGetValue(etParam.PHX_BOARD_NUMBER, out board) && board != (uint)etParamValue.PHX_BOARD_NUMBER_AUTO
                && board != (uint)etParamValue.PHX_BOARD_NUMBER_1)
                return Fail(b, "PHX_Open", "no such board: " + (etParamValue)board);
            if (b.Params.TryGetValue(etParam.PHX_CHANNEL_NUMBER, out channel) && channel != (uint)etParamValue.PHX_CHANNEL_NUMBER_AUTO
                && channel != (uint)etParamValue.PHX_CHANNEL_NUMBER_1)
                return Fail(b, "PHX_Open", "no camera on channel " + (etParamValue)channel);
            b.Opened = true;
            // 总线格式取相机当前位深，直到调用方另行设置
            uint depth;
            try
            {
                depth = Get(b, etParam.PHX_CAM_SRC_DEPTH);
            }
            catch (ArgumentException ex)
            {
                b.Opened = false;
                return Fail(b, "PHX_Open", ex.Message);
            }
            b.Params[etParam.PHX_BUS_FORMAT] = (uint)etParamValue.PHX_BUS_FORMAT_MONO8 + (depth - 8) / 2 * 0x100;
            b.Params[etParam.PHX_CAM_FORMAT] = (uint)etParamValue.PHX_CAM_NON_INTERLACED;
            b.Params[etParam.PHX_ACQ_NUM_BUFFERS] = 2;
            return etStat.PHX_OK;
        }

        public static etStat PHX_Close(ref uint hCamera)
        {
            Board b = Find(hCamera);
            if (b == null) return Fail(null, "PHX_Close", "bad handle");
            Abort(b);
            foreach (IntPtr p in b.Buffers) Marshal.FreeHGlobal(p);
            b.Buffers = new IntPtr[0];
            b.Opened = false;
            return etStat.PHX_OK;
        }

        public static etStat PHX_Destroy(ref uint hCamera)
        {
            lock (m_dicBoards)
            {
                if (!m_dicBoards.Remove(hCamera)) return Fail(null, "PHX_Destroy", "bad handle");
            }
            hCamera = 0;
            return etStat.PHX_OK;
        }

        public static etStat PHX_ParameterSet(uint hCamera, etParam eParam, ref etParamValue pParam)
        {
            uint v = (uint)pParam;
            return PHX_ParameterSet(hCamera, eParam, ref v);
        }

        public static etStat PHX_ParameterSet(uint hCamera, etParam eParam, ref uint pParam)
        {
            Board b = Find(hCamera);
            eParam &= ~etParam.PHX_CACHE_FLUSH;
            if (b == null || (!b.Opened && eParam != etParam.PHX_BOARD_NUMBER && eParam != etParam.PHX_CHANNEL_NUMBER))
                return Fail(b, "PHX_ParameterSet", "bad handle or not open: " + eParam);
            // Any parameter and any value are stored here without validation. Phoenix rejects
            // values the board or camera does not support.
            b.Params[eParam] = pParam;
            return etStat.PHX_OK;
        }

        public static etStat PHX_ParameterSet(uint hCamera, etParam eParam, ref IntPtr pParam)
        {
            Board b = Find(hCamera);
            // 模拟采集卡不需要相机配置文件：接受 PHX_CONFIG_FILE 即可
            if (b == null || eParam != etParam.PHX_CONFIG_FILE) return Fail(b, "PHX_ParameterSet", "bad handle or parameter: " + eParam);
            return etStat.PHX_OK;
        }

        public static etStat PHX_ParameterGet(uint hCamera, etParam eParam, ref etParamValue pParam)
        {
            uint v = 0;
            etStat e = PHX_ParameterGet(hCamera, eParam, ref v);
            if (e == etStat.PHX_OK) pParam = (etParamValue)v;
            return e;
        }

        public static etStat PHX_ParameterGet(uint hCamera, etParam eParam, ref uint pParam)
        {
            Board b = Find(hCamera);
            if (b == null || !b.Opened) return Fail(b, "PHX_ParameterGet", "bad handle or not open");
            try
            {
                pParam = Get(b, eParam & ~etParam.PHX_CACHE_FLUSH);
                return etStat.PHX_OK;
            }
            catch (Exception ex)
            {
                return Fail(b, "PHX_ParameterGet", ex.Message);
            }
        }

        public static etStat PHX_ParameterGet(uint hCamera, etParam eParam, ref IntPtr pParam)
        {
            // Every read through this pointer overload fails in this stub. Phoenix returns
            // pointer-valued parameters through it.
            return Fail(Find(hCamera), "PHX_ParameterGet", eParam + " not available");
        }

        public static etStat PHX_StreamRead(uint hCamera, etAcq eCommand, PHX_AcquireCallBack pCallBack)
        {
            Board b = Find(hCamera);
            if (b == null || !b.Opened) return Fail(b, "PHX_StreamRead", "bad handle or not open");
            switch (eCommand)
            {
                case etAcq.PHX_START:
                    if (b.Running) return Fail(b, "PHX_StreamRead", "already started");
                    try
                    {
                        int n = (int)Get(b, etParam.PHX_ACQ_NUM_BUFFERS);
                        b.Height = (int)Get(b, etParam.PHX_BUF_DST_YLENGTH);
                        int size = (int)Get(b, etParam.PHX_BUF_DST_XLENGTH) * b.Height * BytesPerPixel(Get(b, etParam.PHX_BUS_FORMAT));
                        if (n != b.Buffers.Length || size != b.FrameSize)
                        {
                            foreach (IntPtr p in b.Buffers) Marshal.FreeHGlobal(p);
                            b.Buffers = new IntPtr[n];
                            for (int i = 0; i < n; i++) b.Buffers[i] = Marshal.AllocHGlobal(size);
                            b.FrameSize = size;
                        }
                    }
                    catch (Exception ex)
                    {
                        return Fail(b, "PHX_StreamRead", ex.Message);
                    }
                    b.CallBack = pCallBack;
                    b.Running = true;
                    b.Worker = new Thread(() => Acquire(b)) { IsBackground = true, Name = "PHX acquire" };
                    b.Worker.Start();
                    return etStat.PHX_OK;
                case etAcq.PHX_ABORT:
                case etAcq.PHX_ABORT_AND_DISCARD:
                    Abort(b);
                    return etStat.PHX_OK;
            }
            return Fail(b, "PHX_StreamRead", "bad command " + eCommand);
        }

        public static etStat PHX_StreamRead(uint hCamera, etAcq eCommand, ref stImageBuff pBuffer)
        {
            Board b = Find(hCamera);
            if (b == null || eCommand != etAcq.PHX_BUFFER_GET) return Fail(b, "PHX_StreamRead", "bad handle or command");
            lock (b.Ready)
            {
                if (b.Ready.Count == 0) return Fail(b, "PHX_StreamRead", "no buffer ready");
                b.Held = b.Ready.Dequeue();
                pBuffer.pvAddress = b.Buffers[b.Held];
            }
            return etStat.PHX_OK;
        }

        public static etStat PHX_StreamRead(uint hCamera, etAcq eCommand, IntPtr pParam)
        {
            Board b = Find(hCamera);
            if (b == null || eCommand != etAcq.PHX_BUFFER_RELEASE) return Fail(b, "PHX_StreamRead", "bad handle or command");
            lock (b.Ready) b.Held = -1;
            return etStat.PHX_OK;
        }

        private static void Abort(Board b)
        {
            b.Running = false;
            if (b.Worker != null && b.Worker != Thread.CurrentThread) b.Worker.Join();
            b.Worker = null;
            lock (b.Ready)
            {
                b.Ready.Clear();
                b.Held = -1;
            }
        }

        /// <summary>采集线程：相机在采集时每个帧周期填一帧(像素 = x + y + 帧号)，通知缓冲就绪</summary>
        private static void Acquire(Board b)
        {
            int frame = 0;
            byte[] line = new byte[b.FrameSize / b.Height];
            while (b.Running)
            {
                Thread.Sleep((int)Math.Max(1, CameraReg(b.Handle, RegFramePeriod) / 1000));
                if (!b.Running || CameraReg(b.Handle, CameraReg(b.Handle, RegAcqStartAddress)) == 0) continue;
                int slot = frame % b.Buffers.Length;
                lock (b.Ready)
                {
                    if (slot == b.Held) continue; // 该缓冲仍被占用：丢帧
                }
                for (int y = 0; y < b.Height; y++)
                {
                    for (int x = 0; x < line.Length; x++) line[x] = (byte)(x + y + frame);
                    Marshal.Copy(line, 0, b.Buffers[slot] + y * line.Length, line.Length);
                }
                lock (b.Ready)
                {
                    if (b.Ready.Count == b.Buffers.Length) b.Ready.Dequeue();
                    b.Ready.Enqueue(slot);
                }
                frame++;
                if (b.CallBack != null) b.CallBack(b.Handle, BufferReady, IntPtr.Zero);
            }
        }
    }
}
