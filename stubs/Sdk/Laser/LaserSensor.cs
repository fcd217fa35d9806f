// Stand-in for the laser displacement sensors' vendor libraries that FinderHLC2 (HL-C2 controller) and FinderLKIF2
// (LK controller through LKIF2) call. Each simulated sensor head measures the distance from its own surface
// (height SurfaceZ, tilted by SlopeX/SlopeY over the stage's X/Y) to the simulated ACS stage's Z axis, times Scale
// (reading units per mm); outside +-Range it has no reading. It stores samples at a fixed period while storage runs.
using System;
using System.Collections.Generic;
using ACS.SPiiPlusNET;

namespace LaserSensor
{
    public class Sensor
    {
        public const int OK = 0, ERR_NOT_OPEN = 1, ERR_CONNECT = 2, ERR_LASER_OFF = 3, ERR_OUT_OF_RANGE = 4, ERR_NO_STORAGE = 5;
        public static readonly Sensor HLC2 = new Sensor(7710), LKIF2 = new Sensor(7711);

        public string Address = "127.0.0.1";
        public int Port;
        public double SurfaceZ = 0, SlopeX = 0, SlopeY = 0, Scale = 1, Range = 5;
        public bool IsOpen { get; private set; }
        public bool LaserOn { get; private set; }

        private double m_StoreStart, m_StorePeriod;
        private int m_StoreNum = -1;
        private readonly List<double> m_Store = new List<double>();

        private Sensor(int iPort) { Port = iPort; }

        private double Measure(double t)
        {
            Controller c = Controller.Sim;
            double d = (c.PositionAt(2, t) - (SurfaceZ + SlopeX * c.PositionAt(0, t) + SlopeY * c.PositionAt(1, t))) * Scale;
            return Math.Abs(d) <= Range ? d : double.NaN;
        }

        public int Open(string sAddress, int iPort)
        {
            if (sAddress != Address || iPort != Port) return ERR_CONNECT;
            IsOpen = true;
            return OK;
        }
        public int Close()
        {
            if (!IsOpen) return ERR_NOT_OPEN;
            IsOpen = LaserOn = false;
            m_StoreNum = -1;
            return OK;
        }
        /// <summary>投光开/关</summary>
        public int SetLaser(bool bOn)
        {
            if (!IsOpen) return ERR_NOT_OPEN;
            LaserOn = bOn;
            return OK;
        }
        public int GetValue(out double dValue)
        {
            dValue = double.NaN;
            if (!IsOpen) return ERR_NOT_OPEN;
            if (!LaserOn) return ERR_LASER_OFF;
            dValue = Measure(Controller.Now);
            return double.IsNaN(dValue) ? ERR_OUT_OF_RANGE : OK;
        }
        /// <summary>开始存储：每dPeriodMs取一个样，存满iNum个为止</summary>
        public int StartStorage(double dPeriodMs, int iNum)
        {
            if (!IsOpen) return ERR_NOT_OPEN;
            if (!LaserOn) return ERR_LASER_OFF;
            lock (m_Store)
            {
                m_Store.Clear();
                m_StoreStart = Controller.Now;
                m_StorePeriod = dPeriodMs / 1000;
                m_StoreNum = iNum;
            }
            return OK;
        }
        /// <summary>读取已存储的样本(到当前时刻为止)</summary>
        public int GetStorage(List<double> lsData)
        {
            if (!IsOpen) return ERR_NOT_OPEN;
            lock (m_Store)
            {
                if (m_StoreNum < 0) return ERR_NO_STORAGE;
                double tNow = Controller.Now;
                for (double t = m_StoreStart + m_Store.Count * m_StorePeriod; t <= tNow && m_Store.Count < m_StoreNum; t = m_StoreStart + m_Store.Count * m_StorePeriod)
                    m_Store.Add(LaserOn ? Measure(t) : double.NaN);
                lsData.Clear();
                lsData.AddRange(m_Store);
            }
            return OK;
        }
        public int StopStorage()
        {
            if (!IsOpen) return ERR_NOT_OPEN;
            lock (m_Store) m_StoreNum = -1;
            return OK;
        }
    }
}
