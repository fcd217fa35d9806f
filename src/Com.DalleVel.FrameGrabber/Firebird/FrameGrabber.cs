/*
 * Defines the abstract grabber contract for this namespace, together with the message that
 * requests a work mode and the event data for a mode change. EnterWorkMode takes an isFirst flag
 * here, and Snap defaults to 1000 ms. Setting WorkMode raises WorkModeChangedEvent with the old
 * and new modes, SaveFolder keeps a full, existing path, and ClearAllEvents empties an event's
 * subscriber list by reflection. Dispose calls the subclass Close once.
 */
using System.IO;
using System;
using System.Reflection;
using CyretixLib;
using Com.DalleVel.GenICam.PFNC;

namespace Com.DalleVel.FrameGrabber.Firebird
{
    /// <summary>
    /// 图像采集接口
    /// </summary>
    public abstract class FrameGrabber : IDisposable
    {
        /// <summary>
        /// 连接图像采集服务器
        /// </summary>
        /// <param name="dcf">相机配置文件</param>
        /// <param name="board">采集卡序号</param>
        /// <param name="channel">采集通道序号</param>
        /// <returns>是否成功</returns>
        public abstract bool Connect(string dcf = null, uint board = 0, uint channel = 0);
        /// <summary>
        /// 关闭图像采集服务器
        /// </summary>
        public abstract void Close();
        /// <summary>
        /// 申请图像采集缓存
        /// </summary>
        /// <param name="bufferingSizeMax">缓存深度</param>
        /// <param name="background">背景色</param>
        /// <returns>是否成功</returns>
        public abstract bool AllocBuffer(int bufferingSizeMax = 100, int background = 0);
        /// <summary>
        /// 释放图像采集缓存
        /// </summary>
        public abstract void FreeBuffer();
        /// <summary>
        /// 开始采集
        /// </summary>
        /// <returns>是否成功</returns>
        public abstract bool AcquisitionStart();
        /// <summary>
        /// 停止采集
        /// </summary>
        /// <param name="abort">是否立即终止</param>
        public abstract void AcquisitionStop(bool abort = false);
        /// <summary>
        /// 切换工作模式
        /// </summary>
        /// <param name="request">请求参数</param>
        /// <returns>是否成功</returns>
        public abstract bool SwitchWorkMode(WorkModeMsg request);

        /// <summary>
        /// 设置拍照回调委托
        /// </summary>
        /// <param name="handler"></param>
        public abstract void SetSnapAsyncHandler(EventHandler<GrabImageArgs> handler);
        /// <summary>
        /// 异步抓拍
        /// </summary>
        /// <returns>是否成功</returns>
        public abstract bool SnapAsync();
        /// <summary>
        /// 同步抓拍
        /// </summary>
        /// <param name="millisecondsTimeout">超时</param>
        /// <returns>图像参数</returns>
        public abstract GrabImageArgs Snap(int millisecondsTimeout = 1000);
        /// <summary>
        /// 同步切换到当前工作模式
        /// </summary>
        /// <param name="isFirst">是否首次进入</param>
        public abstract void EnterWorkMode(bool isFirst = false);

        /// <summary>
        /// 设备图像像素宽度
        /// </summary>
        public abstract int PixelWidth { get; }
        /// <summary>
        /// 设备图像像素高度
        /// </summary>
        public abstract int PixelHeight { get; }
        /// <summary>
        /// 设备图像像素格式
        /// </summary>
        public abstract PfncFormat PixelFormat { get; }
        /// <summary>
        /// 设备图像水平偏移
        /// </summary>
        public abstract int SourceSizeX { get; set; }
        /// <summary>
        /// 设备图像垂直偏移
        /// </summary>
        public abstract int SourceSizeY { get; set; }

        /// <summary>
        /// 成像事件
        /// </summary>
        public event EventHandler<GrabImageArgs> GrabImageEvent;
        /// <summary>
        /// 触发成像事件
        /// </summary>
        /// <param name="e">参数</param>
        protected virtual void OnGrabImageEvent(GrabImageArgs e)
        {
            // Reading the delegate once through the null-conditional call means a handler removed
            // on another thread cannot lead to a call on null.
            GrabImageEvent?.Invoke(this, e);
        }
        /// <summary>
        /// 工作模式切换事件
        /// </summary>
        public event EventHandler<WorkModeChangedArgs> WorkModeChangedEvent;
        /// <summary>
        /// 触发工作模式切换事件
        /// </summary>
        /// <param name="e">参数</param>
        protected virtual void OnWorkModeChangedEvent(WorkModeChangedArgs e)
        {
            WorkModeChangedEvent?.Invoke(this, e);
        }

        /// <summary>
        /// 当前工作模式
        /// </summary>
        public EnumWorkMode WorkMode
        {
            get
            {
                return InnerWorkMode;
            }
            protected set
            {
                // WorkModeChangedArgs is built from the mode before assignment, and the event is
                // raised on every set, even when the new mode equals the old one.
                WorkModeChangedArgs e = new WorkModeChangedArgs(InnerWorkMode, value);
                InnerWorkMode = value;
                OnWorkModeChangedEvent(e);
            }
        }
        /// <summary>
        /// 保存路径
        /// </summary>
        public string SaveFolder
        {
            get
            {
                return InnerSaveFolder;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Empty input leaves the default folder under the application base directory.
                    // Any other value is resolved to a full path and created if it is missing, and
                    // directory errors are thrown to the caller.
                    InnerSaveFolder = Directory.Exists(value) ? new DirectoryInfo(value).FullName : Directory.CreateDirectory(value).FullName;
                }
            }
        }

        #region 释放资源
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because Dispose has already done the work.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposed makes a repeated Dispose a no-op. With disposing false, as from the finalizer,
        /// Close is not called, so device resources are released only by an explicit Dispose or
        /// Close.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Close();
                }

                disposed = true;
            }
        }

        ~FrameGrabber()
        {
            Dispose(false);
        }
        #endregion

        #region 清空事件委托
        /// <summary>
        /// 清空事件委托
        /// </summary>
        public void ClearAllEvents(string eventName)
        {
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Looking the event up on the runtime type finds events declared in subclasses as
                // well as here.
                EventInfo[] events = GetType().GetEvents(flags);
                if (events == null)
                    return;
                foreach (EventInfo item in events)
                {
                    if (string.Equals(item.Name, eventName))
                    {
                        // The delegates of a field-like event sit in a private field with the
                        // event's name on the declaring type; nulling it drops every subscriber.
                        // When no such field exists, nothing changes and the loop still stops at
                        // the first name match.
                        FieldInfo eventField = item.DeclaringType.GetField(eventName, flags);
                        if (eventField != null)
                        {
                            eventField.SetValue(this, null);
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // A reflection failure is logged and not rethrown.
                CyretixLog.Instance.WriteLog(String.Format("ClearAllEvents异常：{0}", e.Message));
            }
        }
        #endregion

        /// <summary>
        /// 采集状态显示模式
        /// </summary>
        public virtual StatusMode DisplayStatusMode { get; set; } = StatusMode.Popup;
        /// <summary>
        /// 图像采集方案
        /// </summary>
        public FrameOperationMode Schema { get; set; } = FrameOperationMode.None;
        /// <summary>
        /// 当前工作模式
        /// </summary>
        protected EnumWorkMode InnerWorkMode = EnumWorkMode.Idle;
        /// <summary>
        /// 保存路径
        /// </summary>
        string InnerSaveFolder = string.Format("{0}SaveImages", AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        ///  指示对象是否已释放
        /// </summary>
        private bool disposed = false;
    }

    /// <summary>
    /// 工作模式请求参数
    /// </summary>
    public class WorkModeMsg
    {
        /// <summary>
        /// 工作模式
        /// </summary>
        public EnumWorkMode Mode;
        /// <summary>
        /// 附加状态数据
        /// </summary>
        public object State;
    }
    /// <summary>
    /// 工作模式改变事件参数
    /// </summary>
    public class WorkModeChangedArgs : EventArgs
    {
        /// <summary>
        /// 改变前模式
        /// </summary>
        public readonly EnumWorkMode OldMode;
        /// <summary>
        /// 改变后模式
        /// </summary>
        public readonly EnumWorkMode NewMode;

        /// <summary>
        /// Both modes are fixed at construction in readonly fields, so handlers cannot change what
        /// later handlers receive.
        /// </summary>
        public WorkModeChangedArgs(EnumWorkMode oldMode, EnumWorkMode newMode)
        {
            OldMode = oldMode;
            NewMode = newMode;
        }
    }
}
