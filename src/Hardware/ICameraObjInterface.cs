/*
 * Sets out the camera contract: first initialise with a grab card config file and a cache count,
 * then run start, stop or snap acquisition, set the exposure, and pick a grab mode.
 */
using System;
using Com.DalleVel.FrameGrabber;

namespace NORNERIO.Hardware
{
    public interface ICameraObjInterface
    {
        bool InitCamera(string grabCardConfigFile, int cameraCacheNum);
        void FreeCamera();

        void StartGrab();
        void StopGrab();
        void Snap();

        /// <summary>
        /// 设置快门时长，此值偏移量为0
        /// </summary>
        /// <param name="nExposureTime"></param>
        void SetExposureTime(UInt32 nExposureTime);

        /// <summary>
        /// 获取快门的偏移量
        /// </summary>
        /// <returns></returns>
        UInt32 GetExposureTime();

        void SetExposurePulseWidth(int nPulseWidth);

        /// <summary>
        /// Each mode setter takes the handler that receives GrabImageArgs for grabbed frames and
        /// returns a bool.
        /// </summary>
        bool SetPreScanGrabMode(EventHandler<GrabImageArgs> pCallBack);
        
        bool SetFreeMode(EventHandler<GrabImageArgs> pCallBack);

        bool SetSnapMode(EventHandler<GrabImageArgs> pCallBack);

        bool SetTriggerMode(EventHandler<GrabImageArgs> pCallBack);
    }
}
