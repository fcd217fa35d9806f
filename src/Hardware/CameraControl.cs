/*
 * Runs scans, pre-scans, snaps and free grabs through an ICameraObjInterface, chosen on first
 * access to Instance: CameraFireBird when GP.CameraType is "firebird" in any letter case,
 * CameraDalsa otherwise. Each mode is selected by passing the interface a newly created handler
 * through the matching Set*Mode call. The triggered handler copies every frame into a pooled
 * Halcon image and pushes it to ImageHandler with grid coordinates from GP.m_lstStartGrabPos,
 * moving along rows in a serpentine path. It uses counters that the begin methods reset before
 * grabbing.
 */
using Com.DalleVel.FrameGrabber;
using HalconDotNet;
using OpenCvSharp;
using System;
using CyretixLib;
using CyretixTools;

namespace NORNERIO.Hardware
{
    public class CameraControl
    {
        /// <summary>
        /// Static and assigned only once, so changing GP.CameraType after the first Instance access
        /// has no effect.
        /// </summary>
        private static ICameraObjInterface objInterface;

        /// <summary>
        /// Lazy creates the single instance on the first Value read and returns it on every read
        /// after that.
        /// </summary>
        private static readonly Lazy<CameraControl> lazy =
            new Lazy<CameraControl>(() => new CameraControl());

        public bool mInitialize = false;  //相机初始化成功标志
        private bool IsGrabbing = false;  //是否已经开启触发状态

        //自定义委托
        private OnCameraEventDelegate m_CameraEvent = null;
        int m_iRunID = 0;           //扫描运行ID
        int m_iScanID = 0;          //扫描运行ID
        int m_iAcqIndex = 0;        //采集时Data回调序号
        volatile int m_iRow = -1;           //当前采集到的行
        volatile int m_iCol = -1;           //当前采集到的列
        int nTotalImageNum = 0;

        int nSnapImageNum = 0;
        #region 初始化
        private CameraControl() { }

        public static CameraControl Instance
        {
            get
            {
                // The implementation is chosen before the instance is returned, so objInterface is
                // set by the time any method runs.
                if (objInterface == null)
                {
                    if (GP.CameraType.ToLower().Equals("firebird"))
                    {
                        objInterface = new CameraFireBird();
                    }
                    else
                    {
                        objInterface = new CameraDalsa();
                    }
                }
 
                return lazy.Value;
            }
        }

        /// <summary>
        /// Builds the configuration path beside the executable and initializes the interface with
        /// 100 as the frame count. An exception is logged and leaves the flag false, and the return
        /// value is the flag, so it is true when already initialized.
        /// </summary>
        public bool CAMERA_INITIALIZE(string sRecipePath)
        {

            try
            {
                if (!mInitialize)
                {
                    string sCcfDirectory = System.Windows.Forms.Application.StartupPath + @"\config";

                    string sCCF_Path = sCcfDirectory + @"\" + CyretixLib.GP.CcfFile;

                    if (objInterface.InitCamera(sCCF_Path, 100))
                    {
                        mInitialize = true;
                    }
                }

            }
            catch (Exception ex)
            {
                mInitialize = false;
                CyretixLog.Instance.WriteLog(ex.Message);
            }
           
            return mInitialize;

        }
        #endregion

        #region 释放句柄
        /// <summary>
        /// objInterface is kept, so a later CAMERA_INITIALIZE reuses the same implementation.
        /// </summary>
        public void CAMERA_UNINITIALIZE()
        {
            objInterface.FreeCamera();
            mInitialize = false;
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

            for (int i = 0; i < CyretixLib.GP.Camera.ChannelNum; i++)
            {
                CyretixLib.ImageHandler.Instance.ScanBegin(iRunID, i);
            }
            
            // Counters are reset before the trigger handler is installed and grabbing starts, so
            // the first frame maps to row 0, channel 0, column 0.
            m_iAcqIndex = 0;
            m_iRow = 0;
            m_iCol = 0;
            nTotalImageNum = 0;

            objInterface.SetTriggerMode(new EventHandler<GrabImageArgs>(Data_XferNotify));
            StartGrab(iRunID);
        }

        /// <summary>
        /// 接触式相机扫描结束后相机关闭(转移图像)
        /// </summary>
        /// <param name="iRunID"></param>
        /// <param name="iScanID"></param>
        public void CAMERA_SCANEND(int iRunID, int iScanID)
        {
            StopGrab();
            CyretixLib.ImageHandler.Instance.ScanEnd(iRunID, iScanID);
        }

        /// <summary>
        /// 接触式相机扫描开始前相机初始设置，预扫描的准备工作/
        /// </summary>
        /// <param name="iRunID">扫描序号</param>
        public void CAMERA_PRESCANBEGIN(int iRunID)
        {
            // Row 0 is set so the pre-scan handler accepts every frame; the pre-scan handler is
            // installed here before grabbing starts.
            m_iRunID = iRunID;
            m_iAcqIndex = 0;
            m_iRow = 0;
            m_iCol = 0;
            nTotalImageNum = 0;

            SetPreScanGrabCallBack(true);
            StartGrab(iRunID);
        }

        /// <summary>
        /// 接触式相机扫描结束后相机关闭
        /// </summary>
        public void CAMERA_PRESCANEND()
        {
            // Grabbing stops before the trigger handler is put back.
            StopGrab();
            SetPreScanGrabCallBack(false);
        }
        #endregion
        #region 单步采图控制
        public void SnapOneImage()
        {
            objInterface.Snap();
        }
        #endregion


        #region 自由采图
        public void SetFreeGrabCallBack(OnCameraEventDelegate m_camEvent, bool bToSet)
        {
            // The callback is stored in both directions, so passing false keeps whatever delegate
            // is given rather than clearing it.
            m_CameraEvent = m_camEvent;
            if (bToSet)
            {
                objInterface.SetFreeMode(new EventHandler<GrabImageArgs>(Data_FreeGrabXferNotify)); 
            }
            else
            {
                objInterface.SetTriggerMode(new EventHandler<GrabImageArgs>(Data_XferNotify));
            }
        }
        #endregion
        #region 波

        public void SetSnapCallBack(OnCameraEventDelegate m_camEvent, bool bToSet)
        {
            // nSnapImageNum is not reset here, so snap numbering continues from earlier snap
            // sessions.
            m_CameraEvent = m_camEvent;
            if (bToSet)
            {
                objInterface.SetSnapMode(new EventHandler<GrabImageArgs>(Data_SnapXferNotify)); 
            }
            else
            {
                objInterface.SetTriggerMode(new EventHandler<GrabImageArgs>(Data_XferNotify));
            }
        }
        #endregion

        #region

        // 预扫预扫获取图像
        public void SetPreScanGrabCallBack(bool bToSet)
        {
            // True installs the pre-scan handler; false returns to the trigger handler.
            if (bToSet)
            {
                objInterface.SetPreScanGrabMode(new EventHandler<GrabImageArgs>(Data_PreScanXferNotify));
            }
            else
            {
                objInterface.SetTriggerMode(new EventHandler<GrabImageArgs>(Data_XferNotify));
            }
        }
        #endregion
        #region

        /// <summary>
        /// Passed straight to the interface, whose units apply.
        /// </summary>
        public void SetExposureTime(uint nExposureTime)
        {
            objInterface.SetExposureTime(nExposureTime);
        }
        public uint GetExposureTime()
        {
            return objInterface.GetExposureTime();
        }
        #endregion
        #region 采图使能和停止
        //启动采图
        public void StartGrab(int iRunID)
        {
            // The flag is set after the interface start call returns.
            objInterface.StartGrab();
           

            IsGrabbing = true;
        }

        public void StopGrab()
        {
            objInterface.StopGrab();

            IsGrabbing = false;

        }

        public bool GetGrabedStatus()
        {
            return IsGrabbing;
        }
        #endregion

        #region 触发采图回调（一定要写在这里，否则bin回调不到）
        /// <summary>
        /// Example with ChannelNum 4 and pointsInLine 5: linePoints is 20, and frame index 13 gives
        /// iCCD 1 and m_iCol 3. On an even row the grid column is ColIndexInRect+3, on an odd row
        /// ColIndexInRect-3. gridNum always uses the minus form and only appears in the logs.
        /// </summary>
        private void Data_XferNotify(object sender, GrabImageArgs argsNotify)
        {
            // Counted before the row check, so dropped frames are included.
            nTotalImageNum++;
            // 扫描参数非法  
            if (m_iRow < 0 || m_iRow >= CyretixLib.GP.m_lstStartGrabPos.Count) return;

            int pointsInLine = CyretixLib.GP.m_lstStartGrabPos[m_iRow].pointsInLine;   //四相机总共一行ccd数量
            int linePoints = pointsInLine * CyretixLib.GP.Camera.ChannelNum;

            int iCCD = m_iAcqIndex % CyretixLib.GP.Camera.ChannelNum;
            m_iCol = m_iAcqIndex / CyretixLib.GP.Camera.ChannelNum;

            //计算因为相机反向（右到左）跳步的格子号
            int gridNum = CyretixLib.GP.m_lstStartGrabPos[m_iRow].ColIndexInRect - m_iCol;
            CyretixLib.CyretixLog.Instance.WriteLog(string.Format("从采集卡到内存转存开始 Data_XferNotify：{0}-{1}-{2}  ------------",
                                            m_iRunID, m_iRow, gridNum));

            // Scan0 is the frame's pixel address as supplied by the interface.
            IntPtr buffer = argsNotify.Scan0;

            HObject image = CyretixLib.AcqImageBuffer.Instance.GetImageBuffer();

            CyretixLib.CyretixLog.Instance.WriteLog(string.Format("获得图像 Data_XferNotify：{0}-{1}-{2}  ------------",
                                            m_iRunID, m_iRow, gridNum));

            try

            {
                // Both Mat headers wrap existing memory of identical 8-bit single-channel size, so
                // CopyTo writes ImgHeight_FrameLines×ImgWidth_CCDWidth bytes directly into the
                // Halcon image.
                HTuple pointer;
                HTuple type;
                HTuple width;
                HTuple height;
                // 把image转成Mat
                HOperatorSet.GetImagePointer1(image, out pointer, out type, out width, out height);
                // 构建大图像imageMat，指针赋值
                using (Mat imageMat = Mat.FromPixelData(CyretixLib.GP.ImgHeight_FrameLines, CyretixLib.GP.ImgWidth_CCDWidth, MatType.CV_8UC1, pointer.IP, 0))
                using (Mat bufferMat = Mat.FromPixelData(CyretixLib.GP.ImgHeight_FrameLines, CyretixLib.GP.ImgWidth_CCDWidth, MatType.CV_8UC1, buffer, 0))
                /// 将bufferMat中的内容复制到imageMat，复制过去以后会自动释放内存
                bufferMat.CopyTo(imageMat);
            }
            catch (Exception ex)
            {
                // The coordinates are recomputed only for the failure message.
                if (m_iRow % 2 == 0)
                {
                    int iCol = CyretixLib.GP.m_lstStartGrabPos[m_iRow].ColIndexInRect + m_iCol;
                    int iRow = CyretixLib.GP.m_lstStartGrabPos[m_iRow].RowIndexInRect;
                    CyretixLib.CyretixLog.Instance.WriteLog(string.Format("ICW-Err: {0}-{1}-{2}从采集卡到内存转存失败！----{3}", iRow, iCol, iCCD, ex.Message));
                }
                else
                {
                    int iCol = CyretixLib.GP.m_lstStartGrabPos[m_iRow].ColIndexInRect - m_iCol;
                    int iRow = CyretixLib.GP.m_lstStartGrabPos[m_iRow].RowIndexInRect;
                    CyretixLib.CyretixLog.Instance.WriteLog(string.Format("ICW-Err: {0}-{1}-{2}从采集卡到内存转存失败！----{3}", iRow, iCol, iCCD, ex.Message));
                }
            }

            CyretixLib.CyretixLog.Instance.WriteLog(string.Format("从采集卡到内存转存完成 Data_XferNotify：{0}-{1}-{2}  ------------",
                                            m_iRunID, m_iRow, gridNum));
            // Even rows count columns up from ColIndexInRect and odd rows count down; the row
            // always comes from RowIndexInRect.
            if (m_iRow % 2 == 0)
            {
                int iCol = CyretixLib.GP.m_lstStartGrabPos[m_iRow].ColIndexInRect + m_iCol;
                int iRow = CyretixLib.GP.m_lstStartGrabPos[m_iRow].RowIndexInRect;
                ImageHandler.Instance.PushImage(image, m_iRunID, iCCD, iRow, iCol, m_iAcqIndex);
                DataManager.Instance.SendBlockGroup(m_iRunID, iRow, iCol);
            }
            else
            {
                int iCol = CyretixLib.GP.m_lstStartGrabPos[m_iRow].ColIndexInRect - m_iCol;
                int iRow = CyretixLib.GP.m_lstStartGrabPos[m_iRow].RowIndexInRect;
                ImageHandler.Instance.PushImage(image, m_iRunID, iCCD, iRow, iCol, m_iAcqIndex);
                DataManager.Instance.SendBlockGroup(m_iRunID, iRow, iCol);
            }

            m_iAcqIndex++;

            // After pointsInLine frames per channel the row advances; the log shows the
            // incremented row, so finishing row 0 logs 1.
            if (m_iAcqIndex >= linePoints)
            {
                //行结束清零
                ++m_iRow;
                m_iAcqIndex = 0;
                CyretixLog.Instance.WriteLog(string.Format("CameraControl正常扫描:m_iRunID = {0} 第 {1} 行扫描结束",m_iRunID, m_iRow));
            }
         }
        #endregion

        #region 波采图回调
        /// <summary>
        /// Forwards the interface's pixel pointer and size with a running snap number; nothing is
        /// copied.
        /// </summary>
        private void Data_SnapXferNotify(object sender, GrabImageArgs argsNotify)
        {
            if (m_CameraEvent == null)
                return;

            m_CameraEvent?.Invoke(argsNotify.Scan0, argsNotify.PixelWidth, argsNotify.PixelHeight, nSnapImageNum);
            nSnapImageNum++;
        }
        #endregion

        #region 预扫回调

        private void Data_PreScanXferNotify(object sender, GrabImageArgs argsNotify)
        {
            CyretixLog.Instance.WriteLog(string.Format("CameraArea:预扫数量{0}", m_iAcqIndex));
            // Only row 0 is accepted, and this handler never advances the row, so every frame
            // after CAMERA_PRESCANBEGIN is used.
            if (m_iRow != 0) return;

            // With ChannelNum 4, frame index 6 gives channel 2 and column 1.
            int iCCD = m_iAcqIndex % CyretixLib.GP.Camera.ChannelNum;
            m_iCol = m_iAcqIndex / CyretixLib.GP.Camera.ChannelNum;

            IntPtr buffer = argsNotify.Scan0;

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
                using (Mat imageMat = Mat.FromPixelData(CyretixLib.GP.ImgHeight_FrameLines, CyretixLib.GP.ImgWidth_CCDWidth, MatType.CV_8UC1, pointer.IP, 0))
                using (Mat bufferMat = Mat.FromPixelData(CyretixLib.GP.ImgHeight_FrameLines, CyretixLib.GP.ImgWidth_CCDWidth, MatType.CV_8UC1, buffer, 0))
                /// 将bufferMat中的内容复制到imageMat，复制过去以后会自动释放内存
                bufferMat.CopyTo(imageMat);
                CyretixLib.CyretixLog.Instance.WriteLog(string.Format("CameraArea: 预扫--RunID{0}-{1}-{2}-{3}",m_iRunID, m_iRow, m_iCol, iCCD));
            }
            catch (Exception ex)
            {
                // The failure text is also stored in GP.waferlog.
                CyretixLib.GP.waferlog = string.Format("ICW-Err: 预扫--RunID{0}-" + "{1}-{2}-{3}从采集卡到内存转存失败！----{4}",
                    m_iRunID, m_iRow, m_iCol, iCCD, ex.Message);
                CyretixLib.CyretixLog.Instance.WriteLog(CyretixLib.GP.waferlog);
            }

            // Pushed with the raw row and column counters, not rectangle coordinates.
            CyretixLib.ImageHandler.Instance.PushPreScanImage(image, m_iRunID, iCCD, m_iRow, m_iCol, m_iAcqIndex);
            m_iAcqIndex++;
        }
        #endregion

        #region 自由采图回调
        /// <summary>
        /// Forwards the interface's pixel pointer and size directly, skipping the call while no
        /// callback is set.
        /// </summary>
        private void Data_FreeGrabXferNotify(object sender, GrabImageArgs argsNotify)
        {
            if (m_CameraEvent == null)
                return;

            m_CameraEvent?.Invoke(argsNotify.Scan0, argsNotify.PixelWidth, argsNotify.PixelHeight);
        }

        #endregion
    }
}
