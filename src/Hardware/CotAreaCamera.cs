/*
 * Runs continuous image acquisition from a Sapera LT frame grabber and passes each finished frame
 * to a callback supplied by the caller. COT_CAMERA_INITIALIZE builds an acquisition, a ring of
 * buffers and an acquisition-to-buffer transfer from a camera file in the config folder. StartGrab
 * and StopGrab then start and freeze that transfer, and COT_CAMERA_UNINITIALIZE tears everything
 * down. Frames arrive through Data_XferNotify, which hands the buffer address to the callback and
 * then frees the buffer for reuse. StartGrab uses the transfer object directly, so a successful
 * initialize must come first.
 */
using System;
using System.Runtime.ExceptionServices;

namespace NORNERIO.Hardware
{
    public class CotAreaCamera
    {
        /// <summary>
        /// The image acquisition object.
        /// </summary>
        private DALSA.SaperaLT.SapClassBasic.SapAcquisition m_Acquisition = null;

        /// <summary>
        /// The image buffer object.
        /// </summary>
        private DALSA.SaperaLT.SapClassBasic.SapBuffer m_Buffers = null;

        /// <summary>
        /// The image transfer object.
        /// </summary>
        private DALSA.SaperaLT.SapClassBasic.SapAcqToBuf m_Xfer = null;

        /// <summary>
        /// The server location object.
        /// </summary>
        private DALSA.SaperaLT.SapClassBasic.SapLocation m_ServerLocation = null;

        /// <summary>
        /// Lazily created single instance shared by all callers.
        /// </summary>
        public static CotAreaCamera Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new CotAreaCamera();
                return mInstance;
            }
        }
        private static CotAreaCamera mInstance = null;
        private OnCameraEventDelegate m_CameraEvent = null;
        /// <summary>
        /// Set only after InitCamera fully succeeds, so a repeated initialize returns early and a
        /// failed one can be retried.
        /// </summary>
        public bool mInitialize = false;
        private bool IsGrabbing = false;
        private int nImgWidth = 0;
        private int nImgHeight = 0;

        #region 相机相关

        /// <summary>
        /// 初始化相机
        /// </summary>
        /// <returns></returns>
        public bool COT_CAMERA_INITIALIZE(OnCameraEventDelegate m_camEvent)
        {
            // Returns before m_camEvent is stored, so a second call keeps the callback from the
            // first.
            if (mInitialize)
                return true;
            m_CameraEvent = m_camEvent;

            // The camera file is fixed at <startup folder>\config\COTArea.ccf.
            string sAppPath = System.Windows.Forms.Application.StartupPath + "\\config";
            string sCcfFile = sAppPath + "\\COTArea.ccf";

            // Five buffers form the ring that the transfer cycles through.
            if (!InitCamera(sCcfFile, 5))
                return false;

            mInitialize = true;

            return true;
        }
        /// <summary>
        /// 关闭相机
        /// </summary>
        public void COT_CAMERA_UNINITIALIZE()
        {
            FreeCamera();
            mInitialize = false;
        }

        /// <summary>
        ///相机初始化
        /// </summary>
        /// <param name="iFrameCount">缓存大小</param>
        /// <returns>成功失败</returns>
        private bool InitCamera(string sCcfFile, int iFrameCount)
        {
            // Parameters
            // Acquisition object
            string acqServerName = "Xtium-CL_MX4_1";

            int resourceIndex = 0;
            // Server name and resource index are fixed, so only a board registered under that
            // server name is used.
            m_ServerLocation = new DALSA.SaperaLT.SapClassBasic.SapLocation(acqServerName, resourceIndex);
            m_Acquisition = new DALSA.SaperaLT.SapClassBasic.SapAcquisition(m_ServerLocation, sCcfFile);

            // Create acquisition object
            if (null != m_Acquisition && !m_Acquisition.Initialized)
            {
                if (!m_Acquisition.Create())
                {
                    DestroyObjects();
                    return false;
                }
            }

            // Frame size from the camera file is stored in these fields; the callback itself gets
            // each buffer's own Width and Height.
            m_Acquisition.GetParameter(DALSA.SaperaLT.SapClassBasic.SapAcquisition.Prm.VERTICAL, out nImgHeight);
            m_Acquisition.GetParameter(DALSA.SaperaLT.SapClassBasic.SapAcquisition.Prm.HORIZONTAL, out nImgWidth);
            // Prefers scatter-gather memory and falls back to physical scatter-gather when the
            // server doesn't support it. The trash variant adds a buffer used when no regular
            // buffer is free, and frames landing there reach Data_XferNotify with Trash set.
            if (DALSA.SaperaLT.SapClassBasic.SapBuffer.IsBufferTypeSupported(m_ServerLocation, DALSA.SaperaLT.SapClassBasic.SapBuffer.MemoryType.ScatterGather))
                m_Buffers = new DALSA.SaperaLT.SapClassBasic.SapBufferWithTrash(iFrameCount, m_Acquisition, DALSA.SaperaLT.SapClassBasic.SapBuffer.MemoryType.ScatterGather);
            else
                m_Buffers = new DALSA.SaperaLT.SapClassBasic.SapBufferWithTrash(iFrameCount, m_Acquisition, DALSA.SaperaLT.SapClassBasic.SapBuffer.MemoryType.ScatterGatherPhysical);
            
            // Create a transfer object to move data from the camera to a grab buffer
            m_Xfer = new DALSA.SaperaLT.SapClassBasic.SapAcqToBuf(m_Acquisition, m_Buffers);
            // Notifies at the end of each frame. The buffer object is passed as context so the
            // handler can find the buffer that was just filled.
            m_Xfer.Pairs[0].EventType = DALSA.SaperaLT.SapClassBasic.SapXferPair.XferEventType.EndOfFrame;
            m_Xfer.XferNotify += new DALSA.SaperaLT.SapClassBasic.SapXferNotifyHandler(Data_XferNotify);
            m_Xfer.XferNotifyContext = m_Buffers;

            // Create buffer and transfer objects
            if (!CreateObjects())
            {
                // CreateObjects already destroys everything on its own failure; this second call
                // then finds the fields null and does nothing.
                DestroyObjects();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 释放相机
        /// </summary>
        private void FreeCamera()
        {
            // Freezes the transfer before the objects it uses are destroyed.
            StopGrab();
            DestroyObjects();
        }
        #endregion


        #region 初始化和释放
        /// <summary>
        /// Creates the Sapera objects.
        /// </summary>
        /// <returns>True on success; False otherwise.</returns>
        private bool CreateObjects()
        {
            // Buffers are created before the transfer that was built over them, and new buffers
            // are cleared.
            if (null != m_Buffers && !m_Buffers.Initialized)
            {
                if (!m_Buffers.Create())
                {
                    DestroyObjects();
                    return false;
                }

                m_Buffers.Clear();
            }

            // Create transfer object
            if (null != m_Xfer && !m_Xfer.Initialized)
            {
                if (!m_Xfer.Create())
                {
                    DestroyObjects();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Destroy the Sapera objects.
        /// </summary>
        private void DestroyObjects()
        {
            // Destroys in reverse creation order (transfer, then buffers, then acquisition), since
            // each later object was built over the earlier ones. Each step checks for null, so it
            // also runs on partly built or already destroyed state.
            if (null != m_Xfer)
            {
                if (m_Xfer.Initialized)
                    m_Xfer.Destroy();

                m_Xfer.Dispose();
                m_Xfer = null;
            }

            if (null != m_Buffers)
            {
                if (m_Buffers.Initialized)
                    m_Buffers.Destroy();

                m_Buffers.Dispose();
                m_Buffers = null;
            }

            if (null != m_Acquisition)
            {
                if (m_Acquisition.Initialized)
                    m_Acquisition.Destroy();

                m_Acquisition.Dispose();
                m_Acquisition = null;
            }
        }
        #endregion

        #region 采集
        public void StartGrab()
        {
            m_Xfer.Grab();
            IsGrabbing = true;
        }

        public void StopGrab()
        {
            if (null != m_Xfer)
            {
                // Freeze stops grabbing at the end of the current frame, and Abort then ends any
                // transfer still in progress. IsGrabbing is cleared even when no transfer exists.
                m_Xfer.Freeze();
                m_Xfer.Abort();
            }
            IsGrabbing = false;
        }
        #endregion



        #region 采集响应
        void Data_XferNotify(object sender, DALSA.SaperaLT.SapClassBasic.SapXferNotifyEventArgs argsNotify)
        {
            // Frames that landed in the trash buffer are dropped without calling back.
            if (true == argsNotify.Trash)
            {
                return;
            }
            DALSA.SaperaLT.SapClassBasic.SapBuffer buf = argsNotify.Context as DALSA.SaperaLT.SapClassBasic.SapBuffer;
            IntPtr pAddress = IntPtr.Zero;

            buf.GetAddress(buf.Index, out pAddress);

            // The callback gets a raw pointer into the grab buffer. Once the buffer is marked Free
            // below, the transfer may refill it, so the callback must finish with the data or copy
            // it before returning.
            m_CameraEvent.Invoke(pAddress, buf.Width, buf.Height);
            buf.SetState(buf.Index, DALSA.SaperaLT.SapClassBasic.SapBuffer.DataState.Free);
        }
        #endregion


        #region 属性与工具
        /// <summary>
        /// Reports the flag set by StartGrab and StopGrab, not a state read from the hardware.
        /// </summary>
        public bool GetGrabedStatus()
        {
            return IsGrabbing;
        }
        #endregion
    }

}
