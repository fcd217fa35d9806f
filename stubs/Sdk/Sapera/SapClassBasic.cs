// Stand-in for Teledyne DALSA Sapera LT's .NET class library (DALSA.SaperaLT.SapClassBasic): a simulated
// Camera Link frame grabber with only the members this project calls. Servers, image size, format and the camera's
// serial port name are the settings in SaperaSim; buffers live in unmanaged memory; Grab fills one frame after
// another (pixels change from frame to frame) and raises XferNotify until Freeze or Abort; Snap fills one frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using DALSA.SaperaLT.SapClassBasic;

namespace Stubs.Sdk.Sapera
{
    /// <summary>Settings of the simulated grabber (tests and the example set them).</summary>
    public static class SaperaSim
    {
        /// <summary>Acquisition servers; index 0 is the system server without acquisition resources.</summary>
        public static string[] ServerNames = { "System", "Xtium-CL_MX4_1" };
        public static int[] AcqResourceCounts = { 0, 1 };
        public static string SerialNumber = "H1234567";
        public static int Width = 1024, Height = 512;
        public static SapAcquisition.Val DataType = SapAcquisition.Val.DATA_TYPE_UBYTE;
        public static SapAcquisition.Val Scan = SapAcquisition.Val.SCAN_2DAREA;
        /// <summary>COM name of the camera's serial port behind the grabber.</summary>
        public static string SerialPortName = "COM21";
        public static string VendorName = "Imperx", ModelName = "Cheetah";
        /// <summary>Frame period while grabbing, ms.</summary>
        public static int FramePeriodMs = 5;
    }
}

namespace DALSA.SaperaLT.SapClassBasic
{
    using Stubs.Sdk.Sapera;

    public static class SapManager
    {
        public enum ResourceType { Acq }
        public enum StatusMode : uint { Popup = 0, Log = 1, Exception = 2, Custom = 3, Event = 4 }
        /// <summary>
        /// Only stored: nothing in this stub reads it, so errors are never shown, logged or thrown.
        /// In Sapera LT this mode chooses how the library reports errors.
        /// </summary>
        public static StatusMode DisplayStatusMode { get; set; } = StatusMode.Popup;

        public static int GetServerCount() { return SaperaSim.ServerNames.Length; }

        public static int GetResourceCount(int server, ResourceType type)
        {
            return server >= 0 && server < SaperaSim.AcqResourceCounts.Length ? SaperaSim.AcqResourceCounts[server] : 0;
        }

        public static string GetServerName(int server)
        {
            return server >= 0 && server < SaperaSim.ServerNames.Length ? SaperaSim.ServerNames[server] : "";
        }

        public static string GetSerialNumber(int server)
        {
            return GetResourceCount(server, ResourceType.Acq) > 0 ? SaperaSim.SerialNumber : "";
        }
    }

    public class SapLocation
    {
        public int ServerIndex { get; private set; }
        public int ResourceIndex { get; private set; }

        public SapLocation(int server, int resource) { ServerIndex = server; ResourceIndex = resource; }
        public SapLocation(string serverName, int resource) : this(Array.IndexOf(SaperaSim.ServerNames, serverName), resource) { }

        internal bool Exists
        {
            get { return ResourceIndex >= 0 && ResourceIndex < SapManager.GetResourceCount(ServerIndex, SapManager.ResourceType.Acq); }
        }
    }

    public class SapAcquisition : IDisposable
    {
        public enum Prm { VERTICAL, HORIZONTAL, IMAGE_SIZE_X, IMAGE_SIZE_Y, PIXEL_DEPTH, DATA_TYPE, VR_ORIGIN_X, VR_ORIGIN_Y, SCAN, DEVICE_VENDOR_ID, DEVICE_MODEL_NAME }
        public enum Val { DATA_TYPE_UBYTE, DATA_TYPE_BGR24, SCAN_2DAREA, SCAN_1DLINE }

        internal readonly SapLocation Location;
        private readonly string m_sConfigFile;
        private readonly Dictionary<Prm, object> m_prms = new Dictionary<Prm, object>();

        public SapAcquisition(SapLocation location) : this(location, null) { }
        /// <summary>
        /// The configuration file is kept only for Label. Sapera LT loads camera settings from it;
        /// this stub's Create takes size, data type and scan from SaperaSim instead.
        /// </summary>
        public SapAcquisition(SapLocation location, string configFile) { Location = location; m_sConfigFile = configFile; }

        public bool Initialized { get; private set; }
        public string SerialPortName { get { return Initialized ? SaperaSim.SerialPortName : ""; } }
        public string Label { get { return SapManager.GetServerName(Location.ServerIndex) + " #" + Location.ResourceIndex + " " + Path.GetFileName(m_sConfigFile ?? ""); } }

        public bool Create()
        {
            if (Initialized || !Location.Exists) return false;
            m_prms[Prm.HORIZONTAL] = m_prms[Prm.IMAGE_SIZE_X] = SaperaSim.Width;
            m_prms[Prm.VERTICAL] = m_prms[Prm.IMAGE_SIZE_Y] = SaperaSim.Height;
            m_prms[Prm.PIXEL_DEPTH] = 8;
            m_prms[Prm.DATA_TYPE] = SaperaSim.DataType;
            m_prms[Prm.VR_ORIGIN_X] = m_prms[Prm.VR_ORIGIN_Y] = 0;
            m_prms[Prm.SCAN] = SaperaSim.Scan;
            m_prms[Prm.DEVICE_VENDOR_ID] = SaperaSim.VendorName;
            m_prms[Prm.DEVICE_MODEL_NAME] = SaperaSim.ModelName;
            return Initialized = true;
        }

        public bool Destroy() { m_prms.Clear(); bool b = Initialized; Initialized = false; return b; }
        public void Dispose() { Destroy(); }

        private bool Get<T>(Prm prm, out T value)
        {
            object o;
            bool b = m_prms.TryGetValue(prm, out o) && o is T;
            value = b ? (T)o : default(T);
            return b;
        }

        public bool GetParameter(Prm prm, out int value) { return Get(prm, out value); }
        public bool GetParameter(Prm prm, out Val value) { return Get(prm, out value); }
        public bool GetParameter(Prm prm, out string value) { return Get(prm, out value); }

        /// <summary>
        /// updateNow is ignored and the value is stored at once. Only a parameter that Create
        /// already filled with an int, and a value of 0 or more, is accepted.
        /// </summary>
        public bool SetParameter(Prm prm, int value, bool updateNow)
        {
            int old;
            if (!Get(prm, out old) || value < 0) return false;
            m_prms[prm] = value;
            return true;
        }
    }

    public enum SapFormat { Mono8, RGB888 }

    public class SapDataRGB
    {
        internal readonly int Red, Green, Blue;
        public SapDataRGB(int red, int green, int blue) { Red = red; Green = green; Blue = blue; }
    }

    public class SapBuffer : IDisposable
    {
        public enum MemoryType { ScatterGather, ScatterGatherPhysical }
        public enum DataState { Empty, Full, Free = Empty }

        protected readonly int m_nCount;
        protected readonly SapAcquisition m_acq;
        internal IntPtr[] m_data = new IntPtr[0];
        internal DataState[] m_states = new DataState[0];
        internal int m_iIndex;
        /// <summary>The next transfer goes to m_iIndex itself (after Create/ResetIndex).</summary>
        internal bool m_bFresh = true;

        /// <summary>
        /// The memory type is ignored: every buffer, of either type, is one Marshal.AllocHGlobal
        /// block of Pitch times Height bytes. Sapera LT allocates according to the type.
        /// </summary>
        public SapBuffer(int count, SapAcquisition acq, MemoryType type) { m_nCount = count; m_acq = acq; }

        public static bool IsBufferTypeSupported(SapLocation location, MemoryType type)
        {
            return location.Exists && type == MemoryType.ScatterGather;
        }

        public bool Initialized { get; private set; }
        public int Count { get { return m_nCount; } }
        public int Index { get { return m_iIndex; } }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public SapFormat Format { get; private set; }
        internal int BytesPerPixel { get { return Format == SapFormat.Mono8 ? 1 : 3; } }
        public int Pitch { get { return Width * BytesPerPixel; } }
        /// <summary>Buffers plus the trash buffer (the last one) of SapBufferWithTrash.</summary>
        internal virtual int AllocCount { get { return m_nCount; } }

        public bool Create()
        {
            int width, height;
            SapAcquisition.Val type;
            if (Initialized || m_nCount < 1 || m_acq == null || !m_acq.Initialized
                || !m_acq.GetParameter(SapAcquisition.Prm.IMAGE_SIZE_X, out width) || !m_acq.GetParameter(SapAcquisition.Prm.IMAGE_SIZE_Y, out height)
                || !m_acq.GetParameter(SapAcquisition.Prm.DATA_TYPE, out type)) return false;
            Width = width;
            Height = height;
            Format = type == SapAcquisition.Val.DATA_TYPE_BGR24 ? SapFormat.RGB888 : SapFormat.Mono8;
            m_data = new IntPtr[AllocCount];
            m_states = new DataState[AllocCount];
            for (int i = 0; i < AllocCount; i++) m_data[i] = Marshal.AllocHGlobal(Pitch * Height);
            Clear();
            ResetIndex();
            return Initialized = true;
        }

        public bool Destroy()
        {
            if (!Initialized) return false;
            foreach (IntPtr p in m_data) Marshal.FreeHGlobal(p);
            m_data = new IntPtr[0];
            m_states = new DataState[0];
            Initialized = false;
            return true;
        }

        public void Dispose() { Destroy(); }

        public bool Clear() { return Clear(new SapDataRGB(0, 0, 0)); }

        public bool Clear(SapDataRGB color)
        {
            if (m_data.Length == 0) return false;
            byte[] line = new byte[Pitch];
            for (int x = 0; x < Width; x++)
            {
                if (Format == SapFormat.Mono8) line[x] = (byte)color.Red;
                else { line[3 * x] = (byte)color.Blue; line[3 * x + 1] = (byte)color.Green; line[3 * x + 2] = (byte)color.Red; }
            }
            foreach (IntPtr p in m_data)
                for (int y = 0; y < Height; y++) Marshal.Copy(line, 0, p + y * Pitch, Pitch);
            for (int i = 0; i < m_states.Length; i++) m_states[i] = DataState.Empty;
            return true;
        }

        public bool GetAddress(int index, out IntPtr address)
        {
            address = index >= 0 && index < m_data.Length ? m_data[index] : IntPtr.Zero;
            return address != IntPtr.Zero;
        }

        public bool ReleaseAddress(IntPtr address) { return Array.IndexOf(m_data, address) >= 0; }

        public bool ResetIndex() { m_iIndex = 0; m_bFresh = true; return m_data.Length > 0; }

        public bool SetState(int index, DataState state)
        {
            if (index < 0 || index >= m_states.Length) return false;
            m_states[index] = state;
            return true;
        }
    }

    public class SapBufferWithTrash : SapBuffer
    {
        public SapBufferWithTrash(int count, SapAcquisition acq, MemoryType type) : base(count, acq, type) { }
        internal override int AllocCount { get { return m_nCount + 1; } }
    }

    public class SapXferPair
    {
        public enum XferEventType { None, EndOfFrame }
        public XferEventType EventType { get; set; } = XferEventType.None;
    }

    public class SapXferNotifyEventArgs : EventArgs
    {
        public bool Trash { get; internal set; }
        public object Context { get; internal set; }
    }

    public delegate void SapXferNotifyHandler(object sender, SapXferNotifyEventArgs args);

    public class SapAcqToBuf : IDisposable
    {
        private readonly SapAcquisition m_acq;
        private readonly SapBuffer m_buf;
        private Thread m_thread;
        private volatile bool m_bStop;
        private int m_nFrame;

        public SapAcqToBuf(SapAcquisition acq, SapBuffer buf)
        {
            m_acq = acq;
            m_buf = buf;
            Pairs = new[] { new SapXferPair() };
        }

        public SapXferPair[] Pairs { get; private set; }
        public event SapXferNotifyHandler XferNotify;
        public object XferNotifyContext { get; set; }
        public bool AutoEmpty { get; set; } = true;
        public bool Initialized { get; private set; }

        public bool Create()
        {
            if (Initialized || !m_acq.Initialized || !m_buf.Initialized) return false;
            return Initialized = true;
        }

        public bool Destroy()
        {
            Abort();
            bool b = Initialized;
            Initialized = false;
            return b;
        }

        public void Dispose() { Destroy(); }

        public bool Grab() { return Start(-1); }
        public bool Snap() { return Start(1); }

        private bool Start(int nFrames)
        {
            if (!Initialized || m_thread != null) return false;
            m_bStop = false;
            m_thread = new Thread(() => Run(nFrames)) { IsBackground = true, Name = "SapAcqToBuf" };
            m_thread.Start();
            return true;
        }

        private void Run(int nFrames)
        {
            for (int n = 0; (nFrames < 0 || n < nFrames) && !m_bStop; n++)
            {
                Thread.Sleep(SaperaSim.FramePeriodMs);
                if (m_bStop) break;
                Transfer();
            }
            if (nFrames > 0) Interlocked.CompareExchange(ref m_thread, null, Thread.CurrentThread);
        }

        /// <summary>Transfers one frame into the next empty buffer (into the trash buffer if none is empty).</summary>
        private void Transfer()
        {
            int ox, oy;
            m_acq.GetParameter(SapAcquisition.Prm.VR_ORIGIN_X, out ox);
            m_acq.GetParameter(SapAcquisition.Prm.VR_ORIGIN_Y, out oy);
            int next = m_buf.m_bFresh ? m_buf.m_iIndex : (m_buf.m_iIndex + 1) % m_buf.Count;
            bool trash = m_buf.m_states[next] == SapBuffer.DataState.Full;
            int target = trash ? (m_buf.m_data.Length > m_buf.Count ? m_buf.Count : -1) : next;
            m_nFrame++;
            if (target >= 0)
            {
                int nBpp = m_buf.BytesPerPixel, pitch = m_buf.Pitch;
                byte[] line = new byte[pitch];
                for (int y = 0; y < m_buf.Height; y++)
                {
                    for (int i = 0; i < pitch; i++) line[i] = (byte)(m_nFrame + i / nBpp + ox + y + oy);
                    Marshal.Copy(line, 0, m_buf.m_data[target] + y * pitch, pitch);
                }
            }
            if (!trash)
            {
                m_buf.m_iIndex = next;
                m_buf.m_bFresh = false;
                m_buf.m_states[next] = SapBuffer.DataState.Full;
            }
            if (Pairs[0].EventType == SapXferPair.XferEventType.EndOfFrame)
                XferNotify?.Invoke(this, new SapXferNotifyEventArgs { Trash = trash, Context = XferNotifyContext });
            if (!trash && AutoEmpty) m_buf.m_states[next] = SapBuffer.DataState.Empty;
        }

        /// <summary>Freeze and Abort both end the transfer and wait for the frame in progress (a simulated frame is written at once).</summary>
        public bool Freeze() { return Stop(); }
        public bool Abort() { return Stop(); }

        private bool Stop()
        {
            Thread t = m_thread;
            m_bStop = true;
            if (t == null) return false;
            if (t != Thread.CurrentThread) t.Join(2000);
            m_thread = null;
            return true;
        }
    }
}
