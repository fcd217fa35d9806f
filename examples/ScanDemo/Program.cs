// 示例：机台应用调用硬件层的一次最小流程（在 stubs/ 的模拟机台上）：
// 初始化IO、平台和相机，跑一次AOI扫描，设置三色灯，打印结果后全部释放。
using System;
using System.Collections.Generic;
using CyretixLib;
using NORNERIO.Hardware;
using Stubs.Machine;
using Stubs.Sdk.Sapera;

class Program
{
    static int Main()
    {
        // Must run before any serial port opens. Under Mono it patches SerialPort so the simulated
        // pty devices can be opened and raise DataReceived; on other runtimes it returns without
        // patching.
        MonoSerialPatch.Install();
        // The simulated camera serial channel stays open for the whole run. The using block
        // disposes it only after every driver below has been released.
        using (new CheetahCamera(SaperaSim.SerialPortName))
        {
            // 配方参数（应用加载配方时设置）
            GP.CameraType = "dalsa";
            GP.RecipeName = "demo";
            GP.StagePort = ACS.SPiiPlusNET.Controller.Sim.Port;
            GP.Camera.ChannelNum = 2;
            GP.AoiLightZ.slightOrder = "1,2,3;4,5,6";
            GP.Stage = new StageParam { StageMoveVelocity = 500, StageScanVelocity = 20, StageXStep = 2, StageYStep = 2 };
            GP.m_lstStartGrabPos = new List<StartGrabPos>
            {
                new StartGrabPos { pointsInLine = 3, ColIndexInRect = 0, RowIndexInRect = 0, LineStartX = 0, LineStartY = 0 },
                new StartGrabPos { pointsInLine = 3, ColIndexInRect = 2, RowIndexInRect = 1, LineStartX = 0, LineStartY = 2 },
            };

            // 图像处理代理：统计收到的 SendBlockGroup
            int nBlockGroups = 0;
            // Local server on port 7900 whose handler accepts every event, giving the client below
            // something to connect to over loopback.
            NetServerOperation.Instance.StartServer(7900, (p, e, a) => true);
            NetClientOperation.Instance.InitNetOperation("127.0.0.1", 7900, (p, e, a) =>
            {
                // Counts only received messages whose command name, passed in a[0], is
                // SendBlockGroup.
                if (e == "NET_RECEIVED" && (string)a[0] == "SendBlockGroup") nBlockGroups++;
                return true;
            });
            // The loop after this call polls every 10 ms until the status reads Connected, with no
            // time limit.
            NetClientOperation.Instance.NetConnect();
            while (NetClientOperation.Instance.m_NetConnectStatus != ConnectStatus.Connected) System.Threading.Thread.Sleep(10);

            CotIOContec.Instance.InitIOContec(false);
            Console.WriteLine("IO:     " + CotIOContec.Instance.bInit);
            Console.WriteLine("Stage:  " + StageControl.Instance.STAGE_INITIALIZE());
            Console.WriteLine("Camera: " + CameraControl.Instance.CAMERA_INITIALIZE(""));

            // Scans AOI 1; the image lookup below passes the same 1 to GetImages.
            CmdSet.STAGE_SCAN_AOI(1);
            SoundAndLightControl.Instance.SetStatus("闪烁,常灭,常开,常灭");
            // Pauses before the counter and the light outputs are read, because nBlockGroups is
            // only raised inside the client callback.
            System.Threading.Thread.Sleep(200);

            for (int i = 0; i < GP.Camera.ChannelNum; i++)
                Console.WriteLine("CCD {0} images: {1}", i, ImageHandler.Instance.GetImages(1, i).Count);
            Console.WriteLine("Block groups sent: " + nBlockGroups);
            double[] pos = StageControl.Instance.STAGE_LOCATION();
            Console.WriteLine("Stage at X {0:F3} Y {1:F3} Z {2:F3}", pos[0], pos[1], pos[2]);
            foreach (string sName in new[] { "DO_GreenLight", "DO_YellowLight_Normal", "DO_YellowLight_Warning", "DO_RedLight", "DO_Beep" })
                Console.WriteLine("{0}: {1}", sName, CotIOContec.Instance.ReadOutDIO(sName));

            // Releases the devices in the reverse order they were started, with the network last.
            CameraControl.Instance.CAMERA_UNINITIALIZE();
            StageControl.Instance.Close();
            CotIOContec.Instance.Free();
            NetClientOperation.Instance.DisConnect();
            NetServerOperation.Instance.Stop();
        }
        return 0;
    }
}
