// Simulated serial light controllers and the serial code reader (on ptys, see PtyDevice), standing in for the devices
// that BackLight, CircleLightControl_1, CircleLightControl, PulseControlSet and ReaderDlcodeFromCom drive.
// Each collects the bytes it receives into frames, checks them the way the device does and answers from its own state.
using System;
using System.Collections.Generic;
using System.Text;

namespace Stubs.Machine
{
    /// <summary>
    /// Stands in for the 4-channel backlight / ring-light controller of BackLight and CircleLightControl_1.
    /// Frame: 02 n 00 cmd data(n-1) sumLo sumHi, the sum being the 16-bit sum of cmd and data.
    /// 1F L1 L2 L3 L4 sets the four levels, answered 02 06 00 E0; 20 (query) is answered
    /// 02 06 00 20 L1 L2 L3 L4 + sum. A frame with a bad sum or an unknown command gets no answer.
    /// </summary>
    public class SumFrameLightDevice : PtyDevice
    {
        private readonly List<byte> m_lstBuf = new List<byte>();

        /// <summary>Levels of the four channels.</summary>
        public byte[] Levels { get; } = new byte[4];
        /// <summary>Frames received with a bad sum.</summary>
        public int BadFrames { get; private set; }

        public SumFrameLightDevice(string sPortName) : base(sPortName) { }

        protected override void OnReceived(byte[] data)
        {
            m_lstBuf.AddRange(data);
            while (true)
            {
                int nStart = m_lstBuf.IndexOf(0x02);
                if (nStart < 0) { m_lstBuf.Clear(); return; }
                m_lstBuf.RemoveRange(0, nStart);
                if (m_lstBuf.Count < 2 || m_lstBuf.Count < m_lstBuf[1] + 5) return;
                int n = m_lstBuf[1];
                byte[] frame = m_lstBuf.GetRange(0, n + 5).ToArray();
                m_lstBuf.RemoveRange(0, n + 5);
                int nSum = 0;
                for (int i = 3; i < 3 + n; i++) nSum += frame[i];
                if ((nSum & 0xFFFF) != (frame[3 + n] | frame[4 + n] << 8)) { BadFrames++; continue; }
                if (frame[3] == 0x1F && n == 5)
                {
                    Array.Copy(frame, 4, Levels, 0, 4);
                    Write(new byte[] { 0x02, 0x06, 0x00, 0xE0 });
                }
                else if (frame[3] == 0x20 && n == 1)
                    Answer(0x20, Levels[0], Levels[1], Levels[2], Levels[3]);
            }
        }

        private void Answer(params byte[] body)
        {
            byte[] reply = new byte[body.Length + 5];
            reply[0] = 0x02;
            reply[1] = 0x06;
            Array.Copy(body, 0, reply, 3, body.Length);
            int nSum = 0;
            foreach (byte b in body) nSum += b;
            reply[3 + body.Length] = (byte)nSum;
            reply[4 + body.Length] = (byte)(nSum >> 8);
            Write(reply);
        }
    }

    /// <summary>
    /// Stands in for the 4-channel ring-light controller of CircleLightControl: ASCII lines
    /// "$" cmd(1 open, 2 close, 3 set, 4 read) channel(1-4) "0" intensity(2 hex) XOR-of-the-previous-characters(2 hex) "\n".
    /// Answers SuccessFlag to commands 1-3, the read frame "$4" channel "0" intensity XOR to command 4 and FailFlag to a bad line.
    /// </summary>
    public class DollarLightDevice : PtyDevice
    {
        public const string SuccessFlag = "$", FailFlag = "&";
        private readonly StringBuilder m_sbLine = new StringBuilder();

        /// <summary>Intensity of channels 1-4 (index 0-3).</summary>
        public int[] Intensity { get; } = new int[4];
        /// <summary>On state of channels 1-4 (index 0-3).</summary>
        public bool[] On { get; } = new bool[4];

        public DollarLightDevice(string sPortName) : base(sPortName) { }

        public static string Xor(string s)
        {
            byte x = 0;
            foreach (byte b in Encoding.ASCII.GetBytes(s)) x ^= b;
            return x.ToString("X2");
        }

        protected override void OnReceived(byte[] data)
        {
            foreach (char c in Encoding.ASCII.GetString(data))
            {
                if (c != '\n') { m_sbLine.Append(c); continue; }
                string sLine = m_sbLine.ToString().TrimEnd('\r');
                m_sbLine.Clear();
                Write(Encoding.ASCII.GetBytes(Execute(sLine)));
            }
        }

        private string Execute(string sLine)
        {
            int nValue;
            if (sLine.Length != 8 || sLine[0] != '$' || sLine[3] != '0' || Xor(sLine.Substring(0, 6)) != sLine.Substring(6)
                || !int.TryParse(sLine.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out nValue))
                return FailFlag;
            int nCh = sLine[2] - '1';
            if (nCh < 0 || nCh > 3) return FailFlag;
            switch (sLine[1])
            {
                case '1': On[nCh] = true; return SuccessFlag;
                case '2': On[nCh] = false; return SuccessFlag;
                case '3': Intensity[nCh] = nValue; return SuccessFlag;
                case '4':
                    string sFrame = "$4" + sLine[2] + "0" + Intensity[nCh].ToString("X2");
                    return sFrame + Xor(sFrame);
                default: return FailFlag;
            }
        }
    }

    /// <summary>
    /// Stands in for the 4-channel strobe pulse controller of PulseControlSet: frame 0A Dn hi lo 0D (n = channel 1-4) sets
    /// the channel's 16-bit pulse width, echoed with the width it set. Other bytes are dropped unanswered.
    /// </summary>
    public class PulseDevice : PtyDevice
    {
        private readonly List<byte> m_lstBuf = new List<byte>();

        /// <summary>Pulse width of channels 1-4 (index 0-3).</summary>
        public int[] Width { get; } = new int[4];

        public PulseDevice(string sPortName) : base(sPortName) { }

        protected override void OnReceived(byte[] data)
        {
            m_lstBuf.AddRange(data);
            while (m_lstBuf.Count >= 5)
            {
                if (m_lstBuf[0] != 0x0A || m_lstBuf[1] < 0xD1 || m_lstBuf[1] > 0xD4 || m_lstBuf[4] != 0x0D)
                {
                    m_lstBuf.RemoveAt(0);
                    continue;
                }
                Width[m_lstBuf[1] - 0xD1] = m_lstBuf[2] << 8 | m_lstBuf[3];
                Write(m_lstBuf.GetRange(0, 5).ToArray());
                m_lstBuf.RemoveRange(0, 5);
            }
        }
    }

    /// <summary>Stands in for the serial code reader of ReaderDlcodeFromCom: each "T" (0x54) triggers a read, answered with Code + LF (the line end of its caller's ReadLine).</summary>
    public class CodeReaderComDevice : PtyDevice
    {
        /// <summary>The code in front of the reader.</summary>
        public string Code { get; set; } = "";
        /// <summary>What ends each answer.</summary>
        public string End { get; set; } = "\n";

        public CodeReaderComDevice(string sPortName) : base(sPortName) { }

        /// <summary>The reader's answer to the bytes received: Code + sEnd per trigger.</summary>
        public static byte[] Answer(byte[] data, string sCode, string sEnd)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
                if (b == 0x54) sb.Append(sCode + sEnd);
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        protected override void OnReceived(byte[] data)
        {
            Write(Answer(data, Code, End));
        }
    }
}
