/*
 * Manages TCP client connections to controllers addressed by IP and port. A single factory keeps
 * one ClientSocketController per endpoint, so every requester of the same endpoint shares one
 * socket. The controller reads in one of two modes, chosen at Connect: a background thread pushes
 * each received chunk to ReadAction, or callers pull one chunk at a time with Read. Read errors
 * and closure disconnect the socket, and later reads return an empty string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;

namespace NORNERIO.Hardware
{
    public class SocketFactory
    {
        private SocketFactory() { }
        private static SocketFactory _SocketFactory = new SocketFactory();
        /// <summary>
        /// Keyed by "IP:port"; a hit returns the existing controller regardless of its connection
        /// state.
        /// </summary>
        private Dictionary<string, ClientSocketController> _dicSocket = new Dictionary<string, ClientSocketController>();

        public static SocketFactory GetHandler()
        {
            return _SocketFactory;
        }

        public ClientSocketController GetSocketController(SocketParameter parameter)
        {
            string sKey = parameter.ServerIP + ":" + parameter.ServerPort;   // 同一IP不同端口是不同的连接
            if (_dicSocket.ContainsKey(sKey))
            {
                // 已存在
                return _dicSocket[sKey];
            }
            else
            {
                _dicSocket.Add(sKey, new ClientSocketController(parameter));
                return _dicSocket[sKey];
            }
        }
    }

    public class ClientSocketController
    {
        /// <summary>
        /// Only stores the endpoint, and the socket itself is created in Connect. An empty IP or a
        /// port of 0 or less throws.
        /// </summary>
        public ClientSocketController(SocketParameter parameter)
        {
            if (!string.IsNullOrEmpty(parameter.ServerIP) && parameter.ServerPort > 0)
            {
                _serverIP = parameter.ServerIP;
                _serverPort = parameter.ServerPort;
            }
            else
            {
                throw (new Exception("机械手通讯 参数格式有误"));
            }
        }

        private Socket _sockClient { get; set; }
        public Action<string> ReadAction { get; set; }

        /// <summary>
        /// False before the first Connect and after Disconnect, because both leave the socket field
        /// null.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (_sockClient == null)
                {
                    return false;
                }
                else
                {
                    return _sockClient.Connected;
                }
            }
        }

        private string _serverIP;
        private int _serverPort;

        /// <summary>
        /// Returns true at once if already connected. With isAction false, the first chunk the
        /// server sends after connecting is read and discarded, and later replies go to Read.
        /// </summary>
        public bool Connect(bool isAction = true)
        {
            if (Connected)
            {
                return true;
            }
            if (_sockClient == null)
            {
                _sockClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            try
            {
                // The 60-second receive timeout bounds every blocking Receive, including the one
                // inside Read.
                _sockClient.ReceiveTimeout = 1000 * 60;// 设置超时时间为60秒
                _sockClient.Connect(_serverIP, _serverPort);
                if (isAction)
                {
                    Thread RecvActionThread = new Thread(RecvActionWork);
                    RecvActionThread.IsBackground = true;
                    RecvActionThread.Start();
                }
                System.Threading.Thread.Sleep(25);
                if (!isAction) Read();  // 有接收线程时消息交给 ReadAction
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes the socket even if Shutdown throws. Either way the field becomes null, so the
        /// next Connect creates a fresh socket.
        /// </summary>
        public void Disconnect()
        {
            if (_sockClient == null)
                return;
            try
            {
                _sockClient.Shutdown(SocketShutdown.Both);
                _sockClient.Close();
                _sockClient = null;
            }
            catch (Exception ex)
            {
                _sockClient.Close();
                _sockClient = null;
            }
            
        }

        /// <summary>
        /// Joins the parameters with ';' and appends CRLF: ("X", 1, 2) sends "X;1;2\r\n".
        /// </summary>
        public int SendCommnad(string sCmd, params object[] aParam)
        {
            string sText = sCmd;
            for (int i = 0; i < aParam.Length; i++)
                sText += ";" + aParam[i].ToString();

            return Send(sText + "\r\n");
        }

        /// <summary>
        /// Sends the text as UTF-8 and returns the byte count from Socket.Send; it throws if there
        /// is no socket.
        /// </summary>
        public int Send(string sText)
        {
            if (_sockClient == null)
            {
                throw new Exception("连接已断开！");
            }
            return _sockClient.Send(Encoding.UTF8.GetBytes(sText));
        }

        StringBuilder m_sbBuffer = new StringBuilder(4194304);
        /// <summary>
        /// Runs until the socket is closed. Receive timeouts are retried, while any other error or
        /// a zero-length receive ends the thread. Each chunk goes to ReadAction as received, with
        /// no line framing.
        /// </summary>
        private void RecvActionWork()
        {
            byte[] recvBytes = new byte[4194304];
            while (_sockClient!=null && _sockClient.Connected)
            {
                int len = 0;
                try
                {
                    len = _sockClient.Receive(recvBytes, SocketFlags.None);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                {
                    continue;   // 接收超时：连接仍在，继续等
                }
                catch (Exception ex)
                {
                    return;
                } 
                if (len > 0)
                {
                    string sLine = Encoding.UTF8.GetString(recvBytes, 0, len);
                    if (ReadAction != null)
                    {
                        ReadAction(sLine);
                    }
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Blocks for a single Receive of up to 4 MiB and returns it decoded as UTF-8. An error
        /// (including the 60-second timeout) or a closed peer disconnects the socket and returns
        /// "", and with no connection it returns "" at once.
        /// </summary>
        public string Read()
        {
            byte[] recvBytes = new byte[4194304];

           while (_sockClient!=null && _sockClient.Connected)
            {
                int len = 0;
                try
                {
                    len = _sockClient.Receive(recvBytes, SocketFlags.None);
                }
                catch (Exception ex) {
                    Disconnect();
                    return "";
                }
                
                if (len > 0)
                {
                    return Encoding.UTF8.GetString(recvBytes, 0, len);
                }
                else
                {
                    Disconnect();
                    return "";
                }
            }
            return "";
        }

    }

    /// <summary>
    /// Endpoint settings for one controller; both values also form the factory's cache key.
    /// </summary>
    public class SocketParameter
    {
        public string ServerIP { get; set; }
        public int ServerPort { get; set; }
    }
}
