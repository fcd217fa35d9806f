using System;
using System.Threading;
using CyretixLib;
using Newtonsoft.Json.Linq;
using NORNERIO.Hardware;
using Stubs.Machine;
using Xunit;

namespace NORNERIO.Hardware.Tests
{
    public class AlignerNetTests
    {
        private static bool IsTrue(byte[] data, string sKey)
        {
            return data != null && data.Length > 0 && (bool)JObject.Parse(System.Text.Encoding.UTF8.GetString(data))[sKey];
        }

        [Fact]
        public void ZMHAligner_ConnectsRetryingLoadsModelAndExchangesCommands()
        {
            string sOldRecipe = GP.RecipeName;
            GP.RecipeName = "RecipeA";
            NetEventLog log = new NetEventLog();
            ZMHAligner zmh = ZMHAligner.Instance;
            NetAlignerServer srv = new NetAlignerServer(7110);
            try
            {
                zmh.ConnetNetAligner("127.0.0.1", 7110, (ev, p) =>
                {
                    log.OnEvent("", ev, p);
                    if (ev == "ALIGNER_IS_READY" && IsTrue((byte[])p[1], "Ready")) zmh.m_WaitReadyEvent.Set();
                    return true;
                });
                Thread.Sleep(200);
                Assert.False(zmh.GetNetConnectStatus());
                srv.Start();
                log.Next("NET_CONNECTED");
                Assert.True(zmh.GetNetConnectStatus());
                Assert.Equal("RecipeA", (string)JObject.Parse(log.NextText("ALIGNER_LOAD_MODEL", "ALIGNER_LOAD_MODEL"))["ModelPath"]);
                Assert.Equal("RecipeA", srv.ModelPath);

                Func<string, object, JObject> send = (sCmd, arg) =>
                {
                    if (arg == null) zmh.SendNetCommand(sCmd); else zmh.SendNetCommand(sCmd, arg);
                    return JObject.Parse(log.NextText(sCmd, sCmd));
                };
                JObject jo = send("ALIGNER_DO_ALIGN", null);
                Assert.Equal(37.5, (double)jo["Angle"]);
                Assert.Equal("W0001", (string)jo["WaferID"]);
                Assert.Equal(90.0, (double)send("ALIGNER_ROTATE_WAFER", 90.0)["Angle"]);
                Assert.Equal(45.0, (double)send("ANGLE_RECOVER", 4500.0)["Angle"]);
                Assert.Equal(128, (int)send("ALIGNER_GET_IMAGE", "128")["Gray"]);
                Assert.Equal(12.0, (double)send("ALIGNER_Z_ETZERO", null)["ZBefore"]);
                Assert.True(zmh.NET_CHECK_ALIGNER_PICK_READY(2000));
                Assert.True((bool)send("ALIGNER_PICKED_WAFER", null)["Result"]);
                Assert.False(zmh.NET_CHECK_ALIGNER_PICK_READY(300)); // 晶圆已取走，Aligner 未就绪：超时

                Assert.Equal(90.0, (double)srv.RequestsOf("ALIGNER_ROTATE_WAFER")[0]["RotateAngle"]);
                Assert.Equal(4500.0, (double)srv.RequestsOf("ANGLE_RECOVER")[0]["nAnglePulseToRecover"]);
                Assert.Equal("128", (string)srv.RequestsOf("ALIGNER_GET_IMAGE")[0]["LightValue"]);
                Assert.Equal(new[] { 2000, 300 }, srv.RequestsOf("ALIGNER_IS_READY").ConvertAll(j => (int)j["DelayTime"]));
                Assert.Equal(0.0, srv.Z);

                srv.Stop();
                log.Next("NET_DISCONNECTED");
                Assert.False(zmh.GetNetConnectStatus());
            }
            finally
            {
                zmh.Free();
                srv.Stop();
                GP.RecipeName = sOldRecipe;
            }
        }

        [Fact]
        public void CowAligner_PrealignReadyStatusAndDisconnect()
        {
            NetEventLog log = new NetEventLog();
            CowAligner cow = CowAligner.Instance;
            NetAlignerServer srv = new NetAlignerServer(7111) { ModelPath = "COW" };
            try
            {
                srv.Start();
                cow.ConnetNetAligner("127.0.0.1", 7111, (ev, p) =>
                {
                    log.OnEvent("", ev, p);
                    if (ev == "ALIGNER_PREALIGN" && IsTrue((byte[])p[1], "Result")) cow.m_WaitReadyEvent.Set();
                    return true;
                });
                Assert.True(NetEventLog.WaitFor(() => srv.Clients.Count == 1 && cow.GetNetConnectStatus()));

                cow.SendNetCommand("ALIGNER_PREALIGN");
                Assert.True(cow.NET_CHECK_ALIGNER_PICK_READY(3000));
                Assert.Equal(37.5, (double)JObject.Parse(log.NextText("ALIGNER_PREALIGN", "ALIGNER_PREALIGN"))["Angle"]);
                cow.SendNetCommand("ANGLE_RECOVER", 1000);
                Assert.Equal(350.0, (double)JObject.Parse(log.NextText("ANGLE_RECOVER", "ANGLE_RECOVER"))["Angle"]);
                cow.SendNetCommand("ALIGNER_Z_ETZERO");
                Assert.Equal(12.0, (double)JObject.Parse(log.NextText("ALIGNER_Z_ETZERO", "ALIGNER_Z_ETZERO"))["ZBefore"]);
                cow.SendNetCommand("ALIGNER_GET_STATUS");
                JObject st = JObject.Parse(log.NextText("ALIGNER_GET_STATUS", "ALIGNER_GET_STATUS"));
                Assert.Equal(new[] { 350.0, 0.0 }, new[] { (double)st["Angle"], (double)st["Z"] });
                Assert.Equal(1000, (int)srv.RequestsOf("ANGLE_RECOVER")[0]["nAnglePulseToRecover"]);

                cow.DisConnetNetAligner();
                Assert.True(NetEventLog.WaitFor(() => srv.Clients.Count == 0));
                Assert.False(cow.GetNetConnectStatus());
            }
            finally
            {
                cow.Free();
                srv.Stop();
            }
        }
    }
}
