/*
 * Carries work-mode data: a message pairing an EnumWorkMode with an untyped state object, and
 * event arguments holding the previous and new mode.
 */
using System;

namespace Com.DalleVel.FrameGrabber.Dalsa
{
    /// <summary>
    /// 工作模式消息
    /// </summary>
    public class WorkModeMsg
    {
        public EnumWorkMode Mode;
        public object State;

    }

    public class WorkModeChangedArgs : EventArgs
    {
        public readonly EnumWorkMode OldMode;
        public readonly EnumWorkMode NewMode;

        public WorkModeChangedArgs(EnumWorkMode oldMode, EnumWorkMode newMode)
        {
            OldMode = oldMode;
            NewMode = newMode;
        }
    }


}
