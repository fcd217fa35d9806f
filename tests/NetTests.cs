/*
 * Runs the network layer over loopback, with the singleton server and a client agent exchanging
 * named string and byte messages. Each side's event callback feeds a NetEventLog queue, and the
 * test thread blocks on that queue until the expected event arrives. Each network test uses its
 * own port and stops the shared server in finally, so the next test can start it again. The last
 * test checks the ini helper: it creates nested folders, rewrites a key in place, matches a
 * lower-case section name and falls back to defaults.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using CyretixLib;
using Newtonsoft.Json.Linq;
using NORNERIO.Hardware;
using Xunit;

namespace NORNERIO.Hardware.Tests
{
    /// <summary>网络事件记录：事件类型、命令名、数据</summary>
    public class NetEventLog
    {
        /// <summary>
        /// Network callback threads fill this collection and the test thread drains it.
        /// BlockingCollection lets Next wait with a timeout instead of polling.
        /// </summary>
        public readonly BlockingCollection<Tuple<string, string, byte[]>> Events = new BlockingCollection<Tuple<string, string, byte[]>>();

        /// <summary>
        /// Has the callback shape passed to StartServer and InitNetOperation. An event carries data
        /// when its type is NET_RECEIVED or its second argument is a byte array, and then p[0] is
        /// the command name and p[1] the payload. Other events, such as NET_CONNECTED, are stored
        /// with an empty command and null data. It returns true in every case.
        /// </summary>
        public bool OnEvent(string sFromPoint, string sEventType, params object[] p)
        {
            bool bData = sEventType == "NET_RECEIVED" || (p.Length > 1 && p[1] is byte[]);
            Events.Add(Tuple.Create(sEventType, bData ? (string)p[0] : "", bData ? (byte[])p[1] : null));
            return true;
        }

        /// <summary>等待下一个该类型（及命令名）的事件，跳过其它事件，返回其数据</summary>
        public byte[] Next(string sEventType, string sCommand = "", int nMs = 5000)
        {
            Tuple<string, string, byte[]> ev;
            // Each TryTake waits up to nMs afresh, so the total wait can run longer while
            // unrelated events keep arriving. Skipped events are consumed and no later Next can
            // see them. A match with null data returns an empty array, so waiting for
            // NET_CONNECTED yields zero bytes.
            while (Events.TryTake(out ev, nMs))
                if (ev.Item1 == sEventType && ev.Item2 == sCommand) return ev.Item3 ?? new byte[0];
            // The message names what was awaited, e.g. "NET_RECEIVED SendRecipe", so a failed test
            // shows which event never came.
            throw new TimeoutException(sEventType + " " + sCommand);
        }

        public string NextText(string sEventType, string sCommand = "")
        {
            // Decodes as UTF-8, so the Chinese payloads compare equal only when the sender encodes
            // them the same way.
            return Encoding.UTF8.GetString(Next(sEventType, sCommand));
        }

        public static bool WaitFor(Func<bool> cond, int nMs = 5000)
        {
            // Polls every 10 ms and counts time by adding 10 per pass, ignoring time spent inside
            // cond. cond is evaluated once more after the loop, so the result reflects the final
            // state even after a timeout.
            for (int t = 0; t < nMs && !cond(); t += 10) Thread.Sleep(10);
            return cond();
        }
    }

    public class NetTests
    {
        /// <summary>启动服务并让一个代理连上，等服务端登记该代理</summary>
        private static NetClientOperation StartServerWithAgent(int nPort, NetEventLog server, NetEventLog agent)
        {
            // The server starts first so the client's first connect attempt finds a listener.
            // Waiting for NET_CONNECTED on both logs makes sure later sends are not issued before
            // the server has registered the agent.
            NetServerOperation.Instance.StartServer(nPort, server.OnEvent);
            NetClientOperation client = new NetClientOperation();
            client.InitNetOperation("127.0.0.1", nPort, agent.OnEvent);
            client.NetConnect();
            server.Next("NET_CONNECTED");
            agent.Next("NET_CONNECTED");
            return client;
        }

        [Fact]
        public void NetServerOperation_BroadcastsReceivesAndSeesDisconnect()
        {
            NetEventLog server = new NetEventLog(), agent = new NetEventLog();
            NetClientOperation client = StartServerWithAgent(7100, server, agent);
            try
            {
                // Server sends go to the connected agent. The byte payload includes 0 and 255,
                // which checks that binary data arrives unchanged.
                NetServerOperation.Instance.SendString("SendRecipe", "配方A");
                NetServerOperation.Instance.SendBuffer("SendImage", new byte[] { 1, 2, 0, 255 });
                Assert.Equal("配方A", agent.NextText("NET_RECEIVED", "SendRecipe"));
                Assert.Equal(new byte[] { 1, 2, 0, 255 }, agent.Next("NET_RECEIVED", "SendImage"));

                // A connected client's send returns true, and the server log receives the JSON
                // text under the command name.
                Assert.True(client.SendString("InspectResult", "{\"Defects\":3}"));
                Assert.Equal("{\"Defects\":3}", server.NextText("NET_RECEIVED", "InspectResult"));

                client.DisConnect();
                server.Next("NET_DISCONNECTED");
            }
            finally
            {
                // This also runs after the disconnect above, so the test expects a second
                // DisConnect to be harmless.
                client.DisConnect();
                NetServerOperation.Instance.Stop();
            }
            // After Stop, a raw CxNetClient connect to the same port must fail, which shows the
            // listener is closed.
            Assert.False(new NetUtil.CxNetClient().Connect("127.0.0.1", 7100, (c, e, p) => true));
        }

        [Fact]
        public void NetClientOperation_RetriesUntilServerUpThenExchanges()
        {
            NetEventLog server = new NetEventLog(), agent = new NetEventLog();
            NetClientOperation client = new NetClientOperation();
            client.InitNetOperation("127.0.0.1", 7101, agent.OnEvent);
            // Before NetConnect no link exists, and the send reports failure.
            Assert.False(client.SendString("Hello", "x"));
            client.NetConnect();
            try
            {
                // For 200 ms no server listens on 7101, so the client must not report Connected
                // yet.
                Thread.Sleep(200);
                Assert.NotEqual(ConnectStatus.Connected, client.m_NetConnectStatus);
                // No second NetConnect is issued. The client has to reach the server started now
                // on its own.
                NetServerOperation.Instance.StartServer(7101, server.OnEvent);
                agent.Next("NET_CONNECTED");
                server.Next("NET_CONNECTED");
                Assert.Equal(ConnectStatus.Connected, client.m_NetConnectStatus);

                Assert.True(client.SendString("Hello", "你好"));
                Assert.True(client.SendBuffer("Data", new byte[] { 9, 0, 7 }));
                Assert.Equal("你好", server.NextText("NET_RECEIVED", "Hello"));
                Assert.Equal(new byte[] { 9, 0, 7 }, server.Next("NET_RECEIVED", "Data"));

                NetServerOperation.Instance.SendString("Answer", "42");
                Assert.Equal("42", agent.NextText("NET_RECEIVED", "Answer"));

                // After a client-side disconnect the agent log gets NET_DISCONNECTED, the status
                // returns to Disconnected, and sends fail again.
                client.DisConnect();
                agent.Next("NET_DISCONNECTED");
                Assert.Equal(ConnectStatus.Disconnected, client.m_NetConnectStatus);
                Assert.False(client.SendString("Hello", "x"));
            }
            finally
            {
                client.DisConnect();
                NetServerOperation.Instance.Stop();
            }
        }

        [Fact]
        public void NetClientOperation_RetriesAfterConnectAttemptThrows()
        {
            NetEventLog server = new NetEventLog(), agent = new NetEventLog();
            int nConnected = 0;
            NetClientOperation client = new NetClientOperation();
            // nConnected++ == 0 is true only on the first NET_CONNECTED, so only that callback
            // throws. The test expects the client to survive the exception and connect again, and
            // that second event reaches the agent log.
            client.InitNetOperation("127.0.0.1", 7103, (p, e, a) =>
            {
                if (e == "NET_CONNECTED" && nConnected++ == 0) throw new InvalidOperationException("界面尚未就绪");
                return agent.OnEvent(p, e, a);
            });
            NetServerOperation.Instance.StartServer(7103, server.OnEvent);
            client.NetConnect();
            try
            {
                agent.Next("NET_CONNECTED");
                Assert.Equal(ConnectStatus.Connected, client.m_NetConnectStatus);
            }
            finally
            {
                client.DisConnect();
                NetServerOperation.Instance.Stop();
            }
        }

        [Fact]
        public void DataManager_SendBlockGroupReachesConnectedAgent()
        {
            NetEventLog server = new NetEventLog(), agent = new NetEventLog();
            NetClientOperation client = StartServerWithAgent(7102, server, agent);
            try
            {
                // Expected to reach the agent as a JSON object whose RunID, Row and Col match the
                // three arguments in order.
                DataManager.Instance.SendBlockGroup(5, 2, 3);
                JObject jo = JObject.Parse(agent.NextText("NET_RECEIVED", "SendBlockGroup"));
                Assert.Equal(new[] { 5, 2, 3 }, new[] { (int)jo["RunID"], (int)jo["Row"], (int)jo["Col"] });
            }
            finally
            {
                client.DisConnect();
                NetServerOperation.Instance.Stop();
            }
        }

        [Fact]
        public void CyretixIniFile_WritesReadsBackAndDefaults()
        {
            // A GUID without dashes gives each run its own temp folder. The nested "sub" folder
            // checks that CreateFile creates missing directories.
            string sDir = Path.Combine(Path.GetTempPath(), "ini" + Guid.NewGuid().ToString("N"));
            string sFile = Path.Combine(sDir, "sub", "setup.ini");
            try
            {
                CyretixIniFile ini = new CyretixIniFile();
                ini.CreateFile(sFile);
                Assert.True(File.Exists(sFile));
                // Hand-written content with a comment line, spaces around "=", a blank line and
                // two sections, which the reader must parse.
                File.WriteAllText(sFile, "; 设备\r\n[Setup]\r\nStageType = ACS\r\nDebug=true\r\n\r\n[Robot]\r\nType=JEL\r\n");

                ini = new CyretixIniFile();
                ini.CreateFile(sFile);
                // Port is written twice. The later asserts expect one Port= line, 7002, inside
                // [Setup] before [Robot], so a rewrite replaces the line in place. [Stage] does
                // not exist yet and must be added.
                ini.WriteInt("Setup", "Port", 7001);
                ini.WriteDouble("Stage", "X", 12.5);
                ini.WriteInt("Setup", "Port", 7002);

                CyretixIniFile ini2 = new CyretixIniFile();
                ini2.CreateFile(sFile);
                // The lower-case "setup" still finds [Setup], and the spaces around "ACS" are
                // expected to be trimmed.
                Assert.Equal("ACS", ini2.GetString("setup", "StageType", ""));
                Assert.True(ini2.GetBool("Setup", "Debug", false));
                Assert.Equal(7002, ini2.GetInt("Setup", "Port", 0));
                Assert.Equal(12.5, ini2.GetDouble("Stage", "X", 0));
                Assert.Equal("JEL", ini2.GetString("Robot", "Type", ""));
                Assert.Equal("none", ini2.GetString("Robot", "Port", "none"));
                Assert.Equal(-1, ini2.GetInt("Missing", "Port", -1));
                // StageType holds "ACS", which is not a number, so the default 3.5 is expected
                // back.
                Assert.Equal(3.5, ini2.GetDouble("Setup", "StageType", 3.5));
                string[] lines = File.ReadAllLines(sFile);
                Assert.True(Array.IndexOf(lines, "Port=7002") < Array.IndexOf(lines, "[Robot]"));
                Assert.Single(lines, l => l.StartsWith("Port="));
            }
            finally
            {
                // Deletes the whole temp folder, including the "sub" folder, even when an assert
                // failed.
                if (Directory.Exists(sDir)) Directory.Delete(sDir, true);
            }
        }
    }
}
