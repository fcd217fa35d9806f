// Stand-in for the JEL wafer-transfer robot controller on its serial line (what RobotJEL talks to): answers the
// "$1..." commands with ">text\r", stores the compound programs sent after "$1I<n>" and runs them on "$1G<n>"
// ("!M text" messages of a running program follow the ">\r" as "text\r"). Running programs moves wafers between the
// cassette slots, the aligner, the stage and the two arms (arm 1 = right, 2 = left), taking the arm's vacuum valve
// (DS) into account; the vacuum sensors (CS), the mapping (WFS/WFK), the error code and the idata store follow.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs.Machine
{
    public class RobotJELDevice : PtyDevice, IWaferRobotSim
    {
        //示教点: Cassette点 = PointStart + 槽号-1 (+2*PointPitch 左臂, +PointPitch 上位, +300 手臂伸出)；Bank0: 1-4(+10) Aligner, 5-8(+10) Stage
        public int PointStart = 26, PointPitch = 30;
        public int[,] Cassette { get; private set; }
        public bool AlignerWafer { get; set; }
        public bool StageWafer { get; set; }
        public bool[] ArmWafer { get; } = new bool[3];
        public bool[] Valve { get; } = new bool[3];
        public int ErrorCode { get; set; }
        public List<string> Received { get; } = new List<string>();
        public bool Powered = true;                                    // 断电时不应答

        private readonly Dictionary<int, string> m_dicIData = new Dictionary<int, string>();
        private readonly StringBuilder m_sbLine = new StringBuilder();
        private int m_iStoreTo = -1, m_iBank, m_iPoint = -1, m_iFlag;
        private string m_sMapping = "";
        private readonly object m_lock = new object();

        public RobotJELDevice(string sPortName, int iCassetteNum = 4, int iSlotNum = 3) : base(sPortName)
        {
            Cassette = new int[iCassetteNum, iSlotNum];
        }

        protected override void OnReceived(byte[] data)
        {
            foreach (char c in Encoding.ASCII.GetString(data))
            {
                if (c == '\n') continue;
                if (c != '\r') { m_sbLine.Append(c); continue; }
                string sLine = m_sbLine.ToString();
                m_sbLine.Clear();
                string sReply;
                lock (m_lock)
                {
                    Received.Add(sLine);
                    if (!Powered) continue;
                    sReply = Answer(sLine);
                }
                Write(Encoding.ASCII.GetBytes(sReply));
            }
        }

        private string Answer(string sLine)
        {
            if (m_iStoreTo >= 0) { m_dicIData[m_iStoreTo] = sLine; m_iStoreTo = -1; return ">\r"; }
            if (!sLine.StartsWith("$1")) return "?\r";
            string sCmd = sLine.Substring(2);
            int iNum;
            if (sCmd == "") return ErrorCode == 0 ? ">$100\r" : ">$101\r";
            if (sCmd == "ER") return string.Format(">$1E{0:D2}\r", ErrorCode);
            if (sCmd == "ERC" || sCmd == "RD") { ErrorCode = 0; return ">\r"; }
            if (sCmd == "WFK") return ">$1" + m_sMapping + "\r";
            if (sCmd.StartsWith("CS")) return ">$1" + Sensor(sCmd.Substring(2)) + "\r";
            if (sCmd.StartsWith("IR") && int.TryParse(sCmd.Substring(2), out iNum))
                return ">" + (m_dicIData.ContainsKey(iNum) ? m_dicIData[iNum] : "") + "\r";
            if (sCmd.StartsWith("I") && int.TryParse(sCmd.Substring(1), out iNum)) { m_iStoreTo = iNum; return ">\r"; }
            if (sCmd.StartsWith("G") && int.TryParse(sCmd.Substring(1), out iNum))
                return m_dicIData.ContainsKey(iNum) ? ">\r" + Run(m_dicIData[iNum]) : "?\r";
            return Run(sCmd) == null ? "?\r" : ">\r";
        }

        //执行一段以'/'分隔的程序，返回 !M 输出的信息；遇到不认识的指令置错误码并返回null
        private string Run(string sProgram)
        {
            List<string> lstTok = sProgram.Split('/').Where(s => s != "").ToList();
            StringBuilder sbOut = new StringBuilder();
            for (int i = 0; i < lstTok.Count; i++)
            {
                string t = lstTok[i];
                int iVal;
                if (t == "!E") break;
                if (t.StartsWith("!M ")) sbOut.Append(t.Substring(3) + "\r");
                else if (t.StartsWith("JNZ") && lstTok.Contains(t.Substring(3))) { if (m_iFlag != 0) i = lstTok.IndexOf(t.Substring(3)); }
                else if (t.StartsWith("?") && t.Contains("CS")) m_iFlag = Sensor(t.Substring(t.IndexOf("CS") + 2));
                else if (t.StartsWith("*") || t.StartsWith("!A") || t.StartsWith("SP") || t.StartsWith("T")
                      || t.StartsWith("WCP") || t.StartsWith("WSP")) { }                                 // 标签、报警设定、速度、延时、Wafer尺寸
                else if (t.All(char.IsDigit)) m_iPoint = -1;                                              // 回原点
                else if (t.Length == 4 && t.StartsWith("DS") && t[2] >= '1' && t[2] <= '2')
                {
                    Valve[t[2] - '0'] = t[3] == '1';
                    Transfer();
                }
                else if (t.StartsWith("BC")) m_iBank = Convert.ToInt32(t.Substring(2), 16);
                else if (t.StartsWith("PM") && int.TryParse(t.Substring(2), out iVal)) m_iPoint = iVal;
                else if (t.Length > 4 && t[0] == 'M' && t.Substring(2, 2) == "PM" && int.TryParse(t.Substring(4), out iVal))
                {
                    m_iPoint = iVal;
                    if (t[1] == '4') Transfer();                                                          // Z轴升降时取放
                }
                else if (t == "WFS" && m_iBank >= 1 && m_iBank <= Cassette.GetLength(0))
                    m_sMapping = string.Join(",", Enumerable.Range(0, Cassette.GetLength(1))
                        .Select(s => Cassette[m_iBank - 1, s] < 0 ? "E" : Cassette[m_iBank - 1, s].ToString()));
                else { ErrorCode = 21; return null; }
            }
            return sbOut.ToString();
        }

        //压力传感器: 1/6 右臂, 2/A 左臂；阀开且手臂上有Wafer时为1
        private int Sensor(string sCode)
        {
            int iArm = sCode == "1" || sCode == "6" ? 1 : sCode == "2" || sCode == "A" ? 2 : 0;
            return iArm > 0 && Valve[iArm] && ArmWafer[iArm] ? 1 : 0;
        }

        //当前点位上的手臂与Wafer交接: 阀开且手臂空则取片，阀关且手臂有片则放片
        private void Transfer()
        {
            string sPlace;
            int iSlot;
            int iArm = Locate(out sPlace, out iSlot);
            if (iArm == 0) return;
            bool bThere = sPlace == "Aligner" ? AlignerWafer : sPlace == "Stage" ? StageWafer : Cassette[m_iBank - 1, iSlot] == 1;
            if (Valve[iArm] == ArmWafer[iArm] || bThere != Valve[iArm]) return;
            ArmWafer[iArm] = Valve[iArm];
            if (sPlace == "Aligner") AlignerWafer = !Valve[iArm];
            else if (sPlace == "Stage") StageWafer = !Valve[iArm];
            else Cassette[m_iBank - 1, iSlot] = Valve[iArm] ? 0 : 1;
        }

        //由Bank与点号得到位置与到位的手臂(1右,2左)，不在取放点返回0
        private int Locate(out string sPlace, out int iSlot)
        {
            sPlace = "Cassette";
            iSlot = 0;
            if (m_iPoint <= 0) return 0;
            if (m_iBank == 0)
            {
                int q = m_iPoint > 10 ? m_iPoint - 10 : m_iPoint;
                if (q > 8) return 0;
                sPlace = q <= 4 ? "Aligner" : "Stage";
                return (q - 1) / 2 % 2 + 1;
            }
            int r = m_iPoint % 300 - PointStart;
            if (m_iBank > Cassette.GetLength(0) || r < 0 || r % PointPitch >= Cassette.GetLength(1)) return 0;
            iSlot = r % PointPitch;
            return r / (2 * PointPitch) % 2 + 1;
        }
    }
}
