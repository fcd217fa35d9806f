/*
 * Holds mutable process-wide settings as static fields with no locking. Other classes read them
 * when they are used: AcqImageBuffer sizes each frame from ImgWidth_CCDWidth and
 * ImgHeight_FrameLines, and the demo fills in camera, stage, light and grab-line values before it
 * scans. A change therefore affects only reads made after it.
 */
using System.Collections.Generic;

namespace CyretixLib
{
    /// <summary>
    /// 全局参数：由上层应用在启动和加载配方时设置，这里只给出缺省值
    /// </summary>
    public static class GP
    {
        /// <summary>
        /// Four comma-separated states, in the same form as the string the demo passes to
        /// SoundAndLightControl.SetStatus.
        /// </summary>
        public static string signal_normal = "常开,常灭,常灭,常灭";
        public static string MachineType = "COW";
        public static string waferlog = "";
        public static string CcfFile = "";
        public static string CameraType = "dalsa";
        public static string RecipeName = "";
        public static string StageIpAddr = "127.0.0.1";
        public static int StagePort = 701;
        public static int FinderType = 0;
        /// <summary>
        /// Together with ImgWidth_CCDWidth, this gives the size of every frame buffer: 1024 x 512
        /// bytes by default.
        /// </summary>
        public static int ImgHeight_FrameLines = 512;
        public static int ImgWidth_CCDWidth = 1024;
        public static double StageReadyX = 0;
        public static double StageReadyY = 0;
        public static double StageReadyZ = 0;
        public static double StageReadyThelta = 0;
        public static double dStageZDefaut = 0;
        public static double dReview20StageZDefaut = 0;
        public static double dReview50StageZDefaut = 0;
        public static bool DebugMode = false;

        /// <summary>
        /// These are single shared instances. Assigning a new object, as the demo does for Stage,
        /// replaces it for every later reader, while already-fetched references keep the old one.
        /// </summary>
        public static CameraParam Camera = new CameraParam();
        public static StageParam Stage = new StageParam();
        public static AoiLightZParam AoiLightZ = new AoiLightZParam();
        public static CotInspectParam CotInspect = new CotInspectParam();
        /// <summary>扫描时每一行的起始抓图位置</summary>
        public static List<StartGrabPos> m_lstStartGrabPos = new List<StartGrabPos>();
    }

    public class CameraParam
    {
        /// <summary>
        /// The demo reads images per CCD index from 0 to ChannelNum - 1, so this count bounds the
        /// channels it reports.
        /// </summary>
        public int ChannelNum = 1;
        public int nFocusDateMode = 0;
    }

    public class StageParam
    {
        public double StageMoveVelocity = 100;
        public double StageScanVelocity = 50;
        public double StageZ0 = 0;
        public double StageThelta0 = 0;
        public double StageXStep = 1;
        public double StageYStep = 1;
    }

    public class AoiLightZParam
    {
        public string slightOrder = "";
    }

    public class CotInspectParam
    {
        public int OverlapX = 0;
        public int OverlapY = 0;
    }

    public class StartGrabPos
    {
        /// <summary>
        /// Each scan line gets one entry. The demo uses two lines of 3 points, the second starting
        /// at Y 2, the same as its StageYStep.
        /// </summary>
        public int pointsInLine;
        public int ColIndexInRect;
        public int RowIndexInRect;
        public double LineStartX;
        public double LineStartY;
    }
}

namespace CyretixTools
{
}
