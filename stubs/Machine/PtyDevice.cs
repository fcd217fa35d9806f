// Base of the simulated serial devices: opens a pseudo-terminal, links it under a COM name (e.g. "COM12") in the
// working directory, where Mono's SerialPort("COM12") opens it, and hands every byte the project's code writes to
// OnReceived. Subclasses answer with Write().
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stubs.Machine
{
    public abstract class PtyDevice : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] private static extern int unlink(string path);

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private int m_fd = -1;
        private volatile bool m_bRun;
        private Thread m_thread;

        /// <summary>The COM name the device is linked under in the working directory.</summary>
        public string PortName { get; private set; }

        protected PtyDevice(string sPortName)
        {
            PortName = sPortName;
            m_fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (m_fd < 0 || grantpt(m_fd) != 0 || unlockpt(m_fd) != 0) throw new IOException("posix_openpt failed");
            byte[] termios = new byte[256];
            tcgetattr(m_fd, termios);
            cfmakeraw(termios);
            tcsetattr(m_fd, 0, termios);
            string sSlave = Marshal.PtrToStringAnsi(ptsname(m_fd));
            string sLink = Path.Combine(Environment.CurrentDirectory, sPortName);
            unlink(sLink);
            if (symlink(sSlave, sLink) != 0) throw new IOException("symlink " + sLink + " failed");
            m_bRun = true;
            m_thread = new Thread(ReadLoop) { IsBackground = true, Name = "pty " + sPortName };
            m_thread.Start();
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[4096];
            while (m_bRun)
            {
                PollFd pfd = new PollFd { fd = m_fd, events = 1 };
                if (poll(ref pfd, 1, 50) <= 0 || (pfd.revents & 1) == 0)
                {
                    if ((pfd.revents & 0x10) != 0) Thread.Sleep(20); // POLLHUP: nobody has the port open
                    continue;
                }
                int n = read(m_fd, buf, (IntPtr)buf.Length);
                if (n <= 0) { Thread.Sleep(20); continue; }
                byte[] data = new byte[n];
                Array.Copy(buf, data, n);
                try { OnReceived(data); }
                catch (Exception e) { Console.Error.WriteLine(PortName + ": " + e.Message); }
            }
        }

        /// <summary>Bytes the project's code wrote to the port.</summary>
        protected abstract void OnReceived(byte[] data);

        /// <summary>The device is switched off: it still reads but answers nothing.</summary>
        public bool Silent { get; set; }
        /// <summary>Answers go out a byte at a time, this many ms apart (0: at once).</summary>
        public int ByteDelayMs { get; set; }

        /// <summary>Sends bytes to the project's code.</summary>
        public void Write(byte[] data)
        {
            if (Silent) return;
            if (ByteDelayMs <= 0) { write(m_fd, data, (IntPtr)data.Length); return; }
            foreach (byte b in data)
            {
                write(m_fd, new[] { b }, (IntPtr)1);
                Thread.Sleep(ByteDelayMs);
            }
        }

        public void Dispose()
        {
            m_bRun = false;
            if (m_thread != null) m_thread.Join(500);
            if (m_fd >= 0) close(m_fd);
            m_fd = -1;
            unlink(Path.Combine(Environment.CurrentDirectory, PortName));
        }
    }
}
