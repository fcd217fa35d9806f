/*
 * Tests drive the ZMHAligner and CowAligner singletons against a NetAlignerServer on a loopback
 * port. Each callback records events in a NetEventLog, which the tests then step through with
 * Next, and afterwards the requests the server received are inspected. The callbacks also set
 * m_WaitReadyEvent when a ready or prealign reply carries a true flag in its JSON payload, which
 * the pick-ready checks are then asserted against.
 */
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
        /// <summary>
        /// The payload is UTF-8 JSON; a null or empty payload counts as false rather than being
        /// parsed.
        /// </summary>
        private static bool IsTrue(byte[] data, string sKey)
        {
            return data != null && data.Length > 0 && (bool)JObject.Parse(System.Text.Encoding.UTF8.GetString(data))[sKey];
        }

        [Fact]
        public void ZMHAligner_ConnectsRetryingLoadsModelAndExchangesCommands()
        {
            // GP.RecipeName is global, so it is saved here and restored in finally; the load-model
            // request must carry it as ModelPath.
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
                // The client is started before the server exists: it stays disconnected until
                // Start, then connects with no second connect call.
                Thread.Sleep(200);
                Assert.False(zmh.GetNetConnectStatus());
                srv.Start();
                log.Next("NET_CONNECTED");
                Assert.True(zmh.GetNetConnectStatus());
                log.Next("ALIGNER_LOAD_MODEL", "ALIGNER_LOAD_MODEL");
                Assert.Equal("RecipeA", (string)srv.RequestsOf("ALIGNER_LOAD_MODEL")[0]["ModelPath"]);

                // 每条命令的回复都到了 Aligner 的回调
                Action<string, object> send = (sCmd, arg) =>
                {
                    if (arg == null) zmh.SendNetCommand(sCmd); else zmh.SendNetCommand(sCmd, arg);
                    log.Next(sCmd, sCmd);
                };
                send("ALIGNER_DO_ALIGN", null);
                send("ALIGNER_ROTATE_WAFER", 90.0);
                send("ANGLE_RECOVER", 4500.0);
                send("ALIGNER_GET_IMAGE", "128");
                send("ALIGNER_Z_ETZERO", null);
                // The timeouts passed to the two pick-ready checks (2000, then 300) reappear as
                // DelayTime in the server's ALIGNER_IS_READY requests, as checked below.
                Assert.True(zmh.NET_CHECK_ALIGNER_PICK_READY(2000));
                send("ALIGNER_PICKED_WAFER", null);
                Assert.False(zmh.NET_CHECK_ALIGNER_PICK_READY(300)); // 晶圆已取走，Aligner 未就绪：超时

                Assert.Equal(90.0, (double)srv.RequestsOf("ALIGNER_ROTATE_WAFER")[0]["RotateAngle"]);
                Assert.Equal(4500.0, (double)srv.RequestsOf("ANGLE_RECOVER")[0]["nAnglePulseToRecover"]);
                Assert.Equal("128", (string)srv.RequestsOf("ALIGNER_GET_IMAGE")[0]["LightValue"]);
                Assert.Equal(new[] { 2000, 300 }, srv.RequestsOf("ALIGNER_IS_READY").ConvertAll(j => (int)j["DelayTime"]));

                // The server is stopped here to observe the disconnect event; finally stops it
                // again in case an assertion failed earlier.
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
                // Here the server already listens, so the test only waits until exactly one client
                // is registered and the aligner reports connected.
                Assert.True(NetEventLog.WaitFor(() => srv.Clients.Count == 1 && cow.GetNetConnectStatus()));

                cow.SendNetCommand("ALIGNER_PREALIGN");
                Assert.True(cow.NET_CHECK_ALIGNER_PICK_READY(3000));
                log.Next("ALIGNER_PREALIGN", "ALIGNER_PREALIGN");
                cow.SendNetCommand("ANGLE_RECOVER", 1000);
                log.Next("ANGLE_RECOVER", "ANGLE_RECOVER");
                cow.SendNetCommand("ALIGNER_Z_ETZERO");
                log.Next("ALIGNER_Z_ETZERO", "ALIGNER_Z_ETZERO");
                cow.SendNetCommand("ALIGNER_GET_STATUS");
                log.Next("ALIGNER_GET_STATUS", "ALIGNER_GET_STATUS");
                Assert.Equal(1000, (int)srv.RequestsOf("ANGLE_RECOVER")[0]["nAnglePulseToRecover"]);

                // The server must see the client leave, not just the aligner flag change.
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
