using System;
using CyretixLib;
using LaserSensor;

namespace NORNERIO.Hardware
{
    //激光位移传感器 LK (LKIF2)
    //连接参数: config\setup.ini [FinderLKIF2] IP, Port
    public class FinderLKIF2
    {
        //单例模式
        public static FinderLKIF2 Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new FinderLKIF2();
                return mInstance;
            }
        }
        private static FinderLKIF2 mInstance = null;
        private Sensor mSensor = Sensor.LKIF2;
        private bool IsOpen = false;

        private FinderLKIF2()
        {
        }

        public bool Open()
        {
            if (IsOpen) return true;
            CyretixIniFile inifile = new CyretixIniFile();
            inifile.CreateFile(AppDomain.CurrentDomain.BaseDirectory + "config\\setup.ini");
            string sIp = inifile.GetString("FinderLKIF2", "IP", "127.0.0.1");
            int iPort = inifile.GetInt("FinderLKIF2", "Port", 7711);
            int iRet = mSensor.Open(sIp, iPort);
            if (iRet == Sensor.OK)
                iRet = mSensor.SetLaser(true);
            if (iRet != Sensor.OK)
            {
                CyretixLog.Instance.WriteLog(string.Format("LKIF2 打开失败({0}:{1})，错误码{2}", sIp, iPort, iRet));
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
            double dValue;
            if (!IsOpen || mSensor.GetValue(out dValue) != Sensor.OK)
                return double.NaN;
            return dValue;
        }
    }
}
