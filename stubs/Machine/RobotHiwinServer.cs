// Stand-in for the Hiwin wafer-robot controller that RobotHiwin reaches over TCP (ClientSocketController): listens on
// 127.0.0.1:port, greets each connection, answers one reply per "\r\n"-terminated command: ">" when done, "?" when
// refused, values for ERR, INPUT and RSR. Keeps the wafers on the two arms (A = right, B = left), the aligner
// (station A), the stage (station S) and the cassette slots (stations B.. skipping S), the arm valve outputs, the
// wafer group (SGRP), the last mapping and the error code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Machine
{
    public class RobotHiwinServer : IWaferRobotSim, IDisposable
    {
        public int[,] Cassette { get; private set; }
        public bool AlignerWafer { get; set; }
        public bool StageWafer { get; set; }
        public bool[] ArmWafer { get; } = new bool[3];                // 1 = A(右臂), 2 = B(左臂)
        public bool[] Valve { get; } = new bool[3];
        public int ErrorCode { get; set; }
        public List<string> Received { get; } = new List<string>();

        private string m_sMapping = "";
        private readonly TcpListener m_listener;
        private readonly object m_lock = new object();
        private volatile bool m_bRun = true;
        private readonly List<Socket> m_lstSock = new List<Socket>();

        public RobotHiwinServer(int iPort, int iCassetteNum = 4, int iSlotNum = 3)
        {
            Cassette = new int[iCassetteNum, iSlotNum];
            m_listener = new TcpListener(IPAddress.Loopback, iPort);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (m_bRun)
            {
                Socket sock;
                try { sock = m_listener.AcceptSocket(); }
                catch { return; }
                lock (m_lock) m_lstSock.Add(sock);
                new Thread(() => Serve(sock)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Socket sock)
        {
            byte[] buf = new byte[4096];
            string sPending = "";
            try
            {
                sock.Send(Encoding.ASCII.GetBytes("HIWIN READY\r\n"));
                int n;
                while ((n = sock.Receive(buf)) > 0)
                {
                    sPending += Encoding.ASCII.GetString(buf, 0, n);
                    int iEnd;
                    while ((iEnd = sPending.IndexOf("\r\n")) >= 0)
                    {
                        string sLine = sPending.Substring(0, iEnd);
                        sPending = sPending.Substring(iEnd + 2);
                        string sReply;
                        lock (m_lock)
                        {
                            Received.Add(sLine);
                            sReply = Answer(sLine);
                        }
                        sock.Send(Encoding.ASCII.GetBytes(sReply + "\r\n"));
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            sock.Close();
        }

        private string Answer(string sLine)
        {
            string[] aPart = sLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string sVerb = aPart.Length > 0 ? aPart[0] : "";
            string[] aArg = aPart.Skip(1).SelectMany(s => s.Split(',')).ToArray();
            int iNum;
            switch (sVerb)
            {
                case "SVON": ErrorCode = 0; return ">";
                case "HOM": return ErrorCode != 0 ? "?" + ErrorCode : ">";   // 有报警时不回原点
                case "ERR": return ErrorCode.ToString("D4");
                case "SGRP":
                    if (aArg.Length != 1 || (aArg[0] != "A" && aArg[0] != "B")) return Refuse(1);
                    return ">";
                case "OUTP":                                                    // OUTP n,v: 1/2 为A/B臂真空阀
                    if (aArg.Length != 2 || !int.TryParse(aArg[0], out iNum)) return Refuse(1);
                    if (iNum == 1 || iNum == 2) Valve[iNum] = aArg[1] == "1";
                    return ">";
                case "INPUT":                                                   // 1/2: A/B臂真空未建立；6/9: A/B臂无片
                    if (aArg.Length != 2 || !int.TryParse(aArg[1], out iNum)) return Refuse(1);
                    if (iNum == 1 || iNum == 2) return Valve[iNum] && ArmWafer[iNum] ? "0" : "1";
                    if (iNum == 6 || iNum == 9) return ArmWafer[iNum == 6 ? 1 : 2] ? "0" : "1";
                    return "0";
                case "MAP":
                    iNum = aArg.Length == 1 && aArg[0].Length == 2 ? CassetteIndex(char.ToUpper(aArg[0][1])) : -1;
                    if (iNum < 0) return Refuse(2);
                    m_sMapping = new string(Enumerable.Range(0, Cassette.GetLength(1))
                        .Select(s => Cassette[iNum, s] < 0 ? '2' : (char)('0' + Cassette[iNum, s])).ToArray());
                    return ">";
                case "RSR": return m_sMapping;
                case "GETST":
                    return aArg.Length == 2 && Station(aArg[0], aArg[1]) != null ? ">" : Refuse(2);
                case "GET":
                case "GETC":
                case "PUT":
                case "PUTC":
                    {
                        int[] aSlot = aArg.Length == 2 ? Station(aArg[0], aArg[1]) : null;
                        if (aSlot == null) return Refuse(2);
                        bool bGet = sVerb.StartsWith("GET");
                        if (ArmWafer[aSlot[0]] == bGet) return Refuse(bGet ? 3 : 4);      // 手臂已有片 / 手臂无片
                        if (Here(aSlot) != bGet) return Refuse(bGet ? 5 : 6);             // 取位无片 / 放位有片
                        ArmWafer[aSlot[0]] = bGet;
                        Here(aSlot, !bGet);
                        return ">";
                    }
                case "LVGP":                                                    // LVGP 取片臂站,放片臂站,槽: 同一站先取后放
                    {
                        int[] aGet = aArg.Length == 3 ? Station(aArg[0], aArg[2]) : null;
                        int[] aPut = aArg.Length == 3 ? Station(aArg[1], aArg[2]) : null;
                        if (aGet == null || aPut == null || aGet[0] == aPut[0]) return Refuse(2);
                        if (ArmWafer[aGet[0]] || !ArmWafer[aPut[0]]) return Refuse(3);
                        if (!Here(aGet)) return Refuse(5);
                        ArmWafer[aGet[0]] = true;
                        ArmWafer[aPut[0]] = false;
                        return ">";
                    }
            }
            return Refuse(1);
        }

        private string Refuse(int iCode)
        {
            ErrorCode = iCode;
            return "?" + iCode;
        }

        //站号字母: B.. 为料盒(跳过S)，返回料盒序号，否则-1
        private int CassetteIndex(char c)
        {
            int i = c - 'B' - (c > 'S' ? 1 : 0);
            return c != 'S' && i >= 0 && i < Cassette.GetLength(0) ? i : -1;
        }

        //"臂站" + 槽号 -> {臂, 位置(-1 Aligner, -2 Stage, 否则料盒序号), 槽序号}
        private int[] Station(string sArmStation, string sSlot)
        {
            int iSlot;
            if (sArmStation.Length != 2 || (sArmStation[0] != 'A' && sArmStation[0] != 'B') || !int.TryParse(sSlot, out iSlot)) return null;
            char c = sArmStation[1];
            int iPlace = c == 'A' ? -1 : c == 'S' ? -2 : CassetteIndex(c);
            if (iPlace == -1 && c != 'A') return null;
            if (iPlace >= 0 && (iSlot < 1 || iSlot > Cassette.GetLength(1))) return null;
            return new[] { sArmStation[0] == 'A' ? 1 : 2, iPlace, iSlot - 1 };
        }

        private bool Here(int[] aSlot)
        {
            return aSlot[1] == -1 ? AlignerWafer : aSlot[1] == -2 ? StageWafer : Cassette[aSlot[1], aSlot[2]] == 1;
        }

        private void Here(int[] aSlot, bool bWafer)
        {
            if (aSlot[1] == -1) AlignerWafer = bWafer;
            else if (aSlot[1] == -2) StageWafer = bWafer;
            else Cassette[aSlot[1], aSlot[2]] = bWafer ? 1 : 0;
        }

        public void Dispose()
        {
            m_bRun = false;
            m_listener.Stop();
            lock (m_lock) m_lstSock.ForEach(s => s.Close());
        }
    }
}
