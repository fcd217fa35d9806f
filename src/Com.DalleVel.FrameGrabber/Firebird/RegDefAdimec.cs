using System;

namespace Com.DalleVel.FrameGrabber.Firebird
{
    /// <summary>
    /// 工作状态
    /// </summary>
    public enum EnumWorkMode : uint
    {
        Idle = 0,
        Free = 1,
        Trigger = 2,
        Snap = 3,
    }



    /// <summary>
    /// Timed is 0 and TriggerWidth is 1 here, while the Dalsa ExposureMode uses 2 and 1. The two
    /// enums do not share values.
    /// </summary>
    public enum ExposureMode : uint
    {
        TriggerWidth = 1,       // Exposure duration determined by trigger width/custom mode.
        Timed = 0,              // Exposure duration determined by value in the ExposureTime register.

        /// <summary>
        /// These two sit in bits clear of the 0 and 1 modes above.
        /// </summary>
        SyncControlMode = 0x100,
        TimedTriggerControl = 0x200,

    }

    /// <summary>
    /// FallingEdge is 0 here, the reverse of the Dalsa TriggerActivation.
    /// </summary>
    public enum TriggerActivation : uint
    {
        FallingEdge = 0,
        RisingEdge = 1,
    }

    public enum DeviceScanType : uint
    {
        Areascan = 0,
        Linescan = 1,
        Areascan3D = 2,
        Linescan3D = 3,
    }

    /// <summary>
    /// 状态显示方式
    /// </summary>
    public enum StatusMode : uint
    {
        Popup = 0,
        Log = 1,
        Exception = 2,
        Custom = 3,
        Event = 4,
    }

    /// <summary>
    /// 帧产生时对帧的操作
    /// </summary>
    [Flags]
    public enum FrameOperationMode : uint
    {
        /// <summary>
        /// 不操作
        /// </summary>
        None = 0,
        /// <summary>
        /// 复制此帧
        /// </summary>
        Copy = 0x01,
        /// <summary>
        /// 保存此帧。
        /// </summary>
        Save = 0x02,
    }


    public enum TriggerSource : uint
    {
        /// <summary>
        /// These values are single bits far apart, not sequential codes.
        /// </summary>
        IO_Connector = 0x10000,       // Trigger source is the IO.
        Trigger = 0x00000010         // Trigger source is the trigger.
    }


}
