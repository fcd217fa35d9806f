using System;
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
    //连接参数: config\setup.ini [FinderHLC2] IP, Port, SamplingPeriod(ms), BufferNum
    public class FinderHLC2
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
        private Sensor mSensor = Sensor.HLC2;
        private bool IsOpen = false;
        private double mSamplingPeriod = 0.1;
        private int mBufferNum = 2000;

        private FinderHLC2()
        {
        }

        public bool Open()
        {
            if (IsOpen) return true;
            CyretixIniFile inifile = new CyretixIniFile();
            inifile.CreateFile(AppDomain.CurrentDomain.BaseDirectory + "config\\setup.ini");
            string sIp = inifile.GetString("FinderHLC2", "IP", "127.0.0.1");
            int iPort = inifile.GetInt("FinderHLC2", "Port", 7710);
            mSamplingPeriod = inifile.GetDouble("FinderHLC2", "SamplingPeriod", 0.1);
            mBufferNum = inifile.GetInt("FinderHLC2", "BufferNum", 2000);
            int iRet = mSensor.Open(sIp, iPort);
            if (iRet == Sensor.OK)
                iRet = mSensor.SetLaser(true);
            if (iRet != Sensor.OK)
            {
                CyretixLog.Instance.WriteLog(string.Format("HL-C2 打开失败({0}:{1})，错误码{2}", sIp, iPort, iRet));
                return false;
            }
            IsOpen = true;
            return true;
        }

        public void Close()
        {
            if (!IsOpen) return;
            mSensor.SetLaser(false);
            mSensor.Close();
            IsOpen = false;
        }

        public double ReadValue()
        {
            if (!IsOpen) return double.NaN;
            if (!mSensor.LaserOn)
                mSensor.SetLaser(true);
            double dValue;
            if (mSensor.GetValue(out dValue) != Sensor.OK)
                return double.NaN;
            return dValue;
        }

        /// <summary>
        /// 按采样周期存储BufferNum个读数(例如平台运动过程中)后返回
        /// </summary>
        public BufferResult ReadBuffer()
        {
            if (!IsOpen) return null;
            if (!mSensor.LaserOn)
                mSensor.SetLaser(true);
            if (mSensor.StartStorage(mSamplingPeriod, mBufferNum) != Sensor.OK)
                return null;
            BufferResult result = new BufferResult();
            while (result.lsData.Count < mBufferNum)
            {
                Thread.Sleep(1);
                if (mSensor.GetStorage(result.lsData) != Sensor.OK)
                    return null;
            }
            mSensor.StopStorage();
            return result;
        }

        /// <summary>
        /// 关闭投光，0 = 完成
        /// </summary>
        public int Shoot_Light_Close()
        {
            if (!IsOpen) return -1;
            return mSensor.SetLaser(false);
        }
    }
}
