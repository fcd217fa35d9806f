/*
 * Wraps one TCP connection in a simple framed protocol. Start launches a background thread that
 * decodes frames in order and hands each one to onReceived on that thread. Send may be called from
 * any thread. Any send or receive failure ends in Close, which runs at most once and then calls
 * onClosed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetUtil
{
    /// <summary>
    /// 一条TCP连接：收发帧 [命令名长度 int32][命令名 UTF8][数据长度 int32][数据]，客户端与服务端共用
    /// </summary>
    internal class CxNetConnection
    {
        private readonly TcpClient m_tcp;
        private readonly NetworkStream m_stream;
        private readonly object m_sendLock = new object();
        /// <summary>
        /// 0 while the connection is open; Close sets it to 1 atomically.
        /// </summary>
        private int m_nClosed = 0;
        private readonly Action<string, byte[]> m_onReceived;
        private readonly Action m_onClosed;

        public string RemotePoint { get; private set; }

        public CxNetConnection(TcpClient tcp, Action<string, byte[]> onReceived, Action onClosed)
        {
            m_tcp = tcp;
            m_stream = tcp.GetStream();
            // Captured once here because the server uses it as its dictionary key inside onClosed.
            // By then the socket is closed, and its RemoteEndPoint can no longer be read.
            RemotePoint = tcp.Client.RemoteEndPoint.ToString();
            m_onReceived = onReceived;
            m_onClosed = onClosed;
        }

        /// <summary>启动接收线程</summary>
        public void Start()
        {
            Thread thd = new Thread(ReceiveLoop);
            thd.IsBackground = true;
            thd.Start();
        }

        public bool Send(string sCommandName, byte[] data)
        {
            byte[] cmd = Encoding.UTF8.GetBytes(sCommandName);
            // Sending command "Ab" with 3 data bytes builds 8 + 2 + 3 = 13 bytes: a length of 2,
            // 'A', 'b', a length of 3, then the data. BitConverter writes the lengths in the
            // machine's byte order.
            byte[] pack = new byte[8 + cmd.Length + data.Length];
            BitConverter.GetBytes(cmd.Length).CopyTo(pack, 0);
            cmd.CopyTo(pack, 4);
            BitConverter.GetBytes(data.Length).CopyTo(pack, 4 + cmd.Length);
            data.CopyTo(pack, 8 + cmd.Length);
            try
            {
                // The whole frame goes out in one Write under the lock, so frames from concurrent
                // senders never interleave their bytes.
                lock (m_sendLock) m_stream.Write(pack, 0, pack.Length);
                return true;
            }
            catch (Exception)
            {
                // A failed write closes the connection, which fires onClosed, and reports false to
                // the caller.
                Close();
                return false;
            }
        }

        private byte[] ReadExact(int nLen)
        {
            // A negative length read from the peer lands here. The exception then closes the
            // connection through ReceiveLoop's catch.
            if (nLen < 0) throw new IOException("bad frame length");
            byte[] buf = new byte[nLen];
            int nRead = 0;
            while (nRead < nLen)
            {
                int n = m_stream.Read(buf, nRead, nLen - nRead);
                // Read returns 0 once the peer has shut down its side, so a short frame means the
                // connection is gone.
                if (n <= 0) throw new IOException("connection closed");
                nRead += n;
            }
            return buf;
        }

        private void ReceiveLoop()
        {
            try
            {
                while (true)
                {
                    // The order is fixed: name length, name, data length, then data. The handler
                    // runs on this thread, so the next frame is not read until it returns.
                    string sCommand = Encoding.UTF8.GetString(ReadExact(BitConverter.ToInt32(ReadExact(4), 0)));
                    byte[] data = ReadExact(BitConverter.ToInt32(ReadExact(4), 0));
                    m_onReceived(sCommand, data);
                }
            }
            catch (Exception)
            {
                // Any exception ends the loop and closes the connection, including one thrown by
                // the onReceived handler.
                Close();
            }
        }

        /// <summary>关闭连接，只通知一次断开</summary>
        public void Close()
        {
            // Exchange returns the old value, so only the first caller gets past this point, even
            // when the receive thread and a sender fail at the same moment.
            if (Interlocked.Exchange(ref m_nClosed, 1) != 0) return;
            try { m_tcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            m_tcp.Close();
            // onClosed runs on whichever thread called Close: the receive thread, a failing sender
            // or StopServer's caller.
            m_onClosed();
        }
    }
}
