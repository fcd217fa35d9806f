/*
 * Collects scan images in memory, keyed first by run ID and then by CCD index, with pre-scan
 * images kept separately per run ID. A single lock on m_dicRuns guards both dictionaries, so
 * pushes from acquisition threads and reads by callers can interleave. The usual order is
 * ScanBegin, then PushImage for each frame, then ScanEnd to log counts, with GetImages returning a
 * copy of what arrived.
 */
using System.Collections.Generic;
using System.Linq;
using HalconDotNet;

namespace CyretixLib
{
    /// <summary>
    /// 扫描图像处理入口：按 RunID 和 CCD 保存推送来的图像及其行、列、采集序号
    /// </summary>
    public class ImageHandler
    {
        public class ScanImage
        {
            public HObject Image;
            public int RunID, CCD, Row, Col, AcqIndex;
        }

        private static readonly ImageHandler m_instance = new ImageHandler();
        public static ImageHandler Instance { get { return m_instance; } }

        private readonly Dictionary<int, Dictionary<int, List<ScanImage>>> m_dicRuns = new Dictionary<int, Dictionary<int, List<ScanImage>>>();
        /// <summary>
        /// ScanBegin never clears this dictionary, so pre-scan images for a run only accumulate.
        /// </summary>
        private readonly Dictionary<int, List<ScanImage>> m_dicPreScan = new Dictionary<int, List<ScanImage>>();

        /// <summary>开始一次扫描：为该 RunID 的 CCD 建立新的图像列表</summary>
        public void ScanBegin(int iRunID, int iCCD)
        {
            lock (m_dicRuns)
            {
                // Clearing keeps the same list object, so images from an earlier scan that used
                // this run ID and CCD are dropped before new ones arrive.
                CcdImages(iRunID, iCCD).Clear();
            }
        }

        public void PushImage(HObject image, int iRunID, int iCCD, int iRow, int iCol, int iAcqIndex)
        {
            ScanImage img = new ScanImage { Image = image, RunID = iRunID, CCD = iCCD, Row = iRow, Col = iCol, AcqIndex = iAcqIndex };
            lock (m_dicRuns)
            {
                // Images stay in arrival order; AcqIndex, Row and Col are stored as given and are
                // not used for sorting.
                CcdImages(iRunID, iCCD).Add(img);
            }
        }

        /// <summary>某次扫描某 CCD 的图像列表，没有则建立（调用方持有锁）</summary>
        private List<ScanImage> CcdImages(int iRunID, int iCCD)
        {
            Dictionary<int, List<ScanImage>> dicCCD;
            // Missing levels are created on demand. As a result, even a read through GetImages
            // adds empty entries for an unknown run or CCD.
            if (!m_dicRuns.TryGetValue(iRunID, out dicCCD)) m_dicRuns[iRunID] = dicCCD = new Dictionary<int, List<ScanImage>>();
            List<ScanImage> lst;
            if (!dicCCD.TryGetValue(iCCD, out lst)) dicCCD[iCCD] = lst = new List<ScanImage>();
            return lst;
        }

        public void PushPreScanImage(HObject image, int iRunID, int iCCD, int iRow, int iCol, int iAcqIndex)
        {
            ScanImage img = new ScanImage { Image = image, RunID = iRunID, CCD = iCCD, Row = iRow, Col = iCol, AcqIndex = iAcqIndex };
            lock (m_dicRuns)
            {
                // This is guarded by the m_dicRuns lock, the same lock as the run dictionary, so
                // one lock covers both dictionaries.
                if (!m_dicPreScan.ContainsKey(iRunID)) m_dicPreScan[iRunID] = new List<ScanImage>();
                m_dicPreScan[iRunID].Add(img);
            }
        }

        /// <summary>结束扫描：记录每个 CCD 收到的图像数量</summary>
        public void ScanEnd(int iRunID, int iScanID)
        {
            lock (m_dicRuns)
            {
                Dictionary<int, List<ScanImage>> dicCCD;
                // An unknown run logs nothing. iScanID appears only in the log text.
                if (!m_dicRuns.TryGetValue(iRunID, out dicCCD)) return;
                foreach (KeyValuePair<int, List<ScanImage>> kv in dicCCD)
                    CyretixLog.Instance.WriteLog(string.Format("ImageHandler: RunID{0} ScanID{1} CCD{2} 图像数量{3}", iRunID, iScanID, kv.Key, kv.Value.Count));
            }
        }

        /// <summary>某次扫描某 CCD 收到的图像</summary>
        public List<ScanImage> GetImages(int iRunID, int iCCD)
        {
            lock (m_dicRuns)
            {
                // ToList returns a snapshot, so the caller can iterate while pushes continue. The
                // ScanImage objects and their images are still shared.
                return CcdImages(iRunID, iCCD).ToList();
            }
        }

        public List<ScanImage> GetPreScanImages(int iRunID)
        {
            lock (m_dicRuns)
            {
                List<ScanImage> lst;
                // Unlike GetImages, an unknown run returns a new empty list without creating an
                // entry.
                return m_dicPreScan.TryGetValue(iRunID, out lst) ? lst.ToList() : new List<ScanImage>();
            }
        }
    }
}
