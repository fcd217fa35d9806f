/*
 * Drives one frame grabber through the Sapera LT classes. It builds an acquisition, a trash-backed
 * ring of buffers and an acquisition-to-buffer transfer, and routes each end-of-frame event to
 * whichever handler is currently subscribed. The scan handler copies every frame into a pooled
 * Halcon image and pushes it to ImageHandler under grid coordinates taken from
 * GP.m_lstStartGrabPos, moving to the next row after a full line of frames. The Set*CallBack
 * methods swap the scan handler out for the snap, free-grab or pre-scan handler and back again, so
 * they are meant to be called in true/false pairs. The scan-begin methods reset the shared
 * counters before StartGrab, and CAMERA_INITIALIZE must succeed before any grab or snap.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using OpenCvSharp;
using CyretixTools;
using CyretixLib;
using HalconDotNet;
using DALSA.SaperaLT.SapClassBasic;

namespace NORNERIO.Hardware
{
    public class CameraArea
    {
        /// <summary>
        /// Created on first access and returned unchanged on every later access.
        /// </summary>
        public static CameraArea Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new CameraArea();
                return mInstance;
            }
        }

        private static CameraArea mInstance = null;
        /// <summary>
        /// Set only after InitCamera succeeds; while it is true, CAMERA_INITIALIZE returns at once
        /// without touching the hardware.
        /// </summary>
        public bool mInitialize = false;  //相机初始化成功标志
        private SapAcquisition m_Acquisition;
        private SapBuffer m_Buffers;
        private SapAcqToBuf m_Xfer;

        private SapLocation m_ServerLocation;
        /// <summary>
        /// Mirrors StartGrab and StopGrab calls only, and is what GetGrabedStatus reports.
        /// </summary>
        private bool IsGrabbing = false;  //是否已经开启触发状态
        

        /// <summary>
        /// The four handler delegates are kept in fields so the Set*CallBack methods can
        /// unsubscribe and resubscribe the same objects on m_Xfer.XferNotify.
        /// </summary>
        private SapXferNotifyHandler m_grabCallBack = null;
        private SapXferNotifyHandler m_snapCallBack = null;
        private SapXferNotifyHandler m_PreScanCallBack = null;
        private SapXferNotifyHandler m_FreeGrabCallBack = null;

        int m_iRunID = 0;
        int m_iScanID = 0;
        /// <summary>
        /// Frame counter within the current row; the scan and pre-scan handlers split it into a
        /// channel (remainder) and a column (quotient) by GP.Camera.ChannelNum.
        /// </summary>
        int m_iAcqIndex = 0;    //采集时Data回调序号
        /// <summary>
        /// Index into GP.m_lstStartGrabPos. It stays -1 until a scan begins, and the scan handler
        /// drops frames while it is out of range. It is volatile because the begin methods write it
        /// and the transfer callbacks read it.
        /// </summary>
        volatile int m_iRow = -1;
        volatile int m_iCol = -1;
        /// <summary>
        /// Incremented for every non-trash frame the scan handler sees, including frames dropped
        /// for an invalid row; reset by both begin methods.
        /// </summary>
        int nTotalImageNum = 0;

        /// <summary>
        /// Sequence number handed to the snap callback; SetSnapCallBack resets it both when
        /// attaching and when detaching, so each snap session starts at 0.
        /// </summary>
        int nSnapImageNum = 0;
        public HObject ho_snapImage = null;
        AutoResetEvent m_SnapImageEvent = new AutoResetEvent(false);


        //自定义委托
        private OnCameraEventDelegate m_CameraEvent = null;

        /// <summary>
        /// Native C runtime memcpy: copies count bytes from src to dest and returns dest.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

        /// <summary>
        /// Also overwritten by CAMERA_SCANBEGIN.
        /// </summary>
        public int ScanID
        {
            set
            {
                m_iScanID = value;
            }
            get
            {
                return m_iScanID;
            }
        }

        /// <summary>
        /// Returns true immediately when already initialized. Otherwise it writes one camera
        /// register over serial and then builds the grabber objects from the configuration file
        /// named by GP.CcfFile in the config folder beside the executable. It returns false,
        /// leaving mInitialize false, if that build fails.
        /// </summary>
        public bool CAMERA_INITIALIZE(string sRecipePath)
        {
            if (mInitialize)
                return true;

            // When the serial port cannot be opened, the register write is skipped and
            // initialization carries on.
            if (CCamSerialCom.Instance.Open("COM20"))
            {
                CCamSerialCom.Instance.WriteRegister(CheetahRegisters.Load_From_User1_WO, 100, 0);
                CCamSerialCom.Instance.Close();
            }

            string sCcfDirectory = System.Windows.Forms.Application.StartupPath + @"\config";
            string sCCF_Path = sCcfDirectory + @"\" + CyretixLib.GP.CcfFile;
            // 100 is the number of buffers in the acquisition ring.
            if (!InitCamera(sCCF_Path, 100))
                return false;

            mInitialize = true;

            return true;
        }

        /// <summary>
        /// Objects are created in dependency order: the acquisition from the server location and
        /// config file, then buffers sized by the acquisition, then the transfer linking them. On
        /// any failure DestroyObjects releases whatever was built, and the method returns false.
        /// </summary>
        private bool InitCamera( 
            string sCcfFile, int iFrameCount)
        {
            string sServerName = "Xtium-CL_MX4_1";
            int iResourceIndex = 0;

            m_ServerLocation = new SapLocation(sServerName, iResourceIndex);
            m_Acquisition = new SapAcquisition(m_ServerLocation, sCcfFile);

     

            // Create is only called when the acquisition is not already initialized; a failed
            // Create tears everything down.
            if (m_Acquisition != null && !m_Acquisition.Initialized)
            {
                if (!m_Acquisition.Create())
                {
                    DestroyObjects();
                    return false;
                }
            }

            // Scatter-gather memory is used when the server supports it, otherwise physical
            // scatter-gather. The trash buffer receives frames when the ring is full, and such
            // frames arrive with argsNotify.Trash set.
            if (SapBuffer.IsBufferTypeSupported(m_ServerLocation, SapBuffer.MemoryType.ScatterGather))
            {
                m_Buffers = new SapBufferWithTrash(iFrameCount, m_Acquisition, SapBuffer.MemoryType.ScatterGather);
            }
            else
            {
                m_Buffers = new SapBufferWithTrash(iFrameCount, m_Acquisition, SapBuffer.MemoryType.ScatterGatherPhysical);
            }
            //创建 Transfer
            m_Xfer = new SapAcqToBuf(m_Acquisition, m_Buffers);

            //方便创建，以及状态切换
            m_grabCallBack = new SapXferNotifyHandler(Data_XferNotify);
            // All four handlers are built here, but only the scan handler is attached; the others
            // are swapped in later by the Set*CallBack methods.
            m_snapCallBack = new SapXferNotifyHandler(Data_SnapXferNotify);
            m_PreScanCallBack = new SapXferNotifyHandler(Data_PreScanXferNotify);
            m_FreeGrabCallBack = new SapXferNotifyHandler(Data_FreeGrabXferNotify);

            // Raising the event at end of frame means each callback sees exactly one complete
            // frame in the current buffer.
            m_Xfer.Pairs[0].EventType = SapXferPair.XferEventType.EndOfFrame;
            //创建XferNotify事件    
            m_Xfer.XferNotify += m_grabCallBack;
            // The buffer object travels as the event context; each handler casts it back to
            // SapBuffer to read the current index and its address.
            m_Xfer.XferNotifyContext = m_Buffers;
            // The buffers and transfer are created only after the handler is attached and the
            // context is set.
            if (!CreateObjects())
            {
                DestroyObjects();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Releases the transfer, buffers and acquisition and clears both flags; CAMERA_INITIALIZE
        /// must run again before grabbing or snapping.
        /// </summary>
        public void CAMERA_UNINITIALIZE()
        {
            FreeCamera();
            IsGrabbing = false;
            mInitialize = false;
        }

        private void FreeCamera()
        {
            DestroyObjects();
        }

        /// <summary>
        /// Acquires a single frame, which goes to whichever handler is attached; use
        /// SetSnapCallBack(…, true) first to route it to Data_SnapXferNotify.
        /// </summary>
        public void SnapOneImage()
        {
            m_Xfer.Snap();
        }
        #region 波
        /// <summary>
        /// Skips trash frames and hands the raw ring-buffer address, size and snap number to
        /// m_CameraEvent without copying, so the data stays valid only until the ring reuses that
        /// buffer.
        /// </summary>
        private void Data_SnapXferNotify(object sender, SapXferNotifyEventArgs argsNotify)
        {
            if (argsNotify.Trash)
            {
                System.Diagnostics.Debug.WriteLine("ICW-Err CameraArea:Data_XferNotify,argsNotify.Trash!--------!");
                return;
            }

            SapBuffer buf = argsNotify.Context as SapBuffer;
            IntPtr buffer = System.IntPtr.Zero;
            buf.GetAddress(buf.Index, out buffer);
            m_CameraEvent?.Invoke(buffer, buf.Width, buf.Height, nSnapImageNum);   // 回调可能刚被取消
            nSnapImageNum++;
        }
        #endregion

        #region 预扫回调


        /// <summary>
        /// Accepts frames only while m_iRow is 0. Because this handler never advances the row,
        /// every frame after CAMERA_PRESCANBEGIN is taken. With ChannelNum 4, frame index 9 maps to
        /// channel 1 and column 2.
        /// </summary>
        private void Data_PreScanXferNotify(object sender, SapXferNotifyEventArgs argsNotify)
        {
            if (argsNotify.Trash)
            {
                System.Diagnostics.Debug.WriteLine("ICW-Err CameraArea:Data_XferNotify,argsNotify.Trash!--------!");
                return;
            }
            // Logged before the row check, so dropped frames are counted in the log as well.
            CyretixLog.Instance.WriteLog(string.Format("CameraArea:预扫数量{0}", m_iAcqIndex));
            if (m_iRow != 0) return;

            int iCCD = m_iAcqIndex % GP.Camera.ChannelNum;
            m_iCol = m_iAcqIndex / GP.Camera.ChannelNum;

            SapBuffer buf = argsNotify.Context as SapBuffer;
            IntPtr buffer = System.IntPtr.Zero;
            buf.GetAddress(buf.Index, out buffer);

            // A pooled Halcon image receives the copy. Both Mat headers wrap existing memory of
            // the same height, width and 8-bit single-channel type, so CopyTo writes
            // ImgHeight_FrameLines×ImgWidth_CCDWidth bytes straight into the Halcon image.
            HObject image = AcqImageBuffer.Instance.GetImageBuffer();
            try
            {
                HTuple pointer;
                HTuple type;
                HTuple width;
                HTuple height;
                // 把image转成Mat
                HOperatorSet.GetImagePointer1(image, out pointer, out type, out width, out height);
                // 构建大图像imageMat，指针赋值
                using (Mat imageMat = Mat.FromPixelData(GP.ImgHeight_FrameLines, GP.ImgWidth_CCDWidth, MatType.CV_8UC1, pointer.IP, 0))
                using (Mat bufferMat = Mat.FromPixelData(GP.ImgHeight_FrameLines, GP.ImgWidth_CCDWidth, MatType.CV_8UC1, buffer, 0))
                /// 将bufferMat中的内容复制到imageMat，复制过去以后会自动释放内存
                bufferMat.CopyTo(imageMat);
                CyretixLib.CyretixLog.Instance.WriteLog(string.Format("CameraArea: 预扫--RunID{0}-{1}-{2}-{3}",
                                                                m_iRunID, m_iRow, m_iCol, iCCD));
            }
            catch (Exception ex)
            {
                // The failure text is also stored in GP.waferlog.
                CyretixLib.GP.waferlog = string.Format("ICW-Err: 预扫--RunID{0}-{1}-{2}-{3}" +
                    "从采集卡到内存转存失败！----{4}", m_iRunID, m_iRow, m_iCol, iCCD, ex.Message);
                CyretixLib.CyretixLog.Instance.WriteLog(CyretixLib.GP.waferlog);
            }
            // Pre-scan frames are pushed with the raw row and column counters rather than the
            // rectangle coordinates used by the scan handler.
            CyretixLib.ImageHandler.Instance.PushPreScanImage(image, m_iRunID, iCCD, m_iRow, m_iCol, m_iAcqIndex);
            m_iAcqIndex++;
        }
        #endregion

        #region 触发采图回调（一定要写在这里，否则bin回调不到）

        /// <summary>
        /// Example with ChannelNum 4 and pointsInLine 5: linePoints is 20, and frame index 13 gives
        /// iCCD 1 and m_iCol 3. On an even row the grid column is ColIndexInRect+3, on an odd row
        /// ColIndexInRect-3. After the 20th frame the row advances and the index returns to 0.
        /// </summary>
        private void Data_XferNotify(object sender, SapXferNotifyEventArgs argsNotify)
        {
            if (argsNotify.Trash)
            {
                CyretixLog.Instance.WriteLog("ICW-Err CameraArea:Data_XferNotify,argsNotify.Trash!--------!");
                return;
            }
            nTotalImageNum++;

            // 扫描参数非法
            if (m_iRow < 0 || m_iRow >= GP.m_lstStartGrabPos.Count) return;

            int pointsInLine = GP.m_lstStartGrabPos[m_iRow].pointsInLine;   //四相机总共一行ccd数量
            int linePoints = pointsInLine * GP.Camera.ChannelNum;      //四相机一个周期需要采集图像的数量
            int iCCD = m_iAcqIndex % GP.Camera.ChannelNum;              //m_iAcqIndex%4 采集卡个数
            m_iCol = m_iAcqIndex / GP.Camera.ChannelNum;
            SapBuffer buf = argsNotify.Context as SapBuffer;
            IntPtr buffer = System.IntPtr.Zero;
            buf.GetAddress(buf.Index, out buffer);
            HObject image = AcqImageBuffer.Instance.GetImageBuffer();
            try
            {
                HTuple pointer;
                HTuple type;
                HTuple width;
                HTuple height;
                // 把image转成Mat
                HOperatorSet.GetImagePointer1(image, out pointer, out type, out width, out height);
                // 构建大图像imageMat，指针赋值
                using (Mat imageMat = Mat.FromPixelData(GP.ImgHeight_FrameLines, GP.ImgWidth_CCDWidth, MatType.CV_8UC1, pointer.IP, 0))
                using (Mat bufferMat = Mat.FromPixelData(GP.ImgHeight_FrameLines, GP.ImgWidth_CCDWidth, MatType.CV_8UC1, buffer, 0))
                /// 将bufferMat中的内容复制到imageMat，复制过去以后会自动释放内存
                bufferMat.CopyTo(imageMat);
            }
            catch (Exception ex)
            {
                // The grid coordinates are recomputed in this branch only for the log message.
                if (m_iRow % 2 == 0)
                {
                    int iCol = GP.m_lstStartGrabPos[m_iRow].ColIndexInRect + m_iCol;
                    int iRow  = GP.m_lstStartGrabPos[m_iRow].RowIndexInRect;
                    CyretixLib.CyretixLog.Instance.WriteLog(string.Format("ICW-Err: {0}-{1}-{2}从采集卡到内存转存失败！----{3}", iRow, iCol, iCCD, ex.Message));
                }
                else
                {
                    int iCol = GP.m_lstStartGrabPos[m_iRow].ColIndexInRect - m_iCol;
                    int iRow = GP.m_lstStartGrabPos[m_iRow].RowIndexInRect;
                    CyretixLib.CyretixLog.Instance.WriteLog(string.Format("ICW-Err: {0}-{1}-{2}从采集卡到内存转存失败！----{3}", iRow, iCol, iCCD, ex.Message));
                }
            }

            // Serpentine mapping: even rows count columns upward from ColIndexInRect and odd rows
            // count downward, while the row always comes from RowIndexInRect.
            if (m_iRow % 2 == 0)
            {
                int iCol = GP.m_lstStartGrabPos[m_iRow].ColIndexInRect + m_iCol;
                int iRow = GP.m_lstStartGrabPos[m_iRow].RowIndexInRect;
                CyretixLib.ImageHandler.Instance.PushImage(image, m_iRunID, iCCD, iRow, iCol, m_iAcqIndex);
                // Sent once per frame with the same run, row and column just pushed.
                CyretixLib.DataManager.Instance.SendBlockGroup(m_iRunID, iRow, iCol);
            }
            else
            {
                int iCol = GP.m_lstStartGrabPos[m_iRow].ColIndexInRect - m_iCol;
                int iRow = GP.m_lstStartGrabPos[m_iRow].RowIndexInRect;
                CyretixLib.ImageHandler.Instance.PushImage(image, m_iRunID, iCCD, iRow, iCol, m_iAcqIndex);
                CyretixLib.DataManager.Instance.SendBlockGroup(m_iRunID, iRow, iCol);
            }

            m_iAcqIndex++;
            // A row ends after pointsInLine frames from every channel.
            if (m_iAcqIndex >= linePoints)
            {
                //行结束清零
                ++m_iRow;
                m_iAcqIndex = 0;
                // m_iRow is already incremented here, so finishing row 0 logs 1.
                CyretixLib.CyretixLog.Instance.WriteLog(string.Format("CameraArea正常扫描:m_iRunID={0} 第{1}行扫描结束",m_iRunID, m_iRow));
            }
        }
        #endregion

        #region 自由采图回调
        /// <summary>
        /// No counters and no copy: the raw buffer address and size go straight to m_CameraEvent,
        /// and the call is skipped while no callback is set.
        /// </summary>
        private void Data_FreeGrabXferNotify(object sender, SapXferNotifyEventArgs argsNotify)
        {
            if (argsNotify.Trash)
            {
                return;
            }
            ///没数据导致的报错在此屏蔽
            if (m_CameraEvent == null)
                return;
            SapBuffer buf = argsNotify.Context as SapBuffer;
            IntPtr buffer = System.IntPtr.Zero;
            buf.GetAddress(buf.Index, out buffer);
            m_CameraEvent?.Invoke(buffer, buf.Width, buf.Height);
        }
        
        #endregion

        #region 自由采图
        /// <summary>
        /// True stores the callback and replaces the scan handler with the free-grab handler; false
        /// clears the callback and restores the scan handler. Two consecutive true calls would
        /// subscribe the free-grab handler twice.
        /// </summary>
        public void SetFreeGrabCallBack(OnCameraEventDelegate m_camEvent, bool bToSet)
        {
            if (bToSet)
            {
                m_CameraEvent = m_camEvent;
                m_Xfer.XferNotify -= m_grabCallBack;
                m_Xfer.XferNotify += m_FreeGrabCallBack;
            }
            else
            {
                m_CameraEvent = null;
                m_Xfer.XferNotify -= m_FreeGrabCallBack;
                m_Xfer.XferNotify += m_grabCallBack;
            }
        }

        /// <summary>
        /// Same swap as SetFreeGrabCallBack but for the snap handler; nSnapImageNum is reset in
        /// both directions.
        /// </summary>
        public void SetSnapCallBack(OnCameraEventDelegate m_camEvent, bool bToSet)
        {
            if (bToSet)
            {
                nSnapImageNum = 0;
                m_CameraEvent = m_camEvent;
                m_Xfer.XferNotify -= m_grabCallBack;
                m_Xfer.XferNotify += m_snapCallBack;
            }
            else
            {
                nSnapImageNum = 0;
                m_CameraEvent = null;
                m_Xfer.XferNotify -= m_snapCallBack;
                m_Xfer.XferNotify += m_grabCallBack;
            }
        }

        // 预扫预扫获取图像
        public void SetPreScanGrabCallBack(bool bToSet)
        {
            // Swaps the scan handler and the pre-scan handler without touching m_CameraEvent.
            // CAMERA_PRESCANBEGIN does not call this, so callers attach the pre-scan handler
            // themselves.
            if (bToSet)
            {
                m_Xfer.XferNotify -= m_grabCallBack;
                m_Xfer.XferNotify += m_PreScanCallBack;
            }
            else
            {
                m_Xfer.XferNotify -= m_PreScanCallBack;
                m_Xfer.XferNotify += m_grabCallBack;
            }
        }
        #endregion

        #region 
        /// <summary>
        /// Creates the buffers, zeroing their contents, and then the transfer, skipping any object
        /// that is already initialized; either failure destroys all objects.
        /// </summary>
        private bool CreateObjects()
        {
            if (m_Buffers != null && !m_Buffers.Initialized)
            {
                if (!m_Buffers.Create())
                {
                    DestroyObjects();
                    return false;
                }
                m_Buffers.Clear();
            }

            if (m_Xfer != null && !m_Xfer.Initialized)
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
        /// Tears down in reverse order of creation (transfer, buffers, acquisition) and nulls each
        /// field, so a second call does nothing.
        /// </summary>
        private void DestroyObjects()
        {
            if (m_Xfer != null)
            {
                if (m_Xfer.Initialized)
                    m_Xfer.Destroy();
                m_Xfer.Dispose();
                m_Xfer = null;
            }

            if (m_Buffers != null)
            {
                if (m_Buffers.Initialized)
                    m_Buffers.Destroy();
                m_Buffers.Dispose();
                m_Buffers = null;
            }

            if (m_Acquisition != null)
            {
                if (m_Acquisition.Initialized)
                    m_Acquisition.Destroy();
                m_Acquisition.Dispose();
                m_Acquisition = null;
            }
        }
        #endregion

        #region 采图控制
        /// <summary>
        /// 接触式相机扫描开始前相机初始设置
        /// </summary>
        /// <param name="iRunID">扫描序号</param>
        /// <param name="iScanID"></param>
        public void CAMERA_SCANBEGIN(int iRunID, int iScanID)
        {
            m_iRunID = iRunID;
            m_iScanID = iScanID;

            // ImageHandler is told about the new run once per channel, before any frame can
            // arrive.
            for (int i = 0; i < GP.Camera.ChannelNum; i++)
                CyretixLib.ImageHandler.Instance.ScanBegin(iRunID, i);

            // Counters are reset before StartGrab so the first frame maps to row 0, channel 0,
            // column 0.
            m_iAcqIndex = 0;
            m_iRow = 0;
            m_iCol = 0;
            nTotalImageNum = 0;

            StartGrab();
        }

        /// <summary>
        /// 接触式相机扫描结束后相机关闭(转移图像)
        /// </summary>
        /// <param name="iRunID"></param>
        /// <param name="iScanID"></param>
        public void CAMERA_SCANEND(int iRunID, int iScanID)
        {
            // ImageHandler is told the scan ended before the transfer is stopped.
            CyretixLib.ImageHandler.Instance.ScanEnd(iRunID, iScanID);
            StopGrab();
        }
         
        /// <summary>
        /// 接触式相机扫描开始前相机初始设置，预扫描的准备工作/
        /// </summary>
        /// <param name="iRunID">扫描序号</param>
        public void CAMERA_PRESCANBEGIN(int iRunID)
        {
            // Unlike CAMERA_SCANBEGIN, this neither informs ImageHandler nor changes the scan ID
            // or the attached handler.
            m_iRunID = iRunID;
            m_iAcqIndex = 0;
            m_iRow = 0;
            m_iCol = 0;
            nTotalImageNum = 0;
            StartGrab();
        }

        /// <summary>
        /// 接触式相机扫描结束后相机关闭
        /// </summary>
        public void CAMERA_PRESCANEND()
        {
            StopGrab();
        }
        #endregion

        #region 采图使能和停止
        /// <summary>
        /// Starts continuous acquisition into the buffer ring until StopGrab.
        /// </summary>
        public void StartGrab()
        {
            IsGrabbing = true;
            m_Xfer.Grab();
        }

        public void StopGrab()
        {
            IsGrabbing = false;
            if (m_Xfer != null)
            {
                // Freeze stops after the current frame and Abort ends the transfer at once;
                // ResetIndex then makes the next grab start at the first buffer.
                m_Xfer.Freeze();
                m_Xfer.Abort();
            }
            m_Buffers.ResetIndex();
            m_Buffers.Clear();
        }

        /// <summary>
        /// Reports the flag set by StartGrab/StopGrab, not a hardware query.
        /// </summary>
        public bool GetGrabedStatus()
        {
            return IsGrabbing;
        }
        #endregion
    }
}
