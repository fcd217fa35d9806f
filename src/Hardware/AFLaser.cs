/*
 * Calibrates and drives the laser-based autofocus of the stage. It sweeps stage Z while reading
 * Finder.Instance, fits a straight line through the (reading, Z) pairs to get a slope K and an
 * offset B, and stores those values and a reference reading at focus in config\AFLaser.ini. The
 * STAGE_Focus* routines chain calibration, INI storage and reference capture for the Laser,
 * Laser20 and Laser50 sections. Focus uses a reference reading and K to move Z in a closed loop
 * until the reading matches. All stage motion goes through StageControl.Instance and all readings
 * through Finder.Instance; Open and Close only forward to Finder.Instance.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using NORNERIO;
using CyretixLib;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;

namespace NORNERIO.Hardware
{
    /// <summary>
    /// Lazy singleton: the constructor is private, so Instance is the only way to get an object,
    /// and the finalizer closes the finder.
    /// </summary>
    public class AFLaser : IDevice
    {
        /// <summary>
        /// 类单例
        /// </summary>
        public static AFLaser Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new AFLaser();
                return mInstance;
            }
        }

        /// <summary>
        /// Latest stage Z and laser reading seen by Focus. StageZList and LaserVoltList keep every
        /// pair from one Focus call, starting with the values before any move, so each list holds
        /// FocusTryNum + 1 entries when Focus returns.
        /// </summary>
        public double StageZ { get; set; } = 0;
        public double LaserVolt { get; set; } = 0;
        public List<double> StageZList = new List<double>();
        public List<double> LaserVoltList = new List<double>();

        /// <summary>
        /// Number of corrective moves made by the last Focus call; it is reset to 0 at the start of
        /// each call.
        /// </summary>
        public double FocusTryNum { get; set; } = 0;
        //构造函数
        private AFLaser()
        {

        }
        //析构函数
        ~AFLaser()
        {
            // Releases the finder when the singleton is garbage-collected.
            Close();
        }
        //初始化相关参数
        public bool Open()
        {
            Finder.Instance.Open();
            return true;
        }
        //参数重置 - 主要在程序关闭的时候重置参数
        public void Close()
        {
            Finder.Instance.Close();
        }
        /// <summary>
        /// Orthogonal (total least squares) line fit: it returns a unit normal (fa, fb) and fc with
        /// fa*x + fb*y + fc = 0, minimising perpendicular rather than vertical distances. Fewer
        /// than two points give false and zeros. Only ax.Length is checked, so ay must be at least
        /// as long as ax.
        /// </summary>
        private bool LineFit(double[] ax, double[] ay, out double fa, out double fb, out double fc)
        {
            //  Return true if the fit succeeded and false if the fit failed.
            int N = ax.Length;
            if (N < 2)
            {
                fa = 0;
                fb = 0;
                fc = 0;
                return false;
            }
            // Centroid of the points; the fitted line passes through it (see fc).
            double avg_x = 0, avg_y = 0;

            for (int i = 0; i < N; i++)
            {
                avg_x += ax[i];
                avg_y += ay[i];
            }
            avg_x /= N;
            avg_y /= N;

            // Entries of the 2x2 scatter matrix [[SXX, SXY], [SXY, SYY]] about the centroid.
            double SXX = 0, SXY = 0, SYY = 0;
            for (int i = 0; i < N; i++)
            {
                SXX += (ax[i] - avg_x) * (ax[i] - avg_x);
                SXY += (ax[i] - avg_x) * (ay[i] - avg_y);
                SYY += (ay[i] - avg_y) * (ay[i] - avg_y);
            }
            // Smaller eigenvalue of the scatter matrix, from the quadratic formula; its
            // eigenvector is the normal of the best line. Example: points (0,0), (1,1), (2,2) give
            // SXX = SYY = SXY = 2, so lambda = (4 - sqrt(0 + 16)) / 2 = 0.
            double lambda = (SXX + SYY - Math.Sqrt((SXX - SYY) * (SXX - SYY) + 4 * SXY * SXY)) / 2;
            // (SXY, lambda - SXX) solves (SXX - lambda)*a + SXY*b = 0, and temp is its length, so
            // (fa, fb) comes out normalised. In the example the vector is (2, -2) and temp =
            // sqrt(8), giving fa ≈ 0.707 and fb ≈ -0.707.
            double temp = Math.Sqrt(SXY * SXY + (lambda - SXX) * (lambda - SXX));
            fa = SXY / temp;
            fb = (lambda - SXX) / temp;
            // Puts the line through the centroid. In the example fc = -0.707*1 + 0.707*1 = 0,
            // which is the line x - y = 0.
            fc = -fa * avg_x - fb * avg_y;

            return true;
        }

        private void MoveToXYZ(double fx, double fy, double fz, double fTheta)
        {
           
            StageControl.Instance.STAGE_MOVE(fx, fy, fz, fTheta,false);
        }

        /// <summary>
        /// Calibrates the laser against stage Z at the current XY. It steps Z through the range,
        /// takes one reading per step, then fits Z = K*reading + B. fParamK and fParamB are only
        /// overwritten when the fit works. sTestResult is replaced with a semicolon-separated log
        /// of the sweep followed by the resulting K and B.
        /// </summary>
        public void LaserCorrecting(double fTestStep, double fTestZFrom, double fTestZTo, ref double fParamK, ref double fParamB, ref string sTestResult)
        {
            List<double> Zx = new List<double>();
            List<double> DLCodeVolt = new List<double>();

            sTestResult = "Index;X;Y;Z;V\r\n";

            // fTestStep must be positive for the loop to end. If fTestZFrom > fTestZTo, no samples
            // are taken, the fit fails and K and B stay unchanged. With step 0.1 from -1 to 1 the
            // sweep takes about 21 samples; repeated addition can drift, so the end sample may be
            // lost.
            for (double dTestZ = fTestZFrom; dTestZ <= fTestZTo; dTestZ += fTestStep)
            {
                // Absolute Z move; the second argument is the speed parameter and is 0 here. The
                // 10 ms pause comes before the reading is sampled.
                StageControl.Instance.STAGE_MOVEDZ(dTestZ, 0);
              
                Thread.Sleep(10);
                double dReadLaser = Finder.Instance.ReadValue();
                Zx.Add(dTestZ);
                DLCodeVolt.Add(dReadLaser);

                CyretixLog.Instance.WriteLog(string.Format("ICW-focus:激光测距仪校准计算：{0}-{1}", dTestZ,dReadLaser));

                // Each row holds the sample count so far, Z and the reading, with Z and the
                // reading to five decimals.
                sTestResult += string.Format("{0};{1:F5};{2:F5}\r\n", Zx.Count, dTestZ, dReadLaser);
            }
            double a, b, c;
            // Readings are passed as x and Z as y, so a*V + b*Z + c = 0 solves to Z = (-a/b)*V +
            // (-c/b). A b near zero means Z does not depend on the reading, so that case is
            // rejected. Example: readings 0, 1, 2 at Z 0, 0.5, 1 give a ≈ 0.447, b ≈ -0.894 and c
            // = 0, so K = 0.5 and B = 0.
            if (LineFit(DLCodeVolt.ToArray(), Zx.ToArray(), out a, out b, out c) && Math.Abs(b) > double.Epsilon)   // 拟合失败保留原K、B
            {
                fParamK = -a / b;
                fParamB = -c / b;
            }
            sTestResult += string.Format("Result KB:{0};{1}\r\n", fParamK, fParamB);
        }

        /// <summary>
        /// Runs LaserCorrecting at the current stage XY with sweep settings taken from section key
        /// of config\AFLaser.ini, using defaults of step 0.1 and range -1 to 1.
        /// </summary>
        public void LaserCorrectingX(string key,  ref double fParamK, ref double fParamB, ref string sTestResult)
        {
            CyretixIniFile setFile = new CyretixIniFile();
            string inifile = AppDomain.CurrentDomain.BaseDirectory + @"config\AFLaser.ini";
            setFile.CreateFile(inifile);//不存在则重新创建INI文件


            double dTestStep = setFile.GetDouble(key, "TestStep",0.1);
            double dTestZFrom = setFile.GetDouble(key, "TestZFrom", -1d);
            double dTestZTo = setFile.GetDouble(key, "TestZTo", 1d);

            LaserCorrecting(dTestStep, dTestZFrom, dTestZTo, ref fParamK, ref fParamB, ref sTestResult);
        }

        /// <summary>
        /// Same as LaserCorrectingX, but it first moves the stage to the given X and Y, passing NaN
        /// for Z and theta.
        /// </summary>
        public void LaserCorrecting(string key, double position_x_value,double position_y_value, ref double fParamK, ref double fParamB, ref string sTestResult)
        {
            CyretixIniFile setFile = new CyretixIniFile();
            string inifile = AppDomain.CurrentDomain.BaseDirectory + @"config\AFLaser.ini";
            setFile.CreateFile(inifile);//不存在则重新创建INI文件


            double dTestStep = setFile.GetDouble(key, "TestStep", 0.1);
            double dTestZFrom = setFile.GetDouble(key, "TestZFrom", -1d);
            double dTestZTo = setFile.GetDouble(key, "TestZTo", 1d);

            StageControl.Instance.STAGE_MOVE(position_x_value, position_y_value, double.NaN,double.NaN,false);
            LaserCorrecting(dTestStep, dTestZFrom, dTestZTo, ref fParamK, ref fParamB, ref sTestResult);
        }

        //聚焦
        public bool STAGE_Focus_UseBuf()
        {
            CyretixIniFile setFile = new CyretixIniFile();
            string inifile = AppDomain.CurrentDomain.BaseDirectory + @"config\AFLaser.ini";
            setFile.CreateFile(inifile);//不存在则重新创建INI文件
            


            // Records a laser trace along a fixed path. The stage goes to (-10, 16) at the default
            // Z, then a background task drives it to (-80, -52) while this thread reads the finder
            // buffer.
            StageControl.Instance.STAGE_MOVE(-10, 16, GP.dStageZDefaut, double.NaN, false);
            var task = Task.Factory.StartNew(() => {
                StageControl.Instance.STAGE_MOVE(-80, -52, GP.dStageZDefaut, double.NaN, false);
                return true;
            });

            var smallData = Finder.Instance.ReadBuffer();
            // Waiting here makes sure the move has finished before the buffer data is used.
            Task.WaitAll(task);




            // The trace is written only when it has more than 1000 samples, one value per line,
            // overwriting any earlier file; the method returns true either way.
            if (smallData.Count > 1000)
            {
                string filePath = @"D:\LaserData.dat";
                StreamWriter sw = new StreamWriter(filePath, false);
                for (int ind = 0; ind < smallData.Count; ind++)
                {
                    sw.WriteLine(string.Format("{0}", smallData[ind]));
                }
                sw.Close();
                sw.Dispose();
            }
            return true;
        }


        /// <summary>
        /// Recalibrates the Laser20 section and captures its reference. It loads this section's
        /// review Z from setup.ini into GP.dReview20StageZDefaut, refits K and B through
        /// LaserCorrectingX starting from the stored values, and saves them with the sweep log. It
        /// then moves to the review Z and stores the median reading there as AF_FocusLaserValue. It
        /// always returns true.
        /// </summary>
        public bool STAGE_Focus20()
        {
            CyretixIniFile setFile = new CyretixIniFile();
            string inifile = AppDomain.CurrentDomain.BaseDirectory + @"config\setup.ini";
            setFile.CreateFile(inifile);//不存在则重新创建INI文件


            GP.dReview20StageZDefaut = setFile.GetDouble("StageReview", "StageReview20Pos_Z", 0);

            // CreateFile is called again with AFLaser.ini before any Laser20 key is read or
            // written.
            inifile = AppDomain.CurrentDomain.BaseDirectory + @"config\AFLaser.ini";
            setFile.CreateFile(inifile);//不存在则重新创建INI文件
            

            double dParamK = setFile.GetDouble("Laser20", "AF_ParamK", 1);
            double dParamB = setFile.GetDouble("Laser20", "AF_ParamB", 0);

            string sTestResult = "";
            // The stored K and B are passed in so they stay unchanged if the fit fails.
            AFLaser.Instance.LaserCorrectingX("Laser20", ref dParamK, ref dParamB, ref sTestResult);
            setFile.WriteDouble("Laser20", "AF_ParamK", dParamK);
            setFile.WriteDouble("Laser20", "AF_ParamB", dParamB);
            System.IO.File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"config\LaserTest_AF20.txt", sTestResult, Encoding.UTF8);
            if (GP.DebugMode)
                Debug.WriteLine(string.Format("ICW-focus:激光测20距仪校准系数：{0}-{1}", dParamK, dParamB));

            StageControl.Instance.STAGE_MOVEDZ(GP.dReview20StageZDefaut, 0);
            double dKiLaserReadRefVal = Finder.Instance.ReadValueMedian(5, 1);
            setFile.WriteDouble("Laser20", "AF_FocusLaserValue", dKiLaserReadRefVal);
            return true;
        }


        /// <summary>
        /// Mirror of STAGE_Focus20 for the Laser50 section, the StageReview50Pos_Z review height
        /// and config\LaserTest_AF50.txt.
        /// </summary>
        public bool STAGE_Focus50()
        {
            CyretixIniFile setFile = new CyretixIniFile();
            string inifile = AppDomain.CurrentDomain.BaseDirectory + @"config\setup.ini";
            setFile.CreateFile(inifile);//不存在则重新创建INI文件


            GP.dReview50StageZDefaut = setFile.GetDouble("StageReview", "StageReview50Pos_Z", 0);

            inifile = AppDomain.CurrentDomain.BaseDirectory + @"config\AFLaser.ini";
            setFile.CreateFile(inifile);//不存在则重新创建INI文件


            double dParamK = setFile.GetDouble("Laser50", "AF_ParamK", 1);
            double dParamB = setFile.GetDouble("Laser50", "AF_ParamB", 0);

            string sTestResult = "";
            AFLaser.Instance.LaserCorrectingX("Laser50", ref dParamK, ref dParamB, ref sTestResult);
            setFile.WriteDouble("Laser50", "AF_ParamK", dParamK);
            setFile.WriteDouble("Laser50", "AF_ParamB", dParamB);
            System.IO.File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"config\LaserTest_AF50.txt", sTestResult, Encoding.UTF8);
            if (GP.DebugMode)
                Debug.WriteLine(string.Format("ICW-focus:激光测50距仪校准系数：{0}-{1}", dParamK, dParamB));

            StageControl.Instance.STAGE_MOVEDZ(GP.dReview50StageZDefaut, 0);

            double dKiLaserReadRefVal = Finder.Instance.ReadValueMedian(5, 1);
            setFile.WriteDouble("Laser50", "AF_FocusLaserValue", dKiLaserReadRefVal);
            return true;
        }


        /// <summary>
        /// Calibrates the main Laser section and derives its reference reading. K and B are
        /// refitted at AF_TestPositionX/Y and saved with the sweep log. The stage then returns to
        /// GP.dStageZDefaut and samples along a diagonal line of points. GP.Camera.nFocusDateMode
        /// picks how the samples become AF_FocusLaserValue. It always returns true, even when too
        /// few valid readings leave nothing written.
        /// </summary>
        public bool STAGE_FocusMain()
        {
            CyretixIniFile setFile = new CyretixIniFile();
            string inifile = AppDomain.CurrentDomain.BaseDirectory + @"config\AFLaser.ini";
            setFile.CreateFile(inifile);//不存在则重新创建INI文件

            double dParamK = setFile.GetDouble("Laser", "AF_ParamK", 1);
            double dParamB = setFile.GetDouble("Laser", "AF_ParamB", 0);

            double dTestPositionX = setFile.GetDouble("Laser", "AF_TestPositionX", 1.5);
            double dTestPositionY = setFile.GetDouble("Laser", "AF_TestPositionY", 1.5);
            double dTestPositionZ = setFile.GetDouble("Laser", "AF_TestPositionZ", 0);
            string sTestResult = "";
            AFLaser.Instance.LaserCorrecting("Laser", dTestPositionX, dTestPositionY, ref dParamK, ref dParamB, ref sTestResult);
            setFile.WriteDouble("Laser", "AF_ParamK", dParamK);
            setFile.WriteDouble("Laser", "AF_ParamB", dParamB);
            System.IO.File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"config\LaserTest_AF.txt", sTestResult, Encoding.UTF8);
            CyretixLog.Instance.WriteLog(string.Format("ICW-focus:激光测距仪校准系数：{0}-{1}", dParamK, dParamB));
            

            double dLaserStartX = setFile.GetDouble("Laser", "AF_LaserStartX", -70);
            double dLaserStartY = setFile.GetDouble("Laser", "AF_LaserStartY", -40);
            double dLaserStepDisX = setFile.GetDouble("Laser", "AF_LaserStepDisX", 4);
            double dLaserStepDisY = setFile.GetDouble("Laser", "AF_LaserStepDisY", 4);
            // Points lie at start + i*step. With the defaults, the nine points run from (-70, -40)
            // to (-38, -8), 4 apart on each axis.
            int iLaserDisNum = setFile.GetInt("Laser", "AF_LaserStepNum", 9);//激光距离设定

            StageControl.Instance.STAGE_MOVEDZ(GP.dStageZDefaut, 0);

            List<double> allZpData = new List<double>(); //存储Z值得赋值       

            // Mode 0: one median reading per point; NaN or infinite readings are logged and
            // dropped.
            if (GP.Camera.nFocusDateMode == 0)
            {
                //单驻点聚焦 （9点-聚焦方式一）
                List<double> laserCameraData = new List<double>(); //存储读到的Z值 
                //先获取各位置点的ReadVolt
                for (int i = 0; i < iLaserDisNum; i++)
                {
                    double thisPx = dLaserStartX + i * dLaserStepDisX;
                    double thisPy = dLaserStartY + i * dLaserStepDisY;

                    StageControl.Instance.STAGE_MOVE(thisPx, thisPy, double.NaN, double.NaN, false);
                    double thisZValue = Finder.Instance.ReadValueMedian(5, 1);

                    CyretixLog.Instance.WriteLog(string.Format("ICW-focus:激光测距仪读数：{0}", thisZValue));
                    if (double.IsInfinity(thisZValue) || double.IsNaN(thisZValue))
                    {
                        CyretixLog.Instance.WriteLog(string.Format("激光测距仪读数失败!"));
                    }
                    else
                    {
                        laserCameraData.Add(thisZValue);
                    }

                }
                // At least four valid points are needed. After sorting, index Count/2 is the
                // median for odd counts and the upper middle value for even counts: 9 readings
                // give index 4, and 4 readings give index 2. The current GP.Stage.StageZ0 is saved
                // with it.
                if (laserCameraData.Count > 3)
                {
                    laserCameraData.Sort();
                    double dFocusRefiVal = laserCameraData[laserCameraData.Count / 2];
                    setFile.WriteDouble("Laser", "AF_FocusLaserValue", dFocusRefiVal);  //聚焦就固定了（取中间的值）
                    setFile.WriteDouble("Laser", "AF_LastFocus_ZValue", GP.Stage.StageZ0);
                    CyretixLog.Instance.WriteLog(string.Format("ICW-focus:主相机激光测距仪参考距离：{0}", dFocusRefiVal));
                }
            }
            else if (GP.Camera.nFocusDateMode == 1)
            {
                //五驻点聚焦 （45点-聚焦方式二）
                for (int i = 0; i < iLaserDisNum; i++)
                {
                    // Mode 1: at each diagonal point, five readings are taken along a short offset
                    // line, and the point's value is the mean of its two smallest valid readings.
                    double thisPx = dLaserStartX + i * dLaserStepDisX;
                    double thisPy = dLaserStartY + i * dLaserStepDisY;

                    List<double> laserCameraData = new List<double>(); //存储读到的Z值 

                    // The X offset comes from OverlapY and the Y offset from OverlapX, each scaled
                    // by 0.0015*0.200 = 0.0003. An overlap of 100 gives 0.03 per sub-step, so the
                    // five readings span offsets 0 to 0.12.
                    double thisMoveOverX = GP.CotInspect.OverlapY * 0.0015 * 0.200;
                    double thisMoveOverY = GP.CotInspect.OverlapX * 0.0015 * 0.200;

                    for (int j = 0; j < 5; j++)
                    {
                        StageControl.Instance.STAGE_MOVE(thisPx + j * thisMoveOverX, thisPy + j * thisMoveOverY, double.NaN, double.NaN, false);
                        double thisZValue = Finder.Instance.ReadValueMedian(5, 1);

                        CyretixLog.Instance.WriteLog(string.Format("ICW-focus:激光测距仪读数：{0}", thisZValue));
                        if (double.IsInfinity(thisZValue) || double.IsNaN(thisZValue))
                        {
                            CyretixLog.Instance.WriteLog(string.Format("激光测距仪读数失败!"));
                        }
                        else
                        {
                            laserCameraData.Add(thisZValue);
                        }

                    }                 
                    // Four or five valid readings are needed. For example, 0.12, 0.10, 0.11, 0.13
                    // sort to 0.10, 0.11, … and give 0.105.
                    if (laserCameraData.Count > 3)
                    {
                        laserCameraData.Sort();
                        double dFocusRefiVal = (laserCameraData[0]+ laserCameraData[1])/2;
                        allZpData.Add(dFocusRefiVal);
                        CyretixLog.Instance.WriteLog(string.Format("第{0}个驻点获取的激光值：{1}", i +1 ,dFocusRefiVal));
                    }
                }
                // The same rule is applied across points: more than three point values are needed,
                // and the mean of the two smallest becomes AF_FocusLaserValue.
                if (allZpData.Count > 3)
                {
                    allZpData.Sort();
                    double dFocusRefiVal = (allZpData[0] + allZpData[1]) / 2;
                    setFile.WriteDouble("Laser", "AF_FocusLaserValue", dFocusRefiVal);
                    setFile.WriteDouble("Laser", "AF_LastFocus_ZValue", GP.Stage.StageZ0);
                    CyretixLog.Instance.WriteLog(string.Format("ICW-focus:主相机激光测距仪参考距离：{0}", dFocusRefiVal));
                }

            }
            else
            {
                //两点规律差值聚焦 （2点-聚焦方式三）
                double startX = dLaserStartX;
                double startY = dLaserStartY;
                // The end point is the last diagonal point, start + (n - 1)*step, which is (-38,
                // -8) with the defaults.
                double ptendx = dLaserStartX + (iLaserDisNum - 1) * dLaserStepDisX;
                double ptendy = dLaserStartY + (iLaserDisNum - 1) * dLaserStepDisY;


                // Any other mode only records a trace: one move from the first to the last point
                // while the buffer is read. The data is dumped to a fixed text file, and no
                // reference reading is written.
                StageControl.Instance.STAGE_MOVE(startX, startY, double.NaN, double.NaN, false);

                System.Threading.Thread.Sleep(100);

                List<double> lsSmallData = null;
                // Parallel.Invoke returns once both actions finish; the reading branch waits 100
                // ms before calling ReadBuffer.
                Parallel.Invoke(() =>
                {
                    StageControl.Instance.STAGE_MOVE(ptendx, ptendy, double.NaN, double.NaN, false);
                }, () =>
                {
                    System.Threading.Thread.Sleep(100);
                    lsSmallData = Finder.Instance.ReadBuffer();
                });
                // lsSmallData stays null if ReadBuffer returned null. Otherwise each value is
                // written on its own line, replacing the file.
                if (lsSmallData != null)
                {
                    StreamWriter sw = new StreamWriter(@"V:\bufferData.txt", false);
                    foreach (double dValue in lsSmallData)
                    {
                        sw.WriteLine(dValue);
                    }
                    sw.Close();
                    sw.Dispose();
                }        
            }
            return true;
        }

        /// <summary>
        /// Closed-loop focus: it turns the gap between the reference reading fRefVlot and the
        /// current reading into a Z move with slope fParamK, repeating up to iFocusTryNun moves.
        /// fParamB does not enter the computation because each step is relative. It returns false
        /// when a needed move exceeds fZRange.
        /// </summary>
        public bool Focus(double fRefVlot, double fZRange, double fZSpeed, double fParamK, double fParamB, int iMoveSleepTime, double fFocusAccuracy = 0.0005, int iFocusTryNun = 3, int iLaserReadNum = 10)
        {
            StageZList.Clear();
            LaserVoltList.Clear();

            double stageZ = 0;
            // Stage Z falls back to 0 when STAGE_LOCATION returns null.
            double[] pos = StageControl.Instance.STAGE_LOCATION(true, true, true);
            if (pos != null)
                stageZ = pos[2];
            StageZList.Add(stageZ);
            StageZ = stageZ;

            double laser_Volt = Finder.Instance.ReadValueMedian(iLaserReadNum, 1);

            LaserVoltList.Add(laser_Volt);
            LaserVolt = laser_Volt;

            FocusTryNum = 0;
            while (FocusTryNum < iFocusTryNun)
            {
                // From the calibration Z = K*V + B, moving by K*(ref - V) should bring the reading
                // to the reference. Example: ref 2.0, reading 1.9 and K 0.5 give +0.05; with
                // accuracy 0.0005 and fZRange 0.1, the stage moves to StageZ + 0.05.
                double StageZRelative = (fRefVlot - laser_Volt) * fParamK;

                if (Math.Abs(StageZRelative) < fFocusAccuracy)
                {
                    break;
                }
                else if (Math.Abs(StageZRelative) > fZRange)
                {
                    CyretixLog.Instance.WriteLog("Focus Fail!");
                    break;
                }
                else
                {
                    // The target is built from the last measured Z, so each step corrects from
                    // where the stage actually stopped.
                    StageControl.Instance.STAGE_MOVEDZ(StageZ + StageZRelative, fZSpeed);
                    // A non-zero result is only reported in debug mode and does not stop the loop.
                    var iResultClose = FinderHLC2.Instance.Shoot_Light_Close();
                    if (iResultClose != 0)
                        if (GP.DebugMode)
                            Debug.WriteLine("$$##%% - 投光关闭失败");
                    // Waits iMoveSleepTime ms before Z and the laser are measured again.
                    Thread.Sleep(iMoveSleepTime);
                    double stageZ1 = 0;
                    double[] pos1 = StageControl.Instance.STAGE_LOCATION(true, true, true);
                    if (pos1 != null)
                        stageZ1 = pos1[2];
                    StageZList.Add(stageZ1);
                    StageZ = stageZ1;
                    laser_Volt = Finder.Instance.ReadValueMedian(iLaserReadNum, 1);
                    LaserVoltList.Add(laser_Volt);
                    LaserVolt = laser_Volt;
                    FocusTryNum++;
                }
            }

            // This check is needed because the reading taken after the final allowed move is never
            // tested inside the loop.
            return Math.Abs((fRefVlot - laser_Volt) * fParamK) < fFocusAccuracy;
        }

        private static AFLaser mInstance = null;
    }
}
