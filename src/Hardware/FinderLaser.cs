using System;
using CyretixLib;
using LaserSensor;

namespace NORNERIO.Hardware
{
    //激光位移传感器驱动的共同部分
    //连接参数: config\setup.ini [节名] IP, Port
    public abstract class FinderLaser
    {
        protected readonly Sensor mSensor;
        private readonly string mSection;
        private readonly int mDefaultPort;
        protected bool IsOpen = false;

        protected FinderLaser(Sensor sensor, string sSection, int iDefaultPort)
        {
            mSensor = sensor;
            mSection = sSection;
            mDefaultPort = iDefaultPort;
        }

        /// <summary>
        /// The file is re-read on every call, from the config folder under the application base
        /// directory.
        /// </summary>
        protected CyretixIniFile Setup()
        {
            CyretixIniFile inifile = new CyretixIniFile();
            inifile.CreateFile(AppDomain.CurrentDomain.BaseDirectory + "config\\setup.ini");
            return inifile;
        }

        public bool Open()
        {
            if (IsOpen) return true;
            CyretixIniFile inifile = Setup();
            string sIp = inifile.GetString(mSection, "IP", "127.0.0.1");
            int iPort = inifile.GetInt(mSection, "Port", mDefaultPort);
            int iRet = mSensor.Open(sIp, iPort);
            // iRet is overwritten with the SetLaser result, so the log line below reports
            // whichever step failed, whether connecting or switching the laser on.
            if (iRet == Sensor.OK && (iRet = mSensor.SetLaser(true)) != Sensor.OK)
                mSensor.Close();                                        // 已连上但投光失败：释放连接
            if (iRet != Sensor.OK)
            {
                CyretixLog.Instance.WriteLog(string.Format("{0} 打开失败({1}:{2})，错误码{3}", mSection, sIp, iPort, iRet));
                return false;
            }
            IsOpen = true;
            return true;
        }

        public void Close()
        {
            if (!IsOpen) return;
            // The laser is switched off before the connection is dropped.
            mSensor.SetLaser(false);
            mSensor.Close();
            IsOpen = false;
        }

        //投光关闭后读数时重新打开投光
        public double ReadValue()
        {
            if (!IsOpen) return double.NaN;
            // The laser may have been switched off while the sensor stayed open, so it is turned
            // back on before reading.
            if (!mSensor.LaserOn)
                mSensor.SetLaser(true);
            double dValue;
            // NaN also covers a failed read, so callers must test with double.IsNaN rather than
            // comparing against a value.
            if (mSensor.GetValue(out dValue) != Sensor.OK)
                return double.NaN;
            return dValue;
        }
    }
}
