/*
 * Defines GenICam PFNC pixel format codes and derives the byte length of one image row from a
 * format and a pixel width. GetStride takes its bits-per-pixel figure from the format code itself,
 * so no lookup table is needed.
 */
namespace Com.DalleVel.GenICam.PFNC
{
    /// <summary>
    /// GenICam PFNC 像素格式：bit24-31 为颜色通道数，bit16-23 为每像素位数，低 16 位为格式编号
    /// </summary>
    public enum PfncFormat : int
    {
        InvalidPixelFormat = 0,
        Mono8 = 0x01080001,
        Mono10 = 0x01100003,
        /// <summary>
        /// Mono10 through Mono16 and the 10- to 16-bit Bayer codes all carry 0x10 in bits 16-23, so
        /// GetStride counts them as 16 bits, or 2 bytes, per pixel.
        /// </summary>
        Mono12 = 0x01100005,
        Mono14 = 0x01100025,
        Mono16 = 0x01100007,
        BayerGR8 = 0x01080008,
        BayerRG8 = 0x01080009,
        BayerGB8 = 0x0108000A,
        BayerBG8 = 0x0108000B,
        BayerGR10 = 0x0110000C,
        BayerRG10 = 0x0110000D,
        BayerGB10 = 0x0110000E,
        BayerBG10 = 0x0110000F,
        BayerGR12 = 0x01100010,
        BayerRG12 = 0x01100011,
        BayerGB12 = 0x01100012,
        BayerBG12 = 0x01100013,
        BayerGR14 = 0x01100109,
        BayerRG14 = 0x0110010A,
        BayerGB14 = 0x0110010B,
        BayerBG14 = 0x0110010C,
        BayerGR16 = 0x0110002E,
        BayerRG16 = 0x0110002F,
        BayerGB16 = 0x01100030,
        BayerBG16 = 0x01100031,
        RGB8 = 0x02180014,
        BGR8 = 0x02180015,
        RGBa8 = 0x02200016,
        BGRa8 = 0x02200017,
        YUV422_8 = 0x02100032,
        Data32 = 0x0120011A,
    }

    public static class PFNC
    {
        /// <summary>
        /// 一行图像的字节数(按像素位数向上取整到字节)
        /// </summary>
        public static int GetStride(PfncFormat format, int width)
        {
            // For Mono8 (0x01080001) this yields 0x08 = 8 bits, so a 1024-pixel row takes 1024
            // bytes. For RGB8 it yields 0x18 = 24 bits, so 1024 pixels take 3072 bytes.
            // InvalidPixelFormat yields 0, giving a stride of 0.
            int bits = ((int)format >> 16) & 0xFF;
            // Adding 7 before dividing rounds partial bytes up. Every format listed here has a bit
            // count that is a multiple of 8, so the rounding only matters for other codes.
            return (width * bits + 7) / 8;
        }
    }
}
