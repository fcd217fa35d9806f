/*
 * CameraDalsa and CameraFireBird expose two different grabber singletons through the same
 * ICameraObjInterface calls. Each class keeps its grabber in a static field shared by all of its
 * objects. A constructor fetches the grabber only when that field is null. InitCamera then
 * connects with a config file and allocates the requested number of buffers, and on failure
 * disposes the grabber and nulls the field. Grab modes are all set through SwitchWorkMode with a
 * mode and the callback that receives images, and StopGrab switches to Idle. Every call other than
 * InitCamera and FreeCamera uses the field directly, so it needs a grabber that hasn't been freed
 * or disposed.
 */
using System;

namespace NORNERIO.Hardware
{
    public class CameraDalsa : ICameraObjInterface
    {
        /// <summary>
        /// Static, so freeing it through one CameraDalsa object clears it for every other one.
        /// </summary>
        private static Com.DalleVel.FrameGrabber.Dalsa.DalsaCLImperx Grabber = null;

        public CameraDalsa()
        {
            if (null == Grabber)
            {
                Grabber = Com.DalleVel.FrameGrabber.Dalsa.DalsaCLImperx.Instance;
                Grabber.Schema = Com.DalleVel.FrameGrabber.Dalsa.FrameOperationMode.None;
            }
        }

        public bool InitCamera(String grabCardConfigFile, int cameraCacheNum)
        {
            try
            {
                // Fetched again on every call, so InitCamera still works after FreeCamera has
                // nulled the field.
                Grabber = Com.DalleVel.FrameGrabber.Dalsa.DalsaCLImperx.Instance;
                if (true == Grabber.Connect(grabCardConfigFile, 0, 0))
                {
                    if (true == Grabber.AllocBuffer(cameraCacheNum, 0))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Reached when Connect or AllocBuffer returns false, and after any exception, which is
            // swallowed; both paths end with the grabber disposed and the field cleared.
            if (Grabber != null)
            {
                Grabber.Dispose();
                Grabber = null;
            }
            return false;
        }
        /// <summary>
        /// Closes the grabber rather than disposing it. Afterwards, the other calls need InitCamera
        /// or a new object to set the field again.
        /// </summary>
        public void FreeCamera()
        {
            if (Grabber != null)
            {
                Grabber.Close();
                Grabber = null;
            }
        }

        public void StartGrab()
        {
            Grabber.EnterWorkMode();
        }
        public void StopGrab()
        {
            Grabber.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Dalsa.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Dalsa.EnumWorkMode.Idle, State = null });
        }
        public void Snap()
        {
            Grabber.SnapAsync();
        }
        public void SetExposureTime(UInt32 nExposureTime)
        {
            Grabber.ExposureTime = nExposureTime;
        }
        public UInt32 GetExposureTime()
        {
            return Grabber.ExposureTime;
        }
        /// <summary>
        /// Negative widths wrap in the unsigned cast; for example, -1 becomes 4294967295.
        /// </summary>
        public void SetExposurePulseWidth(Int32 nPulseWidth)
        {
            Grabber.SerialPort.PulseWidth = (UInt32)nPulseWidth;
        }

        public bool SetFreeMode(EventHandler<Com.DalleVel.FrameGrabber.GrabImageArgs> pCallBack)
        {
            return Grabber.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Dalsa.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Dalsa.EnumWorkMode.Free, State = pCallBack });
        }
        public bool SetSnapMode(EventHandler<Com.DalleVel.FrameGrabber.GrabImageArgs> pCallBack)
        {
            return Grabber.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Dalsa.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Dalsa.EnumWorkMode.Snap, State = pCallBack });
        }
        public bool SetTriggerMode(EventHandler<Com.DalleVel.FrameGrabber.GrabImageArgs> pCallBack)
        {
            return Grabber.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Dalsa.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Dalsa.EnumWorkMode.Trigger, State = pCallBack });
        }
        /// <summary>
        /// Switches to the same Trigger mode as SetTriggerMode.
        /// </summary>
        public bool SetPreScanGrabMode(EventHandler<Com.DalleVel.FrameGrabber.GrabImageArgs> pCallBack)
        {
            return Grabber.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Dalsa.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Dalsa.EnumWorkMode.Trigger, State = pCallBack });
        }
    }
    public class CameraFireBird : ICameraObjInterface
    {
        private static Com.DalleVel.FrameGrabber.Firebird.FirebirdCxpAdimec CXP = null;

        public CameraFireBird()
        {
            if (null == CXP)
            {
                CXP = Com.DalleVel.FrameGrabber.Firebird.FirebirdCxpAdimec.Instance;
                CXP.Schema = Com.DalleVel.FrameGrabber.Firebird.FrameOperationMode.None;
            }
        }

        public bool InitCamera(String grabCardConfigFile, int cameraCacheNum)
        {
            try
            {
                // Unlike the Dalsa adapter, this one refetches the instance and resets its Schema
                // only when the field is null.
                if (null == CXP)
                {
                    CXP = Com.DalleVel.FrameGrabber.Firebird.FirebirdCxpAdimec.Instance;
                    CXP.Schema = Com.DalleVel.FrameGrabber.Firebird.FrameOperationMode.None;
                }

                // Connects with 1, 1 where the Dalsa adapter passes 0, 0.
                if (true == CXP.Connect(grabCardConfigFile, 1, 1))
                {
                    if (true == CXP.AllocBuffer(cameraCacheNum, 0))
                    {
                        return true;
                    }
                }

                if (CXP != null)
                {
                    CXP.Dispose();
                    CXP = null;
                }
                return false;
            }
            catch
            {
                if (CXP != null) CXP.Dispose();                 // 与返回false时一样释放
                CXP = null;
                return false;
            }
        }
        public void FreeCamera()
        {
            if (CXP != null)
            {
                CXP.Close();
                CXP = null;
            }
        }

        public void StartGrab()
        {
            CXP.EnterWorkMode(false);
        }
        public void StopGrab()
        {
            CXP.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Firebird.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Firebird.EnumWorkMode.Idle, State = null });
        }
        public void Snap()
        {
            CXP.SnapAsync();
        }
        public void SetExposureTime(UInt32 nExposureTime)
        {
            CXP.ExposureTime = nExposureTime;
        }
        public UInt32 GetExposureTime()
        {
            return CXP.ExposureTime;
        }
        /// <summary>
        /// Left empty, so pulse widths have no effect with this adapter.
        /// </summary>
        public void SetExposurePulseWidth(Int32 nPulseWidth)
        {
        }

        public bool SetFreeMode(EventHandler<Com.DalleVel.FrameGrabber.GrabImageArgs> pCallBack)
        {
            return CXP.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Firebird.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Firebird.EnumWorkMode.Free, State = pCallBack });
        }
        public bool SetSnapMode(EventHandler<Com.DalleVel.FrameGrabber.GrabImageArgs> pCallBack)
        {
            return CXP.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Firebird.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Firebird.EnumWorkMode.Snap, State = pCallBack });
        }
        public bool SetTriggerMode(EventHandler<Com.DalleVel.FrameGrabber.GrabImageArgs> pCallBack)
        {
            return CXP.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Firebird.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Firebird.EnumWorkMode.Trigger, State = pCallBack });
        }

        /// <summary>
        /// Switches to the same Trigger mode as SetTriggerMode.
        /// </summary>
        public bool SetPreScanGrabMode(EventHandler<Com.DalleVel.FrameGrabber.GrabImageArgs> pCallBack)
        {
            return CXP.SwitchWorkMode(new Com.DalleVel.FrameGrabber.Firebird.WorkModeMsg() { Mode = Com.DalleVel.FrameGrabber.Firebird.EnumWorkMode.Trigger, State = pCallBack });
        }

    }
}
