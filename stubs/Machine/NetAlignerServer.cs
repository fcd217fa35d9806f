// Stand-in for the NetAligner server: the wafer aligner's own controller program, which the ZMH and COW aligners reach
// over TCP (NetClientOperation). It listens through the project's NetUtil.CxNetServer on a settable port, keeps the
// aligner's state (loaded model, wafer present) and answers each command with a reply under the same command name whose
// JSON it computes from the request and its state.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NetUtil;

namespace Stubs.Machine
{
    public class NetAlignerServer
    {
        private readonly CxNetServer m_server = new CxNetServer();
        private readonly object m_lock = new object();

        public int Port { get; private set; }
        /// <summary>Time a prealign (COW) takes before its reply, ms.</summary>
        public int PrealignMs = 300;

        // aligner state
        public string ModelPath = "";
        public bool WaferExist = true;

        /// <summary>Commands received: (from point, command name, request JSON).</summary>
        public readonly List<Tuple<string, string, JObject>> Received = new List<Tuple<string, string, JObject>>();
        public readonly List<string> Clients = new List<string>();

        public NetAlignerServer(int nPort) { Port = nPort; }

        public bool Start() { return m_server.StartServer("NetAligner", Port, OnNetEvent); }
        public void Stop() { m_server.StopServer(); }

        public List<JObject> RequestsOf(string sCmd)
        {
            lock (m_lock) return Received.FindAll(t => t.Item2 == sCmd).ConvertAll(t => t.Item3);
        }

        private bool OnNetEvent(string sFromPoint, string sEventType, params object[] p)
        {
            lock (m_lock)
            {
                if (sEventType == "NET_CONNECTED") Clients.Add(sFromPoint);
                else if (sEventType == "NET_DISCONNECTED") Clients.Remove(sFromPoint);
            }
            if (sEventType != "NET_RECEIVED") return true;
            string sCmd = (string)p[0];
            string sText = Encoding.UTF8.GetString((byte[])p[1]);
            JObject req = sText.Trim().Length == 0 ? new JObject() : JObject.Parse(sText);
            lock (m_lock) Received.Add(Tuple.Create(sFromPoint, sCmd, req));
            if (sCmd == "ALIGNER_PREALIGN")
            {
                // 预对准需要时间：做完后回复
                ThreadPool.QueueUserWorkItem(o => { Thread.Sleep(PrealignMs); Reply(sFromPoint, sCmd, Execute(sCmd, req)); });
                return true;
            }
            Reply(sFromPoint, sCmd, Execute(sCmd, req));
            return true;
        }

        private void Reply(string sToPoint, string sCmd, JObject reply)
        {
            m_server.SendString(sToPoint, sCmd, reply.ToString());
        }

        private JObject Execute(string sCmd, JObject req)
        {
            JObject rep = new JObject();
            lock (m_lock)
            {
                bool bReady = ModelPath.Length > 0 && WaferExist;
                switch (sCmd)
                {
                    case "ALIGNER_LOAD_MODEL":
                        ModelPath = (string)req["ModelPath"] ?? "";
                        rep["ModelPath"] = ModelPath;
                        rep["Result"] = ModelPath.Length > 0;
                        break;
                    case "ALIGNER_IS_READY":
                        rep["DelayTime"] = req["DelayTime"];
                        rep["Ready"] = bReady;
                        break;
                    case "ALIGNER_DO_ALIGN":
                    case "ALIGNER_PREALIGN":
                        rep["Result"] = bReady;
                        break;
                    case "ALIGNER_PICKED_WAFER":
                        rep["Result"] = WaferExist;
                        WaferExist = false;
                        break;
                    case "ALIGNER_GET_IMAGE":
                        // 光源亮度 0-255 决定图像平均灰度
                        int nLight;
                        int.TryParse((string)req["LightValue"], out nLight);
                        rep["LightValue"] = (string)req["LightValue"];
                        rep["Gray"] = WaferExist ? Math.Min(255, Math.Max(0, nLight)) : 0;
                        break;
                    case "ALIGNER_ROTATE_WAFER":
                        rep["RotateAngle"] = (double)req["RotateAngle"];
                        break;
                    case "ALIGNER_Z_ETZERO":
                        rep["Result"] = true;
                        break;
                    case "ANGLE_RECOVER":
                        rep["nAnglePulseToRecover"] = (double)req["nAnglePulseToRecover"];
                        break;
                    case "ALIGNER_GET_STATUS":
                        rep["Ready"] = bReady;
                        rep["ModelPath"] = ModelPath;
                        rep["WaferExist"] = WaferExist;
                        break;
                    default:
                        rep["Result"] = false;
                        rep["Error"] = "unknown command " + sCmd;
                        break;
                }
            }
            return rep;
        }
    }
}
