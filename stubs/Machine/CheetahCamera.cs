// Stand-in for an Imperx Cheetah Camera Link camera's serial control channel (115200 8N1) on a pty linked under a COM
// name: 0x52 addrH addrL -> 0x06 + 4 value bytes (big-endian); 0x57 addrH addrL v3 v2 v1 v0 -> 0x06; a bad request
// -> 0x15 + error code (1 invalid command, 4 below minimum, 5 above maximum, 8 register/mode not supported).
// Keeps a register map, a factory set and two user sets (load 0x6060/0x6064/0x6068, save 0x6074/0x6078), resets on
// 0x601C = 0xDEADBEEF and counts software triggers (0x6030).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs.Machine
{
    public class CheetahCamera : PtyDevice
    {
        private const byte READ = 0x52, WRITE = 0x57, ACK = 0x06, NAC = 0x15;

        /// <summary>Writable registers with their [min, max]; the others default to the full range.</summary>
        private static readonly Dictionary<ushort, uint[]> s_limits = new Dictionary<ushort, uint[]>
        {
            { 0x040C, new uint[] { 0, 2 } }, { 0x0650, new uint[] { 0, 5 } }, { 0x0654, new uint[] { 0, 1 } },
            { 0x0658, new uint[] { 0, 1 } }, { 0x06A0, new uint[] { 0, 1 } }, { 0x0720, new uint[] { 0, 2 } },
            { 0x0728, new uint[] { 1, 1000000 } }, { 0x0694, new uint[] { 1, 1000000 } }, { 0x07FC, new uint[] { 0, 1 } },
        };
        private static readonly ushort[] s_commands = { 0x6014, 0x601C, 0x6030, 0x6060, 0x6064, 0x6068, 0x6074, 0x6078 };

        private readonly Dictionary<ushort, uint> m_factory = new Dictionary<ushort, uint>();
        private readonly Dictionary<ushort, uint>[] m_userSets = new Dictionary<ushort, uint>[2];
        private readonly Dictionary<ushort, uint> m_info = new Dictionary<ushort, uint>();
        private Dictionary<ushort, uint> m_regs;
        private readonly List<byte> m_rx = new List<byte>();
        private readonly object m_lock = new object();

        /// <summary>Software triggers received (0x6030).</summary>
        public int SoftwareTriggers { get; private set; }
        /// <summary>Last set loaded: -1 none, 0 factory, 1/2 user set.</summary>
        public int LastLoadedSet { get; private set; } = -1;
        /// <summary>Device resets received (0x601C).</summary>
        public int Resets { get; private set; }

        public CheetahCamera(string sPortName, string sSerialNumber = "CHT00042", string sCameraType = "C2880M-SIM")
            : base(sPortName)
        {
            for (ushort a = 0x0000; a <= 0x0154; a += 4) m_factory[a] = 0;
            foreach (ushort a in new ushort[] { 0x040C, 0x0424 }) m_factory[a] = 0;
            for (ushort a = 0x0600; a <= 0x06A4; a += 4) m_factory[a] = 0;
            for (ushort a = 0x0700; a <= 0x0780; a += 4) m_factory[a] = 0;
            m_factory[0x07FC] = 0;
            m_factory[0x0704] = 33333;  // 帧周期 us
            m_factory[0x0720] = 2;      // Timed
            m_factory[0x0728] = 1000;   // 曝光
            m_factory[0x0694] = 100;    // 脉冲宽度
            m_factory[0x0650] = 4;      // PlsGen
            SetString(0x7004, 16, "CHEETAH-CL-SIM");
            SetString(0x7014, 8, sSerialNumber);
            SetString(0x701C, 8, "CMOS0001");
            SetString(0x7024, 8, "20240101");
            SetString(0x702C, 16, sCameraType);
            m_info[0x7040] = 0xB;       // Mono
            foreach (ushort a in new ushort[] { 0x6020, 0x6084, 0x60B0 }) m_info[a] = 0;
            m_userSets[0] = new Dictionary<ushort, uint>(m_factory);
            m_userSets[1] = new Dictionary<ushort, uint>(m_factory);
            m_regs = new Dictionary<ushort, uint>(m_factory);
        }

        private void SetString(ushort addr, int len, string s)
        {
            byte[] b = new byte[len];
            Encoding.ASCII.GetBytes(s, 0, Math.Min(s.Length, len), b, 0);
            for (int i = 0; i < len; i += 4)
                m_info[(ushort)(addr + i)] = (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
        }

        /// <summary>Current value of a register (what the project's code set).</summary>
        public uint this[ushort addr]
        {
            get { lock (m_lock) { uint v; return m_regs.TryGetValue(addr, out v) ? v : 0; } }
        }

        protected override void OnReceived(byte[] data)
        {
            lock (m_lock)
            {
                m_rx.AddRange(data);
                while (m_rx.Count > 0)
                {
                    int len = m_rx[0] == READ ? 3 : m_rx[0] == WRITE ? 7 : 0;
                    if (len == 0)
                    {
                        m_rx.Clear();
                        Write(new byte[] { NAC, 1 });
                        break;
                    }
                    if (m_rx.Count < len) break;
                    byte[] cmd = m_rx.Take(len).ToArray();
                    m_rx.RemoveRange(0, len);
                    Write(len == 3 ? ReadReg((ushort)(cmd[1] << 8 | cmd[2])) : WriteReg((ushort)(cmd[1] << 8 | cmd[2]), (uint)(cmd[3] << 24 | cmd[4] << 16 | cmd[5] << 8 | cmd[6])));
                }
            }
        }

        private byte[] ReadReg(ushort addr)
        {
            uint v;
            if (addr == 0x6080) v = m_regs[0x0728];  // 当前曝光
            else if (!m_regs.TryGetValue(addr, out v) && !m_info.TryGetValue(addr, out v)) return new byte[] { NAC, 8 };
            return new byte[] { ACK, (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        private byte[] WriteReg(ushort addr, uint value)
        {
            int set = Array.IndexOf(new ushort[] { 0x6060, 0x6064, 0x6068 }, addr);
            if (set >= 0)
            {
                m_regs = new Dictionary<ushort, uint>(set == 0 ? m_factory : m_userSets[set - 1]);
                LastLoadedSet = set;
            }
            else if (addr == 0x6074 || addr == 0x6078)
                m_userSets[addr == 0x6074 ? 0 : 1] = new Dictionary<ushort, uint>(m_regs);
            else if (addr == 0x601C)
            {
                if (value != 0xDEADBEEF) return new byte[] { NAC, 8 };
                m_regs = new Dictionary<ushort, uint>(m_factory);
                Resets++;
            }
            else if (addr == 0x6030)
                SoftwareTriggers++;
            else if (Array.IndexOf(s_commands, addr) < 0)
            {
                if (!m_regs.ContainsKey(addr)) return new byte[] { NAC, 8 };
                uint[] lim;
                if (s_limits.TryGetValue(addr, out lim) && value < lim[0]) return new byte[] { NAC, 4 };
                if (lim != null && value > lim[1]) return new byte[] { NAC, 5 };
                m_regs[addr] = value;
            }
            return new byte[] { ACK };
        }
    }
}
