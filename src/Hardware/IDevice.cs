namespace NORNERIO.Hardware
{
    /// <summary>
    /// 可打开/关闭的硬件设备
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Returns true when the device is ready for use.
        /// </summary>
        bool Open();
        void Close();
    }

    /// <summary>
    /// 运动平台
    /// </summary>
    public interface IStage
    {
    }
}
