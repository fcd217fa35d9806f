// Simulated TCP devices on 127.0.0.1 (port set by the creator), standing in for the coaxial RGB light of RGBLight and the
// network code reader of ReaderDlcodeFromNet. TcpDevice accepts clients and hands each one's bytes to OnReceived.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Machine
{
    public abstract class TcpDevice : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly List<Socket> m_lstClients = new List<Socket>();

        /// <summary>Clients now connected.</summary>
        public int ClientCount { get { lock (m_lstClients) return m_lstClients.Count; } }

        protected TcpDevice(int nPort)
        {
            m_listener = new TcpListener(IPAddress.Loopback, nPort);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "tcp " + nPort }.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket client = m_listener.AcceptSocket();
                    lock (m_lstClients) m_lstClients.Add(client);
                    new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // 监听已停止
            }
        }

        private void ReadLoop(Socket client)
        {
            byte[] buf = new byte[4096];
            try
            {
                int n;
                while ((n = client.Receive(buf)) > 0)
                {
                    byte[] data = new byte[n];
                    Array.Copy(buf, data, n);
                    OnReceived(client, data);
                }
            }
            catch (Exception)
            {
                // 连接断开
            }
            lock (m_lstClients) m_lstClients.Remove(client);
            client.Close();
        }

        /// <summary>Bytes a client sent; answer with client.Send.</summary>
        protected abstract void OnReceived(Socket client, byte[] data);

        public void Dispose()
        {
            m_listener.Stop();
            lock (m_lstClients) foreach (Socket s in m_lstClients) s.Close();
        }
    }

    /// <summary>
    /// Stands in for the coaxial RGB light of RGBLight. ASCII commands, each line ending LF (CR ignored), answered with a line
    /// ending CRLF: "ON" / "OFF" switch the light ("OK"), "SET c v" sets channel c (R, G or B) to v (0-255) ("OK");
    /// anything else gets "ERR".
    /// </summary>
    public class RgbLightDevice : TcpDevice
    {
        private readonly StringBuilder m_sbLine = new StringBuilder();
        private const string Channels = "RGB";

        public bool On { get; private set; }
        /// <summary>Levels of R, G, B.</summary>
        public int[] Levels { get; } = new int[3];

        public RgbLightDevice(int nPort) : base(nPort) { }

        protected override void OnReceived(Socket client, byte[] data)
        {
            foreach (char c in Encoding.ASCII.GetString(data))
            {
                if (c != '\n') { m_sbLine.Append(c); continue; }
                string sReply = Execute(m_sbLine.ToString().Trim().Split(' '));
                m_sbLine.Clear();
                client.Send(Encoding.ASCII.GetBytes(sReply + "\r\n"));
            }
        }

        private string Execute(string[] asCmd)
        {
            int nCh = asCmd.Length > 1 && asCmd[1].Length == 1 ? Channels.IndexOf(asCmd[1][0]) : -1;
            int nValue;
            if (asCmd.Length == 1 && (asCmd[0] == "ON" || asCmd[0] == "OFF")) { On = asCmd[0] == "ON"; return "OK"; }
            if (asCmd.Length == 3 && asCmd[0] == "SET" && nCh >= 0 && int.TryParse(asCmd[2], out nValue) && nValue >= 0 && nValue <= 255)
            {
                Levels[nCh] = nValue;
                return "OK";
            }
            return "ERR";
        }
    }

    /// <summary>Stands in for the network code reader of ReaderDlcodeFromNet: each "T" (0x54) triggers a read, answered with Code + CRLF.</summary>
    public class CodeReaderNetDevice : TcpDevice
    {
        /// <summary>The code in front of the reader.</summary>
        public string Code { get; set; } = "";

        public CodeReaderNetDevice(int nPort) : base(nPort) { }

        protected override void OnReceived(Socket client, byte[] data)
        {
            client.Send(CodeReaderComDevice.Answer(data, Code, "\r\n"));
        }
    }
}
