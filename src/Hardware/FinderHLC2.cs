/*
 * Singleton driver for the HL-C2 laser displacement sensor. It builds on FinderLaser and adds
 * buffered sampling and a laser-off call. ReadBuffer only works after Open has succeeded. Each
 * call re-reads SamplingPeriod and BufferNum from setup.ini, starts storage on the sensor, then
 * polls GetStorage into one list until it holds BufferNum values. Once storage has started, it is
 * stopped on both the success and the failure path.
 */
using System.Collections.Generic;
using System.Threading;
using CyretixLib;
using LaserSensor;

namespace NORNERIO.Hardware
{
    /// <summary>
    /// 缓存读数结果
    /// </summary>
    public class BufferResult
    {
        public List<double> lsData = new List<double>();
    }

    //激光位移传感器 HL-C2
    //连接参数: config\setup.ini [FinderHLC2] IP, Port；缓存读数: SamplingPeriod(ms), BufferNum
    public class FinderHLC2 : FinderLaser
    {
        //单例模式
        public static FinderHLC2 Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new FinderHLC2();
                return mInstance;
            }
        }
        private static FinderHLC2 mInstance = null;

        /// <summary>
        /// Port 7710 is used only when the FinderHLC2 section of setup.ini has no Port entry.
        /// </summary>
        private FinderHLC2() : base(Sensor.HLC2, "FinderHLC2", 7710)
        {
        }

        /// <summary>
        /// 按采样周期存储BufferNum个读数(例如平台运动过程中)后返回
        /// </summary>
        public BufferResult ReadBuffer()
        {
            if (!IsOpen) return null;
            CyretixIniFile inifile = Setup();
            double dSamplingPeriod = inifile.GetDouble("FinderHLC2", "SamplingPeriod", 0.1);
            int iBufferNum = inifile.GetInt("FinderHLC2", "BufferNum", 2000);
            // Shoot_Light_Close leaves IsOpen true, so the laser may be off here; it is switched
            // back on before sampling starts.
            if (!mSensor.LaserOn)
                mSensor.SetLaser(true);
            if (mSensor.StartStorage(dSamplingPeriod, iBufferNum) != Sensor.OK)
                return null;
            BufferResult result = new BufferResult();
            while (result.lsData.Count < iBufferNum)
            {
                Thread.Sleep(1);
                // GetStorage appends into the same list on every pass. The loop ends only when the
                // list reaches iBufferNum or a call fails.
                if (mSensor.GetStorage(result.lsData) != Sensor.OK)
                {
                    mSensor.StopStorage();
                    return null;
                }
            }
            mSensor.StopStorage();
            return result;
        }

        /// <summary>
        /// 关闭投光，0 = 完成
        /// </summary>
        public int Shoot_Light_Close()
        {
            // Returns -1 when Open has not succeeded; otherwise it returns the sensor's own result
            // code.
            if (!IsOpen) return -1;
            return mSensor.SetLaser(false);
        }
    }
}
