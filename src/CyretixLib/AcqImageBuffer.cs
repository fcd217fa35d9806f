/*
 * Allocates a new single-channel byte image per frame through HALCON. It reads the width and
 * height globals at call time, and each call returns a separate image owned by the caller.
 */
using HalconDotNet;

namespace CyretixLib
{
    /// <summary>
    /// 采集图像缓存：为每帧分配一张 GP.ImgWidth_CCDWidth x GP.ImgHeight_FrameLines 的单通道字节图像
    /// </summary>
    public class AcqImageBuffer
    {
        private static readonly AcqImageBuffer m_instance = new AcqImageBuffer();
        public static AcqImageBuffer Instance { get { return m_instance; } }

        public HObject GetImageBuffer()
        {
            HObject image;
            // Nothing is reused: a change to GP.ImgWidth_CCDWidth or GP.ImgHeight_FrameLines
            // affects only buffers requested after it. At the defaults of 1024 x 512, each call
            // allocates 524,288 pixels.
            HOperatorSet.GenImageConst(out image, new HTuple("byte"), new HTuple(GP.ImgWidth_CCDWidth), new HTuple(GP.ImgHeight_FrameLines));
            return image;
        }
    }
}
