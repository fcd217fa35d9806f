using System;
using System.Runtime.InteropServices;
using Com.DalleVel.GenICam.PFNC;

namespace Com.DalleVel.FrameGrabber
{
    /// <summary>
    /// Counters are volatile so other threads see the latest stored value. Clone returns a snapshot
    /// of both counters.
    /// </summary>
    public class GrabImageStatisticsArgs : ICloneable
    {
        public volatile uint BufferReadyCount;
        public volatile uint BufferProcessedCount;

        /// <summary>
        /// Clear all members to 0.
        /// </summary>
        public void Clear()
        {
            this.BufferReadyCount = 0;
            this.BufferProcessedCount = 0;
        }

        /// <summary>
        /// Implement the <Clone> method.
        /// </summary>
        public object Clone()
        {
            GrabImageStatisticsArgs clone = new GrabImageStatisticsArgs();
            clone.BufferReadyCount = this.BufferReadyCount;
            clone.BufferProcessedCount = this.BufferProcessedCount;
            return clone;
        }
    }

    public class GrabImageArgs : EventArgs, ICloneable
    {
        public uint             Index;
        public int              PixelWidth;
        public int              PixelHeight;
        public PfncFormat       PixelFormat;
        public object           Address;

        private int InnerStride = 0;

        #region Pixel Format
        /// <summary>
        /// Get pixel size in bits.
        /// </summary>
        public int PixelSize
        {
            // Bits 16 to 23 of the PFNC code hold the pixel size in bits. A code with 0x0008 in
            // its upper half gives 8.
            get { return ((int) PixelFormat & 0x00FF0000) >> 16; }
        }
        #endregion

        #region Data Address
        /// <summary>
        /// Get first address of image data in local memory.
        /// </summary>
        public IntPtr Scan0
        {
            get 
            {
                if (this.Address == null) {
                    return IntPtr.Zero;
                } else if (this.Address is IntPtr) {
                    return (IntPtr) this.Address;
                } else {
                    // Any Address that is not an IntPtr is treated as a byte[]. The returned
                    // pointer stays stable only while that array is pinned.
                    return Marshal.UnsafeAddrOfPinnedArrayElement(this.Address as byte[], 0);
                }
            }
        }
        #endregion
        #region Image Stride
        /// <summary>
        /// Gets or sets the byte offset (stride width) between two vertically adjacent pixels.
        /// </summary>
        public int Stride
        {
            get 
            {
                if (this.InnerStride == 0) {
                    // Default stride is bits per row rounded up to a multiple of 32, returned in
                    // bytes. Width 101 at 8 bits gives 808 + 31 = 839, then >> 5 = 26, then << 2 =
                    // 104. Width 100 at 24 bits gives 300.
                    return this.PixelWidth * this.PixelSize + 31 >> 5 << 2 ;
                } else {
                    return this.InnerStride;
                }
            }
            // Setting 0 switches back to the computed default.
            set { this.InnerStride = value; }
        }
        #endregion

        /// <summary>
        /// Clone current instance.
        /// </summary>
        /// <returns>Returns a new instance cloned from current instance.</returns>
        public object Clone()
        {
            GrabImageArgs clone = new GrabImageArgs();
            clone.Index = this.Index;
            clone.PixelWidth = this.PixelWidth;
            clone.PixelHeight = this.PixelHeight;
            clone.PixelFormat = this.PixelFormat;
            // This copies the raw field rather than Stride, so an unset stride stays 0 and is
            // recomputed from the clone's own width and format.
            clone.InnerStride = this.InnerStride;
            // An IntPtr address is shared with the source, while a byte[] is copied so the clone
            // owns its own pixels.
            clone.Address = (this.Address == null || this.Address is IntPtr) ? this.Address : (this.Address as byte[]).Clone();

            return clone;
        }
    }
}
