/*
 * Singleton for the LK (LKIF2) laser displacement sensor. It adds nothing to FinderLaser except
 * its sensor type, the FinderLKIF2 section of setup.ini and the default port 7711.
 */
using LaserSensor;

namespace NORNERIO.Hardware
{
    //激光位移传感器 LK (LKIF2)
    //连接参数: config\setup.ini [FinderLKIF2] IP, Port
    public class FinderLKIF2 : FinderLaser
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

        private FinderLKIF2() : base(Sensor.LKIF2, "FinderLKIF2", 7711)
        {
        }
    }
}
