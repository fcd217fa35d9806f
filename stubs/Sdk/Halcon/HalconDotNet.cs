// Stand-in for MVTec HALCON's .NET interface (HalconDotNet): only the image object, the tuple and the
// two operators this project calls. An HObject here is one single-channel byte image in unmanaged memory.
using System;
using System.Runtime.InteropServices;

namespace HalconDotNet
{
    public class HObject
    {
        internal IntPtr Data;
        internal int Width, Height;
    }

    public class HTuple
    {
        private readonly object m_value;
        public HTuple(object value) { m_value = value; }
        public IntPtr IP { get { return (IntPtr)m_value; } }
        public int I { get { return Convert.ToInt32(m_value); } }
        public static implicit operator int(HTuple t) { return t.I; }
    }

    public static class HOperatorSet
    {
        public static void GenImageConst(out HObject image, HTuple type, HTuple width, HTuple height)
        {
            image = new HObject { Width = width.I, Height = height.I };
            image.Data = Marshal.AllocHGlobal(image.Width * image.Height);
            byte[] zero = new byte[image.Width * image.Height];
            Marshal.Copy(zero, 0, image.Data, zero.Length);
        }

        public static void GetImagePointer1(HObject image, out HTuple pointer, out HTuple type, out HTuple width, out HTuple height)
        {
            pointer = new HTuple(image.Data);
            type = new HTuple("byte");
            width = new HTuple(image.Width);
            height = new HTuple(image.Height);
        }
    }
}
