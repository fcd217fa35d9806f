// Stand-in for what the Windows .NET Framework host does for System.IO.Ports and Mono on Linux does not:
// (1) SerialPort.Open() on a pseudo-terminal fails in Mono because it sets DTR/RTS with modem ioctls a pty lacks:
//     a finalizer on the internal SerialPortStream.SetSignal swallows that exception;
// (2) Mono never raises SerialPort.DataReceived: a postfix on SerialPort.Open starts a poller that calls the
//     internal SerialPort.OnDataReceived whenever BytesToRead > 0;
// (3) Mono's SerialPort.ReadExisting() with nothing received waits ReadTimeout and throws TimeoutException, where .NET
//     returns "": a prefix returns "" then.
// Install() once at start (the tests and the example do).
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace Stubs.Machine
{
    public static class MonoSerialPatch
    {
        private static bool s_bInstalled;
        private static readonly object s_lock = new object();

        public static void Install()
        {
            lock (s_lock)
            {
                if (s_bInstalled || Type.GetType("Mono.Runtime") == null) return;
                Harmony harmony = new Harmony("stubs.machine.monoserial");
                Type tStream = typeof(SerialPort).Assembly.GetType("System.IO.Ports.SerialPortStream");
                harmony.Patch(tStream.GetMethod("SetSignal", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
                    finalizer: new HarmonyMethod(typeof(MonoSerialPatch).GetMethod(nameof(SwallowException), BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(typeof(SerialPort).GetMethod("Open"),
                    postfix: new HarmonyMethod(typeof(MonoSerialPatch).GetMethod(nameof(StartPoller), BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(typeof(SerialPort).GetMethod("ReadExisting"),
                    prefix: new HarmonyMethod(typeof(MonoSerialPatch).GetMethod(nameof(EmptyWhenNothing), BindingFlags.Static | BindingFlags.NonPublic)));
                s_bInstalled = true;
            }
        }

        private static Exception SwallowException(Exception __exception)
        {
            return null;
        }

        private static bool EmptyWhenNothing(SerialPort __instance, ref string __result)
        {
            if (__instance.BytesToRead > 0) return true;
            __result = "";
            return false;
        }

        private static void StartPoller(SerialPort __instance)
        {
            SerialPort port = __instance;
            MethodInfo onData = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(SerialDataReceivedEventArgs) }, null); // Mono 另有一个 SerialPinChangedEventArgs 重载
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { SerialData.Chars }, null);
            Thread thd = new Thread(() =>
            {
                try
                {
                    while (port.IsOpen)
                    {
                        if (port.BytesToRead > 0) onData.Invoke(port, new[] { args });
                        Thread.Sleep(5);
                    }
                }
                catch (Exception)
                {
                    // 端口已关闭
                }
            });
            thd.IsBackground = true;
            thd.Start();
        }
    }
}
