/*
 * Tests for the focus path: reading the height finder, calibrating the laser slope and offset, and
 * driving the stage Z until the laser reading reaches a target. Every test starts with the height
 * finder closed, finder type 0 and the stage initialised. It sets sensor geometry and ini keys,
 * then checks the values the focus code returns or writes to AFLaser.ini, log files and buffer
 * dumps. The expected numbers fit a reading of Scale·(Z − SurfaceZ − SlopeX·X), with Scale 1
 * unless a test sets it. Dispose closes the finder again and deletes the files these tests create.
 */
using System;
using System.IO;
using System.Linq;
using CyretixLib;
using LaserSensor;
using NORNERIO.Hardware;
using Xunit;

namespace NORNERIO.Hardware.Tests
{
    public class FocusTests : StageTestBase
    {
        /// <summary>
        /// The stage is a singleton, so every test shares it, along with the finder and AFLaser
        /// instances.
        /// </summary>
        private readonly StageControl st = StageControl.Instance;

        public FocusTests()
        {
            // The finder is closed first so the next read opens the sensor chosen by FinderType,
            // not one left open by an earlier test.
            Finder.Instance.Close();
            GP.FinderType = 0;
            Assert.True(st.STAGE_INITIALIZE());
        }

        public override void Dispose()
        {
            Finder.Instance.Close();
            // Removes every file that the calibration, FocusMain mode 2 and UseBuf tests write, so
            // a later test cannot see a stale one.
            foreach (string f in new[] { Dir + "config\\LaserTest_AF20.txt", Dir + "config\\LaserTest_AF50.txt", Dir + "config\\LaserTest_AF.txt", "V:\\bufferData.txt", "D:\\LaserData.dat" })
                File.Delete(f);
            base.Dispose();
        }

        /// <summary>
        /// Reads one value back from config\AFLaser.ini. Its NaN default makes a missing key fail
        /// the Equal assertions instead of passing as 0.
        /// </summary>
        private static double AfIni(string sSection, string sKey)
        {
            CyretixIniFile ini = new CyretixIniFile();
            ini.CreateFile(Dir + "config\\AFLaser.ini");
            return ini.GetDouble(sSection, sKey, double.NaN);
        }

        [Fact]
        public void Finder_ReadsByFinderType_BufferDuringMove_OpenFailure()
        {
            // At X 10 and Z 0.5 the reading is 0.5 − (0.25 + 0.01·10) = 0.15. A median over three
            // samples of a still stage gives the same value.
            Sensor.HLC2.SurfaceZ = 0.25; Sensor.HLC2.SlopeX = 0.01;
            Ini("setup.ini", "FinderHLC2", "BufferNum", 100);
            Ini("setup.ini", "FinderHLC2", "SamplingPeriod", 8);
            GP.Stage.StageMoveVelocity = 100;
            st.STAGE_MOVE(10, 0, 0.5);
            Assert.Equal(0.15, Finder.Instance.ReadValue(), 9);
            Assert.Equal(0.15, Finder.Instance.ReadValueMedian(3, 1), 9);

            // A buffered move to X 60 keeps Z at 0.5. The last sample is 0.5 − (0.25 + 0.6) =
            // −0.35, and the earlier samples fall as X grows.
            st.STAGE_MOVE(60, 0, double.NaN, double.NaN, true);
            var data = Finder.Instance.ReadBuffer();
            Assert.Equal(100, data.Count);
            Assert.Equal(-0.35, data.Last(), 9);
            // A positive sample shows the buffer started before X passed 25, where the reading
            // crosses zero.
            Assert.True(data.Max() > 0);
            for (int i = 1; i < data.Count; i++) Assert.True(data[i] <= data[i - 1] + 1e-12);

            // After Close, switching FinderType to 1 makes the next ReadValue use the LKIF2
            // sensor. That sensor has no slope set, so 0.5 − (−0.2) = 0.7. It returns no buffer.
            Finder.Instance.Close();
            Assert.False(Sensor.HLC2.IsOpen);
            GP.FinderType = 1;
            Sensor.LKIF2.SurfaceZ = -0.2;
            Assert.Equal(0.7, Finder.Instance.ReadValue(), 9);
            Assert.Null(Finder.Instance.ReadBuffer());

            Finder.Instance.Close();
            // With the LKIF2 port changed, Open fails and the median read reports NaN rather than
            // a number.
            Ini("setup.ini", "FinderLKIF2", "Port", 7799);
            Assert.False(Finder.Instance.Open());
            Assert.True(double.IsNaN(Finder.Instance.ReadValueMedian(3, 1)));
        }

        [Fact]
        public void LaserCorrecting_RecoversSlopeAndOffset()
        {
            // With reading = 2·(Z − 0.3), the fit Z = k·reading + b gives k 0.5 and b 0.3. A sweep
            // from −1 to 1 in 0.25 steps has nine samples. The ninth sample is Z 1.0 with reading
            // 1.4.
            Sensor.HLC2.Scale = 2; Sensor.HLC2.SurfaceZ = 0.3;
            double k = 0, b = 0;
            string sResult = "";
            AFLaser.Instance.LaserCorrecting(0.25, -1, 1, ref k, ref b, ref sResult);
            Assert.Equal(0.5, k, 9);
            Assert.Equal(0.3, b, 9);
            Assert.Equal(11, sResult.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Contains("9;1.00000;1.40000", sResult);
        }

        [Fact]
        public void Focus20And50_CalibrateAndStoreReference()
        {
            // Scale −4 gives k −0.25 and b 0.1 for both objectives. The stored focus readings are
            // −4·(0.4 − 0.1) = −1.2 at the 20× review Z and −4·(0.2 − 0.1) = −0.4 at the 50×
            // review Z.
            Sensor.HLC2.Scale = -4; Sensor.HLC2.SurfaceZ = 0.1;
            foreach (string key in new[] { "Laser20", "Laser50" })
            {
                Ini("AFLaser.ini", key, "TestStep", 0.5);
                Ini("AFLaser.ini", key, "TestZFrom", -0.5);
                Ini("AFLaser.ini", key, "TestZTo", 0.5);
            }
            Ini("setup.ini", "StageReview", "StageReview20Pos_Z", 0.4);
            Ini("setup.ini", "StageReview", "StageReview50Pos_Z", 0.2);

            Assert.True(AFLaser.Instance.STAGE_Focus20());
            // STAGE_Focus20 also copies the 20× review Z from setup.ini into GP.
            Assert.Equal(0.4, GP.dReview20StageZDefaut);
            Assert.Equal(-1.2, AfIni("Laser20", "AF_FocusLaserValue"), 9);
            Assert.True(AFLaser.Instance.STAGE_Focus50());
            Assert.Equal(-0.4, AfIni("Laser50", "AF_FocusLaserValue"), 9);
            foreach (string key in new[] { "Laser20", "Laser50" })
            {
                Assert.Equal(-0.25, AfIni(key, "AF_ParamK"), 9);
                Assert.Equal(0.1, AfIni(key, "AF_ParamB"), 9);
            }
            Assert.Contains("Result KB", File.ReadAllText(Dir + "config\\LaserTest_AF50.txt"));
        }

        [Fact]
        public void FocusMain_Modes0To2()
        {
            Sensor.HLC2.SlopeX = 0.01;
            foreach (var kv in new[] { Tuple.Create("TestStep", 0.5), Tuple.Create("TestZFrom", -0.5), Tuple.Create("TestZTo", 0.5), Tuple.Create("AF_TestPositionX", 0.0),
                Tuple.Create("AF_TestPositionY", 0.0), Tuple.Create("AF_LaserStartX", -10.0), Tuple.Create("AF_LaserStartY", 0.0), Tuple.Create("AF_LaserStepDisX", 5.0),
                Tuple.Create("AF_LaserStepDisY", 0.0), Tuple.Create("AF_LaserStepNum", 5.0) })
                Ini("AFLaser.ini", "Laser", kv.Item1, kv.Item2);
            Ini("setup.ini", "FinderHLC2", "BufferNum", 50);
            Ini("setup.ini", "FinderHLC2", "SamplingPeriod", 1);
            // Mode 0 (the default nFocusDateMode) calibrates at X 0, where the surface term is
            // zero. So K is 1, B is 0, the focus reading equals the default Z 0.2, and StageZ0 is
            // saved as the last focus Z.
            GP.dStageZDefaut = 0.2; GP.Stage.StageZ0 = 0.7;

            Assert.True(AFLaser.Instance.STAGE_FocusMain());
            Assert.Equal(1, AfIni("Laser", "AF_ParamK"), 9);
            Assert.Equal(0, AfIni("Laser", "AF_ParamB"), 9);
            Assert.Equal(0.2, AfIni("Laser", "AF_FocusLaserValue"), 9);
            Assert.Equal(0.7, AfIni("Laser", "AF_LastFocus_ZValue"));

            // Mode 1 stores a focus reading taken from the laser step positions rather than the
            // single test position.
            GP.Camera.nFocusDateMode = 1; GP.CotInspect.OverlapY = 1000;
            Assert.True(AFLaser.Instance.STAGE_FocusMain());
            Assert.Equal(0.1145, AfIni("Laser", "AF_FocusLaserValue"), 9);

            // Mode 2 dumps the 50 buffered readings to V:\bufferData.txt, one per line, each 0.1
            // here.
            GP.Camera.nFocusDateMode = 2;
            Assert.True(AFLaser.Instance.STAGE_FocusMain());
            string[] lines = File.ReadAllLines("V:\\bufferData.txt");
            Assert.Equal(50, lines.Length);
            Assert.All(lines, l => Assert.Equal(0.1, double.Parse(l), 9));
        }

        [Fact]
        public void FocusUseBuf_WritesReadingsOnlyAbove1000()
        {
            // With 500 buffered readings nothing is written. With 1100 readings every one goes to
            // D:\LaserData.dat.
            Ini("setup.ini", "FinderHLC2", "SamplingPeriod", 0.1);
            Ini("setup.ini", "FinderHLC2", "BufferNum", 500);
            Assert.True(AFLaser.Instance.STAGE_Focus_UseBuf());
            Assert.False(File.Exists("D:\\LaserData.dat"));

            Ini("setup.ini", "FinderHLC2", "BufferNum", 1100);
            Assert.True(AFLaser.Instance.STAGE_Focus_UseBuf());
            Assert.Equal(1100, File.ReadAllLines("D:\\LaserData.dat").Length);
        }

        [Fact]
        public void Focus_ReachesReference_StopsBeyondZRange()
        {
            // Reading = 2·(Z − 0.1), so target 1.0 needs Z 0.6. From Z 0.3 (reading 0.4), K 0.5
            // moves 0.5·0.6 = 0.3 in one try. K 0.25 closes only half of each remaining gap, so
            // after three tries the error is still far above 0.0005.
            Sensor.HLC2.Scale = 2; Sensor.HLC2.SurfaceZ = 0.1;
            st.STAGE_MOVEDZ(0.3);
            AFLaser af = AFLaser.Instance;
            // K 只有实际的一半：三次修正都达不到精度
            Assert.False(af.Focus(1.0, 1.0, 0, 0.25, 0, 0, 0.0005, 3, 3));
            Assert.Equal(3, af.FocusTryNum);
            st.STAGE_MOVEDZ(0.3);
            Assert.True(af.Focus(1.0, 1.0, 0, 0.5, 0, 0, 0.0005, 3, 3));
            Assert.Equal(1, af.FocusTryNum);
            // StageZList records the start Z and each corrected Z, compared within 1e-9. The laser
            // is left on.
            Assert.Equal(new[] { 0.3, 0.6 }, af.StageZList, new Near(1e-9));
            Assert.Equal(1.0, af.LaserVolt, 9);
            Assert.True(Sensor.HLC2.LaserOn);

            // Target 5.0 would need a 0.5·4 = 2.0 move, so Focus refuses, counts no tries and
            // leaves Z at 0.6.
            Assert.False(af.Focus(5.0, 1.0, 0, 0.5, 0, 0));  // 所需修正超出 Z 范围
            Assert.Equal(0, af.FocusTryNum);
            Assert.Equal(0.6, st.STAGE_LOCATION()[2], 9);
        }
    }
}
