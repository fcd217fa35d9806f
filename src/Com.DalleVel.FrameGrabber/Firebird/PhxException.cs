/*
 * Turns a failing status from the native PHX library into an exception that carries the function
 * name, the status code and the library's text for that code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using static ActiveSilicon.Phx;
using CyretixLib;

namespace Com.DalleVel.FrameGrabber.Firebird
{
    public class PhxException : Exception
    {
        public PhxException(string szFnName, etStat eErrCode, string szDescString)
            : base(szDescString)
        {
            FunctionName = szFnName;
            ErrorCode = eErrCode;
        }
        public string FunctionName { get; private set; }
        public etStat ErrorCode { get; private set; }

        /// <summary>
        /// PHX_OK returns at once. Any other code is decoded into a 512-character buffer, and the
        /// resulting PhxException is logged in the catch and then rethrown unchanged to the caller.
        /// </summary>
        public static void ThrowOnError(string szFnName, etStat eErrCode)
        {
            if (eErrCode != etStat.PHX_OK)
            {
                try
                {
                    //开辟错误描述串缓冲区
                    StringBuilder szDescString = new StringBuilder(512);
                    // The buffer is passed as an ANSI string using the cdecl convention, and the
                    // native call writes the description into the StringBuilder's capacity.
                    PHX_ErrCodeDecode(szDescString, eErrCode);
                    throw new PhxException(szFnName, eErrCode, szDescString.ToString());
                }
                catch (Exception e)
                {
                    CyretixLog.Instance.WriteLog(e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// 访问Phoenix库，将错误码解码为描述串
        /// </summary>
        /// <param name="szDescString">接收描述串的缓冲区</param>
        /// <param name="eErrCode">错误码</param>
        [DllImport("phxlx64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "PHX_ErrCodeDecode")]
        public static extern void PHX_ErrCodeDecode(StringBuilder szDescString, etStat eErrCode);
    }
}
