/*
 * Tests the light controllers, the pulse controller and the code readers against device objects on
 * serial ports COM12 to COM16 and TCP ports 7300 to 7302. Each test opens the singleton
 * controller, sends commands, checks the state the device object recorded and the controller's
 * return values, and closes the controller in a finally block. The network tests also check that
 * dropping the device ends the controller's receive thread, and that closing leaves no client
 * connected.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using NORNERIO.Hardware;
using Stubs.Machine;
using Xunit;

namespace NORNERIO.Hardware.Tests
{
    /// <summary>灯光控制器与读码器：串口设备在 COM12-COM16 的 pty 上，TCP 设备在 127.0.0.1:7300-7302</summary>
    public class LightTests
    {
        static LightTests()
        {
            // Runs once, before any test in this class opens a serial port.
            MonoSerialPatch.Install();
        }

        /// <summary>
        /// Polls every 20 ms for up to 3 seconds, then asserts the condition once more.
        /// </summary>
        private static void WaitFor(Func<bool> cond)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < 3000) Thread.Sleep(20);
            Assert.True(cond());
        }

        private static byte[] Ascii(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        /// <summary>设备断开后接收线程已退出</summary>
        private static bool ReceiveThreadEnded(object o)
        {
            // Reads the non-public instance field threadClient by reflection. The object must have
            // a Thread in that field, or the cast or dereference throws.
            return !((Thread)o.GetType().GetField("threadClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o)).IsAlive;
        }

        [Fact]
        public void BackLight_SetsAndReadsBrightness()
        {
            using (SumFrameLightDevice dev = new SumFrameLightDevice("COM12"))
            {
                Assert.True(BackLight.Instance.Open("COM12", 9600));
                try
                {
                    // 0x1F+200+20+30+40 > 0xFF：校验和的高字节也要对
                    Assert.True(BackLight.Instance.SetbakclightNess(new byte[] { 200, 20, 30, 40 }));
                    Assert.Equal(new byte[] { 200, 20, 30, 40 }, dev.Levels);
                    // GetbacklightNess returns the first of the four levels.
                    Assert.Equal(200, BackLight.Instance.GetbacklightNess());
                    Assert.Equal(0, dev.BadFrames);
                }
                finally
                {
                    BackLight.Instance.Close();
                }
            }
        }

        [Fact]
        public void CircleLight1_SetsAndReadsFourChannels()
        {
            using (SumFrameLightDevice dev = new SumFrameLightDevice("COM13"))
            {
                Assert.True(CircleLightControl_1.Instance.Open("COM13", 9600));
                try
                {
                    Assert.True(CircleLightControl_1.Instance.SetbakclightNess(new byte[] { 1, 2, 128, 255 }));
                    Assert.Equal(new byte[] { 1, 2, 128, 255 }, dev.Levels);
                    Assert.Equal(new[] { 1, 2, 128, 255 }, CircleLightControl_1.Instance.GetCirclelightNess());
                    // 少于四个通道的亮度组不成帧
                    Exception e = Assert.Throws<Exception>(() => CircleLightControl_1.Instance.SetbakclightNess(new byte[] { 9, 9, 9 }));
                    Assert.Equal("设置环形光异常：", e.Message);
                    Assert.Equal(new byte[] { 1, 2, 128, 255 }, dev.Levels);
                }
                finally
                {
                    CircleLightControl_1.Instance.Close();
                }
            }
        }

        [Fact]
        public void CircleLight_SwitchesSetsAndReadsChannels()
        {
            using (DollarLightDevice dev = new DollarLightDevice("COM14"))
            {
                CircleLightControl c = CircleLightControl.Instance;
                // Opening a port that does not exist returns false, and the real port still opens
                // after that.
                Assert.False(c.Open("COM959", 9600));
                Assert.True(c.Open("COM14", 9600));
                try
                {
                    // Channels are numbered from 1 while the device arrays start at 0. The last
                    // argument is the reply the caller treats as success.
                    Assert.True(c.SetChinnelValue(1, 0xA0, "$"));
                    Assert.Equal(0xA0, dev.Intensity[0]);
                    Assert.True(c.OpenChinnelStatus(2, 0, "$"));
                    Assert.True(dev.On[1]);
                    Assert.True(c.CloseChinnelStatus(2, 0, "$"));
                    Assert.False(dev.On[1]);
                    Assert.True(c.SetChinnelStatus(3, 50, "$"));
                    Assert.Equal(50, dev.Intensity[2]);
                    // 设备照做了，但回的不是调用方给的成功标志
                    Assert.False(c.SetChinnelStatus(3, 60, "OK"));
                    Assert.Equal(60, dev.Intensity[2]);
                    // The reply for channel 1 carries A0 in hex followed by the device's XOR
                    // checksum of that text.
                    Assert.Equal("$410A0" + DollarLightDevice.Xor("$410A0"), c.GetChinnelLightness(1, "&"));
                }
                finally
                {
                    c.Close();
                }
            }
        }

        [Fact]
        public void CircleLight_DeviceRefusesBadChannelAndIntensity()
        {
            using (DollarLightDevice dev = new DollarLightDevice("COM14"))
            {
                CircleLightControl c = CircleLightControl.Instance;
                Assert.True(c.Open("COM14", 9600));
                try
                {
                    // 300 = "12C" 三位十六进制，帧长不对；通道 5 不存在
                    Assert.False(c.SetChinnelValue(1, 300, "$"));
                    Assert.Equal(0, dev.Intensity[0]);
                    // An unknown channel gives "0" instead of a reply frame.
                    Assert.Equal("0", c.GetChinnelLightness(5, "&"));
                }
                finally
                {
                    c.Close();
                }
            }
        }

        [Fact]
        public void PulseControl_WritesWidthAndChecksEcho()
        {
            using (PulseDevice dev = new PulseDevice("COM15"))
            {
                PulseControlSet p = PulseControlSet.Instance;
                Assert.True(p.Open("COM15", 9600));
                try
                {
                    // The width is scaled by 2.5 before sending, so 100 becomes 250.
                    Assert.True(p.WriteAndReadCode(1, 100));
                    Assert.Equal(250, dev.Width[0]);
                    // 30000us*2.5 = 75000 超出 16 位：设备设的并回显的是 75000 & 0xFFFF
                    Assert.False(p.WriteAndReadCode(2, 30000));
                    Assert.Equal(75000 & 0xFFFF, dev.Width[1]);
                    // WriteCode does not wait for an echo, so the test polls until the device
                    // holds 1234 unscaled. The next echoed write still succeeds.
                    p.WriteCode(4, 1234);
                    WaitFor(() => dev.Width[3] == 1234);
                    Assert.True(p.WriteAndReadCode(3, 200));
                    dev.Silent = true;  // 设备断电：不用上次的应答
                    Assert.False(p.WriteAndReadCode(3, 200));
                }
                finally
                {
                    p.Close();
                }
            }
        }

        [Fact]
        public void RGBLight_WritesAndReadsCommands()
        {
            RGBLight light = RGBLight.Instance;
            // Port 7301 has no listener, so Open returns false before the device on 7300 exists.
            Assert.False(light.Open("127.0.0.1", 7301)); // 无人监听
            using (RgbLightDevice dev = new RgbLightDevice(7300))
            {
                Assert.True(light.Open("127.0.0.1", 7300));
                try
                {
                    // WriteAndReadCode returns the device's reply text, and G is the second level.
                    Assert.Equal("OK", light.WriteAndReadCode(Ascii("SET G 128\r\n")));
                    Assert.Equal(128, dev.Levels[1]);
                    light.WriteCode(Ascii("ON\r\n"));
                    WaitFor(() => dev.On);
                    dev.Dispose();  // 设备断开连接
                    WaitFor(() => ReceiveThreadEnded(light));
                }
                finally
                {
                    light.Close();
                }
                // Closing the controller drops its connection, so the device's client count falls
                // to 0.
                WaitFor(() => dev.ClientCount == 0);
            }
        }

        [Fact]
        public void CodeReaderNet_ReadsCode()
        {
            using (CodeReaderNetDevice dev = new CodeReaderNetDevice(7302) { Code = "W2026-0815-03" })
            {
                Assert.True(ReaderDlcodeFromNet.Instance.Open("127.0.0.1", 7302));
                try
                {
                    Assert.Equal("W2026-0815-03", ReaderDlcodeFromNet.Instance.ReadCode());
                    dev.Dispose();  // 读码器断开连接
                    WaitFor(() => ReceiveThreadEnded(ReaderDlcodeFromNet.Instance));
                }
                finally
                {
                    ReaderDlcodeFromNet.Instance.Close();
                }
                WaitFor(() => dev.ClientCount == 0);
            }
        }

        [Fact]
        public void CodeReaderCom_ReadsCode()
        {
            // Open fails while nothing is on COM16 and succeeds once the device exists.
            Assert.False(ReaderDlcodeFromCom.Instance.Open("COM16", 9600)); // 设备尚未接上
            using (CodeReaderComDevice dev = new CodeReaderComDevice("COM16") { Code = "W2026-0815-04" })
            {
                Assert.True(ReaderDlcodeFromCom.Instance.Open("COM16", 9600));
                try
                {
                    Assert.Equal("W2026-0815-04", ReaderDlcodeFromCom.Instance.ReadCode());
                    // With no line ending the read gives an empty string. After the pause a normal
                    // reply is read, and only its ending is checked, so text received earlier may
                    // come before the code.
                    dev.End = "";  // 超时内没有行尾：没读到码，之后照常读码
                    Assert.Equal("", ReaderDlcodeFromCom.Instance.ReadCode());
                    Thread.Sleep(300);
                    dev.End = "\n";
                    Assert.EndsWith("W2026-0815-04", ReaderDlcodeFromCom.Instance.ReadCode());
                }
                finally
                {
                    ReaderDlcodeFromCom.Instance.Close();
                }
            }
        }
    }
}
