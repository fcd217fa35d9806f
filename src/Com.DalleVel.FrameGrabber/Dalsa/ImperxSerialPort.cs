/*
 * Drives a camera's register interface over a serial line as a SerialPort subclass. Every feature
 * property and command funnels into FeatureGetUint or FeatureSetUint. Each of those is a full
 * request/response transaction with retries, so each property access blocks on the port. The
 * constructor opens the port and pushes a fixed default configuration before the object is usable.
 * Failures surface as ImperxSerialPortException, whose HResult carries either the camera's NAC
 * code or 9 when retries run out.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace Com.DalleVel.FrameGrabber.Dalsa
{
    /// <summary>
    /// The port must stay open for the object's lifetime, because every member talks to the camera
    /// synchronously. Callers should not interleave transactions from several threads, since each
    /// one discards the shared buffers first.
    /// </summary>
    public class ImperxSerialPort : SerialPort
    {
        public const byte CHEETAH_READ_REG = 0x52;
        public const byte CHEETAH_WRITE_REG = 0x57;
        public const byte CHEETAH_RESP_OK = 0x06;
        public const byte CHEETAH_RESP_NAC = 0x15;

        /// <summary>
        /// Number of attempts per register read or write. At 0 or below, both methods skip the loop
        /// and throw code 9 at once.
        /// </summary>
        public int Retry = 10;
        /// <summary>
        /// Milliseconds to wait after sending a read command before reading the reply. Writes use
        /// their own fixed delays instead.
        /// </summary>
        public int RespDelay = 50;
        
        

        public ImperxSerialPort(string portName)
            : base(portName, 115200, Parity.None, 8, StopBits.One)
        {
            // Applies to each Read call, so a silent camera costs up to 3 s per attempt before a
            // retry.
            ReadTimeout = 3000;
            Open();
            try
            {
                // Defaults are written in this order before the trigger settings; any failing
                // write aborts construction.
                FeatureSetUint((ushort)CheetahRegisters.FRAME_MODE, 0);

                BitDepthSelector = 0;

                TriggerActivation = Dalsa.TriggerActivation.RisingEdge;
                TriggerSource = Dalsa.TriggerSource.PlsGen;
                ExposureMode = Dalsa.ExposureMode.Timed;
                // The trigger is left disabled, so the camera does not react to the pulse
                // generator until TriggerEnable is set.
                TriggerEnable = false;
            }
            catch
            {
                // Closing before rethrowing leaves no half-initialised object holding the port.
                Close();                                        // 构造失败时释放串口
                throw;
            }
        }
        /// <summary>
        /// Called at the start of every attempt so a late reply from an earlier attempt is not
        /// taken as the current answer.
        /// </summary>
        public void Clear()
        {
            DiscardOutBuffer();
            DiscardInBuffer();
        }

        /// <summary>
        /// Sends a 3-byte read command (0x52, address high, address low) and expects an OK byte
        /// followed by a 4-byte big-endian value. A NAC or timeout only triggers another attempt;
        /// after Retry failures, code 9 is thrown.
        /// </summary>
        public uint FeatureGetUint(UInt16 addr)
        {

            for (int i = 0; i < Retry; i++)
            {
                Clear();
                byte[] cmdbytes = { CHEETAH_READ_REG, (byte)(addr >> 8), (byte)addr };
                Write(cmdbytes, 0, cmdbytes.Length);

                Thread.Sleep(RespDelay);
                byte[] resp = new byte[5];
                try
                {
                    // 应答可能分几次到达：读满 5 字节（NAC 不再等）；超时则重试
                    int nRead = 0;
                    // Once the first byte is known not to be OK (for example a NAC), the loop
                    // stops, leaving resp[0] != OK so the attempt is retried.
                    while (nRead < resp.Length && (nRead == 0 || resp[0] == CHEETAH_RESP_OK))
                        nRead += Read(resp, nRead, resp.Length - nRead);
                }
                catch (TimeoutException)
                {
                    // A partial reply that times out is abandoned here; Clear at the next attempt
                    // drops any leftover bytes.
                    continue;
                }
                if (resp[0] == CHEETAH_RESP_OK)
                {
                    // The value arrives big-endian. For example, reply 06 00 00 01 2C becomes 2C
                    // 01 00 00 after the reversal, which BitConverter on a little-endian host
                    // reads as 300.
                    Array.Reverse(resp, 1, 4);
                    return BitConverter.ToUInt32(resp, 1);
                }
            }
            // Code 9 matches GetMessage's retry-exhaustion text.
            throw new ImperxSerialPortException(string.Format("Failed to read register 0x{0:X4}, error code = 9 !", addr), 9);
        }

        /// <summary>
        /// Sends 0x57, the big-endian address, then the big-endian value. For example, address
        /// 0x6010 with value 300 gives 57 60 10 00 00 01 2C. An OK reply returns and a NAC throws
        /// immediately with the camera's code. Anything else, or a timeout, is retried.
        /// </summary>
        public void FeatureSetUint(UInt16 addr, UInt32 value)
        {
            for (int i = 0; i < Retry; i++)
            {
                Clear();
                byte[] valueBytes = BitConverter.GetBytes(value).Reverse().ToArray();
                byte[] cmdbytes = { CHEETAH_WRITE_REG, (byte)(addr >> 8), (byte)addr, 0, 0, 0, 0 };
                Array.Copy(valueBytes, 0, cmdbytes, 3, 4);
                Write(cmdbytes, 0, cmdbytes.Length);
                // For addresses 0x6000–0x603F and 0x6060–0x60FF, the reply is awaited for 700 ms.
                // Both checks can apply, so 0x6070 and above wait 2.4 s in total.
                if (cmdbytes[1] == 0x60 && (cmdbytes[2] < 0x40 || cmdbytes[2] >= 0x60))
                {
                    Thread.Sleep(700);
                }
                if (cmdbytes[1] == 0x60 && cmdbytes[2] >= 0x70)
                {
                    Thread.Sleep(1700);
                }
                byte[] resp = new byte[2];
                try
                {
                    // If only the NAC byte has arrived so far, a second read fetches its error
                    // code. An OK reply needs only its first byte.
                    if (Read(resp, 0, resp.Length) == 1 && resp[0] == CHEETAH_RESP_NAC)
                        Read(resp, 1, 1);                       // NAC 的错误码可能后到
                }
                catch (TimeoutException)
                {
                    continue;
                }
                if (resp[0] == CHEETAH_RESP_OK)
                    return;
                else if (resp[0] == CHEETAH_RESP_NAC)
                {
                    // A NAC is not retried; the camera's error code becomes the exception's
                    // HResult.
                    throw new ImperxSerialPortException(string.Format("Failed to write register 0x{0:X4}, error code = {1} !", addr, resp[1]), resp[1]);
                }
            }
            throw new ImperxSerialPortException(string.Format("Failed to write register 0x{0:X4}, error code = 9 !", addr), 9);
        }

        /// <summary>
        /// 设备复位，相机会复位，绝大多数配置会丢失
        /// </summary>
        public void DeviceReset()
        {
            // Address low byte 0x1C is below 0x40, so this write waits 700 ms before reading the
            // acknowledgement.
            FeatureSetUint(0x601C, 0xDEADBEEF);
        }

        /// <summary>
        /// 从厂商或用户加载配置
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool LoadFromFactoryOrUser(int index)
        {
            // Index 0 selects factory and 1 or 2 the user sets. Any other index returns false
            // without contacting the camera.
            switch (index)
            {
              case 0:
                    FeatureSetUint((ushort)CheetahRegisters.Load_From_Factory_WO, 1);
                    return true;
             case 1:
                    FeatureSetUint((ushort)CheetahRegisters.Load_From_User1_WO, 1);
                    return true;
             case 2:
                    FeatureSetUint((ushort)CheetahRegisters.Load_From_User2_WO, 1);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 保存到用户配置
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool SaveToUser(int index)
        {
            // Only user sets 1 and 2 can be written; index 0 or any other value returns false
            // without a transaction.
            switch (index)
            {
                case 1:
                    FeatureSetUint((ushort)CheetahRegisters.Save_to_User1_WO, 1);
                    return true;
                case 2:
                    FeatureSetUint((ushort)CheetahRegisters.Save_to_User2_WO, 1);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 发出软件触发信号
        /// </summary>
        public void SoftwareTrigger()
        {
            FeatureSetUint((ushort)CheetahRegisters.SW_TRIGGER_WO, 1);
        }

        /// <summary>
        /// 触发使能
        /// </summary>
        public bool TriggerEnable
        {
            // Only a register value of exactly 1 reads as true.
            get { return FeatureGetUint((ushort)CheetahRegisters.TRG_EN) == 1; }
            set { FeatureSetUint((ushort)CheetahRegisters.TRG_EN, (uint)(value? 1:0)); }
        }

        /// <summary>
        /// 触发源
        /// </summary>
        public TriggerSource TriggerSource
        {
            // Enum.ToObject does not validate, so an unexpected register value yields an undefined
            // enum member rather than an error.
            get { return (TriggerSource)Enum.ToObject(typeof(TriggerSource), FeatureGetUint((ushort)CheetahRegisters.TRG_INP_SEL)); }
            set { FeatureSetUint((ushort)CheetahRegisters.TRG_INP_SEL, (uint)value); }
        }

        /// <summary>
        /// 触发沿
        /// </summary>
        public TriggerActivation TriggerActivation
        {
            get { return (TriggerActivation)Enum.ToObject(typeof(TriggerActivation), FeatureGetUint((ushort)CheetahRegisters.TRG_EDG_SEL)); }
            set { FeatureSetUint((ushort)CheetahRegisters.TRG_EDG_SEL, (uint)value); }
        }

        /// <summary>
        /// 曝光模式
        /// </summary>
        public ExposureMode ExposureMode
        {
            get { return (ExposureMode)Enum.ToObject(typeof(ExposureMode), FeatureGetUint((ushort)CheetahRegisters.FRAME_A_EXP_CTRL)); }
            set { FeatureSetUint((ushort)CheetahRegisters.FRAME_A_EXP_CTRL, (uint)value); }
        }
        /// <summary>
        /// 曝光时间
        /// </summary>
        public uint ExposureTime
        {
            get { return FeatureGetUint((ushort)CheetahRegisters.FRAME_A_INTEGRATION_LINES); }
            set { FeatureSetUint((ushort)CheetahRegisters.FRAME_A_INTEGRATION_LINES, value); }
        }

        public uint PulseWidth
        {
            get { return FeatureGetUint((ushort)CheetahRegisters.PLS_GEN_WDT); }
            set { FeatureSetUint((ushort)CheetahRegisters.PLS_GEN_WDT, value); }
        }

        public bool PulseEnable
        {
            get { return FeatureGetUint((ushort)CheetahRegisters.PLS_GEN_EN) == 1; }
            set { FeatureSetUint((ushort)CheetahRegisters.PLS_GEN_EN, (uint)(value ? 1 : 0)); }
        }

        /// <summary>
        /// 获取最大帧率
        /// </summary>
        public uint AcquisitionFramePeriod
        {
            get { return FeatureGetUint((ushort)CheetahRegisters.FRAME_A_FXD_PRD); }
            set { FeatureSetUint((ushort)CheetahRegisters.FRAME_A_FXD_PRD, value); } 
        }

        /// <summary>
        /// 获取像素 8位或16位
        /// </summary>
        public uint BitDepthSelector
        {
            get { return FeatureGetUint((ushort)CheetahRegisters.BIT_DEPTH); }
            set { FeatureSetUint((ushort)CheetahRegisters.BIT_DEPTH, value ); }
        }

        public string AssembyPartNumber
        {
            get
            {
                // Each 32-bit register holds four characters. Its value is reversed back to wire
                // order, and the four registers are concatenated into 16 bytes.
                byte[] bytes = new byte[16];
                byte[] b1 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Assemby_Part_Number1_RO)).Reverse().ToArray();
                byte[] b2 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Assemby_Part_Number2_RO)).Reverse().ToArray();
                byte[] b3 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Assemby_Part_Number3_RO)).Reverse().ToArray();
                byte[] b4 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Assemby_Part_Number4_RO)).Reverse().ToArray();
                Array.Copy(b1, 0, bytes, 0, 4);
                Array.Copy(b2, 0, bytes, 4, 4);
                Array.Copy(b3, 0, bytes, 8, 4);
                Array.Copy(b4, 0, bytes, 12, 4);
                // The text ends at the first NUL. For example, registers 0x41424344 and 0x00000000
                // give "ABCD".
                return Encoding.Default.GetString(bytes).Split('\0')[0];
            }
        }

        public string DeviceSerialNumber
        {
            get
            {
                // Same decoding as AssembyPartNumber, but over two registers (8 bytes).
                byte[] bytes = new byte[8];
                byte[] b1 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Assembly_Serial_Number1_RO)).Reverse().ToArray();
                byte[] b2 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Assembly_Serial_Number2_RO)).Reverse().ToArray();
                Array.Copy(b1, 0, bytes, 0, 4);
                Array.Copy(b2, 0, bytes, 4, 4);
                return Encoding.Default.GetString(bytes).Split('\0')[0];
            }
        }

        public string CMOSSerialNumber
        {
            get
            {
                byte[] bytes = new byte[8]; 
                byte[] b1 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.CCD_Serial_Number1_RO)).Reverse().ToArray();
                byte[] b2 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.CCD_Serial_Number2_RO)).Reverse().ToArray();
                Array.Copy(b1, 0, bytes, 0, 4);
                Array.Copy(b2, 0, bytes, 4, 4);
                return Encoding.Default.GetString(bytes).Split('\0')[0];
            }
        }

        public string CameraType
        {
            get
            {
                byte[] bytes = new byte[16];
                byte[] b1 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Camera_Type1_RO)).Reverse().ToArray();
                byte[] b2 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Camera_Type2_RO)).Reverse().ToArray();
                byte[] b3 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Camera_Type3_RO)).Reverse().ToArray();
                byte[] b4 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Camera_Type4_RO)).Reverse().ToArray();
                Array.Copy(b1, 0, bytes, 0, 4);
                Array.Copy(b2, 0, bytes, 4, 4);
                Array.Copy(b3, 0, bytes, 8, 4);
                Array.Copy(b4, 0, bytes, 12, 4);
                return Encoding.Default.GetString(bytes).Split('\0')[0];
            }
        }

        public string ManufacturerDate
        {
            get
            {
                byte[] bytes = new byte[8];
                byte[] b1 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Date_of_Manufacturer1_RO)).Reverse().ToArray();
                byte[] b2 = BitConverter.GetBytes(FeatureGetUint((ushort)CheetahRegisters.Date_of_Manufacturer2_RO)).Reverse().ToArray();
                Array.Copy(b1, 0, bytes, 0, 4);
                Array.Copy(b2, 0, bytes, 4, 4);
                return Encoding.Default.GetString(bytes).Split('\0')[0];
            }
        }

        public string SensorType
        {
            get
            {
                // A value of 0xB reports "Mono"; every other value, including unknown ones,
                // reports "Bayer".
                return FeatureGetUint(0x7040) == 0xB ? "Mono" : "Bayer"; 
            }
        }


    }

    public class ImperxSerialPortException : Exception
    {
        public ImperxSerialPortException(string message, int errorcode)
            : base(message)
        {
            // HResult carries the numeric code so callers can pass it to GetMessage.
            HResult = errorcode;
        }

        /// <summary>
        /// Maps the camera's NAC codes, plus 9 for exhausted retries, to text. Unknown codes fall
        /// to the default.
        /// </summary>
        public static string GetMessage(int errorcode)
        {
            switch (errorcode)
            {
                case 0:
                    return "No error";
                case 1:
                    return "Invalid command. An invalid command(not 52 or 57) has been sent to the camera.";
                case 2:
                    return "Timeout";
                case 3:
                    return "Checksum error";
                case 4:
                    return "Value less then minimum";
                case 5:
                    return "Value higher than maximum";
                case 6:
                    return "AGC error";
                case 7:
                    return "Supervisor mode error";
                case 8:
                    return "Mode not supported error";
                case 9:
                    return "Exceed number of retries";
                default:
                    return "Unexpected error";
            }
        }
    }
}
