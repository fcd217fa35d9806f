/*
 * Talks to a camera over a serial port using a small register protocol. One shared instance opens
 * the port, ReadRegister and WriteRegister each send one framed request and check the reply's
 * first byte for the acknowledgement, and Close releases the port. A request starts with a command
 * byte followed by a big-endian 16-bit register address, and a write adds a big-endian 32-bit
 * value. A read reply carries the acknowledgement plus four data bytes. Both register calls use
 * the port directly, so Open must succeed first; CheetahRegisters supplies the 16-bit addresses
 * they take.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO.Ports;
using System.Windows.Forms;

namespace NORNERIO.Hardware
{
    public class CCamSerialCom
    {
        /// <summary>
        /// Lazily created shared instance: the first access constructs it and every later access
        /// returns the same object, so all callers share the one port it holds.
        /// </summary>
        public static CCamSerialCom Instance
        {
            get
            {
                if (m_Instance == null)
                    m_Instance = new CCamSerialCom();
                return m_Instance;
            }
        }
        private static CCamSerialCom m_Instance = null;
        /// <summary>
        /// Null whenever no port is held; Open and Close test it to decide whether there is
        /// anything to create or release.
        /// </summary>
        private SerialPort m_port = null;       
        /// <summary>
        /// False only between a successful Open and the next Close; a failed Open leaves it true as
        /// well.
        /// </summary>
        public bool disposed = true;
        SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);

        /// <summary>
        /// Command bytes go in the first position of each request frame, and the last constant is
        /// the reply byte that marks success.
        /// </summary>
        private const byte CHEETAH_READ_REG = 0x52;
        private const byte CHEETAH_WRITE_REG = 0x57;
        private const byte CHEETAH_WRITE_PAGE_REG = 0x59;
        private const byte CHEETAH_RESP_OK = 0x06;

         /// <summary>
         /// Returns true at once if a port is already held, without checking that it matches name
         /// or reopening it. Otherwise it sets up 115200 baud, 8 data bits, no parity, one stop
         /// bit, 3-second read and write timeouts and 1 KB buffers, then opens the port. On any
         /// exception it shows the message and stack trace in a message box, releases the
         /// half-built port and returns false, so a later call can try again.
         /// </summary>
         public bool Open(string name)
        {
                   if (m_port != null)
                   {
                       return true;
                   }
                   else
                   {
                       try
                       {
                           m_port = new SerialPort();
                           m_port.PortName = name;
                           m_port.BaudRate = 115200;
                           m_port.DataBits = 8;
                           m_port.Parity = Parity.None;
                           m_port.StopBits = StopBits.One;
                           m_port.ReadTimeout = 3000;
                           m_port.WriteTimeout = 3000;
                           m_port.ReadBufferSize = 1024;
                           m_port.WriteBufferSize = 1024;
                           m_port.Open();
                           disposed = false;
                           return true;
                       }
                       catch(Exception ex)
                       {
                          MessageBox.Show(ex.Message + ex.StackTrace + ex.Source);
                           m_port.Close();
                           m_port.Dispose();
                           m_port = null;
                           disposed = true;
                           return false;
                       }
                   }
         }
         /// <summary>
         /// Sends a 3-byte read request and collects the reply after waiting resp_delay
         /// milliseconds. On success, outVal is built from reply bytes 1 to 4, most significant
         /// first. If the write or read throws (a timeout included), or the first reply byte isn't
         /// the acknowledgement, outVal is 0 and the result is false.
         /// </summary>
         public bool ReadRegister(UInt16 addr, out UInt32 outVal, int resp_delay = 0)
         {
             byte[] txData = new byte[3];
             txData[0] = CHEETAH_READ_REG;
             // Address goes high byte first: 0x6080 becomes 0x60 then 0x80, so the frame is 52 60
             // 80.
             txData[1] = (byte)(addr >> 8);
             txData[2] = (byte)(addr & 0xff);
             int txCount = 3;
             byte[] rxData = new byte[5];
             int rxCount = rxData.Length;
            
             try
             {
                     m_port.Write(txData, 0, txCount);
             }
             catch
             {
                 outVal = 0;
                 return false;
             }
             // The pause gives the camera time before reading; with the default 0, the read relies
             // only on the 3-second port timeout.
             System.Threading.Thread.Sleep(resp_delay);
             try
             {
                 // 应答可能分几次到达：读满 5 字节（NAC 只有错误码，不再等）
                 int nRead = 0;
                 // If the reply arrives as 2 then 3 bytes, the first Read returns 2 and the second
                 // fills indexes 2 to 4. If bytes stop coming before 5 are in, the timeout throws
                 // and the catch below returns false.
                 while (nRead < rxCount && (nRead == 0 || rxData[0] == CHEETAH_RESP_OK))
                     nRead += m_port.Read(rxData, nRead, rxCount - nRead);
             }
             catch
             {
                 outVal = 0;
                 return false;
             }
 
             if (rxData[0] != CHEETAH_RESP_OK)
             {
                 outVal = 0;
                 return false;
             }
             else
             {
                 // Example: reply 06 00 01 02 03 gives 0x00010203 = 66051. Each byte sits in its
                 // own 8-bit slot, so adding the shifted values equals OR-ing them. A top byte of
                 // 0x80 or more makes the int sum negative, but the cast to UInt32 in the default
                 // unchecked context keeps the same bit pattern.
                 int data0 = rxData[4];
                 int data1 = rxData[3] << 8;
                 int data2 = rxData[2] << 16;
                 int data3 = rxData[1] << 24;
 
                 outVal = (UInt32)(data0 + data1 + data2 + data3);
 
             }
             
             return true;
         }

         /// <summary>
         /// Sends a 7-byte write request and reports success only if the first reply byte is the
         /// acknowledgement. Unlike ReadRegister, it reads the reply with a single Read call, which
         /// takes whatever bytes have already arrived, up to 2.
         /// </summary>
         public bool WriteRegister(UInt16 addr, UInt32 inVal, int resp_delay = 0)
         {
             byte[] txData = new byte[7];
             txData[0] = CHEETAH_WRITE_REG;
             txData[1] = (byte)(addr >> 8);
             txData[2] = (byte)(addr & 0xff);

             // Value goes most significant byte first: 0x12345678 is sent as 12 34 56 78, after
             // the command byte and the two address bytes.
             txData[3] = (byte)(inVal >> 24);
             txData[4] = (byte)((inVal >> 16) & 0xff);
             txData[5] = (byte)((inVal >> 8) & 0xff);
             txData[6] = (byte)(inVal & 0xff);

             int txCount = 7;

             byte[] rxData = new byte[2];
             rxData[0] = 0;
             rxData[1] = 0;
             int rxCount = 2;    // ACK 一字节；NAC 两字节（含错误码），一并读走

             try
             {
                 m_port.Write(txData, 0, txCount);
             }
             catch
             {
                 return false;
             }

             // For addresses with high byte 0x60, these checks replace the caller's delay whatever
             // it was. A low byte below 0x40, or 0x60 and up, gets 700 ms, and 0x70 and up is
             // raised to 1700 ms by the next check. So Supervisor_Mode_WO (0x6014) and
             // Load_From_Factory_WO (0x6060) wait 700 ms, Save_to_User1_WO (0x6074) waits 1700 ms,
             // and 0x6040 to 0x605F keep the caller's value.
             if (txData[1] == 0x60 && (txData[2] < 0x40 || txData[2] >= 0x60))
             {
                 resp_delay = 700;
             }

             if (txData[1] == 0x60 && txData[2] >= 0x70)
             {
                 resp_delay = 1700;
             }
             System.Threading.Thread.Sleep(resp_delay);
             try
             {
                 // Returns once any byte is available, which is why only index 0 is checked below;
                 // a timeout throws and gives false.
                 m_port.Read(rxData, 0, rxCount);
             }
             catch
             {
                 return false;
             }

             if (rxData[0] != CHEETAH_RESP_OK)
             { 
                 return false;
             }
             else
        
                 return true;
         }
         /// <summary>
         /// Does nothing when no port is held. Otherwise it closes the port if open, disposes it
         /// and clears the field, so a later Open builds a fresh port.
         /// </summary>
         public void Close()
         {
             if (m_port == null) return;

             if (m_port.IsOpen) m_port.Close();
             m_port.Dispose();
             m_port = null;
             disposed = true;
         }
    }
    /// <summary>
    /// CHEETAH
    /// </summary>
    public class CheetahRegisters
    {
        // Imaging parameters
        public const UInt16 FRAME_A_ROI_Y1 = 0x0000;
        /// <summary>
        /// Addresses step by 4 within each group, and the Frame B imaging block repeats Frame A's
        /// layout 0x100 higher.
        /// </summary>
        public const UInt16 FRAME_A_ROI_H1 = 0x0004;
        public const UInt16 FRAME_A_ROI_X1 = 0x0008;
        public const UInt16 FRAME_A_ROI_W1 = 0x000C;
        public const UInt16 FRAME_A_SUB_ROI_Y2 = 0x0010;
        public const UInt16 FRAME_A_SUB_ROI_H2 = 0x0014;
        public const UInt16 FRAME_A_SUB_ROI_X2 = 0x0018;
        public const UInt16 FRAME_A_SUB_ROI_W2 = 0x001C;
        public const UInt16 FRAME_A_SUB_ROI_Y3 = 0x0020;
        public const UInt16 FRAME_A_SUB_ROI_H3 = 0x0024;
        public const UInt16 FRAME_A_SUB_ROI_X3 = 0x0028;
        public const UInt16 FRAME_A_SUB_ROI_W3 = 0x002C;
        public const UInt16 FRAME_A_SUB_ROI_Y4 = 0x0030;
        public const UInt16 FRAME_A_SUB_ROI_H4 = 0x0034;
        public const UInt16 FRAME_A_SUB_ROI_X4 = 0x0038;
        public const UInt16 FRAME_A_SUB_ROI_W4 = 0x003C;
        public const UInt16 FRAME_A_DECIMATION = 0x0040;
        public const UInt16 FRAME_A_VIDEO_BLANKING = 0x0044;
        public const UInt16 FRAME_A_BLACK_LEVEL = 0x0050;
        public const UInt16 FRAME_A_GAIN = 0x0054;
        public const UInt16 FRAME_B_ROI_Y1 = 0x0100;
        public const UInt16 FRAME_B_ROI_H1 = 0x0104;
        public const UInt16 FRAME_B_ROI_X1 = 0x0108;
        public const UInt16 FRAME_B_ROI_W1 = 0x010C;
        public const UInt16 FRAME_B_SUB_ROI_Y2 = 0x0110;
        public const UInt16 FRAME_B_SUB_ROI_H2 = 0x0114;
        public const UInt16 FRAME_B_SUB_ROI_X2 = 0x0118;
        public const UInt16 FRAME_B_SUB_ROI_W2 = 0x011C;
        public const UInt16 FRAME_B_SUB_ROI_Y3 = 0x0120;
        public const UInt16 FRAME_B_SUB_ROI_H3 = 0x0124;
        public const UInt16 FRAME_B_SUB_ROI_X3 = 0x0128;
        public const UInt16 FRAME_B_SUB_ROI_W3 = 0x012C;
        public const UInt16 FRAME_B_SUB_ROI_Y4 = 0x0130;
        public const UInt16 FRAME_B_SUB_ROI_H4 = 0x0134;
        public const UInt16 FRAME_B_SUB_ROI_X4 = 0x0138;
        public const UInt16 FRAME_B_SUB_ROI_W4 = 0x013C;
        public const UInt16 FRAME_B_DECIMATION = 0x0140;
        public const UInt16 FRAME_B_VIDEO_BLANKING = 0x0144;
        public const UInt16 FRAME_B_BLACK_LEVEL = 0x0150;
        public const UInt16 FRAME_B_GAIN = 0x0154;
        public const UInt16 BIT_DEPTH = 0x040C;
        public const UInt16 TAPS_MODE = 0x0424;
        // Fixed Period Registers
        public const UInt16 FRAME_A_FXD_PRD_EN = 0x0700;
        public const UInt16 FRAME_A_FXD_PRD = 0x0704;
        public const UInt16 FRAME_B_FXD_PRD_EN = 0x0708;
        public const UInt16 FRAME_B_FXD_PRD = 0x070C;
        public const UInt16 FRAME_A_LINE_TIME = 0x0710;
        public const UInt16 FRAME_B_LINE_TIME = 0x0714;
        public const UInt16 FRAME_A_NMB = 0x0718;
        public const UInt16 FRAME_B_NMB = 0x071C;
        public const UInt16 FRAME_A_EXP_CTRL = 0x0720;
        public const UInt16 FRAME_B_EXP_CTRL = 0x0724;
        public const UInt16 FRAME_A_INTEGRATION_LINES = 0x0728;
        public const UInt16 FRAME_A_INTEGRATION_CLOCKS = 0x072C;
        public const UInt16 FRAME_B_INTEGRATION_LINES = 0x0730;
        public const UInt16 FRAME_B_INTEGRATION_CLOCKS = 0x0734;
        public const UInt16 ADC_BIT_DEPTH = 0x0738;
        public const UInt16 FRAME_A_DECIMATION_MODE = 0x073C;
        public const UInt16 FRAME_A_SUBSAMPLING_NP_PARAMETER = 0x0740;
        public const UInt16 FRAME_A_SUBSAMPLING_M_PARAMETER = 0x0744;
        public const UInt16 FRAME_A_ANALOG_GAIN = 0x0748;
        public const UInt16 FRAME_A_DIGITAL_GAIN_FINE = 0x074C;
        public const UInt16 FRAME_A_DIGITAL_GAIN_COURSE = 0x0750;
        public const UInt16 FRAME_B_DECIMATION_MODE = 0x0754;
        public const UInt16 FRAME_B_SUBSAMPLING_NP_PARAMETER = 0x0758;
        public const UInt16 FRAME_B_SUBSAMPLING_M_PARAMETER = 0x075C;
        public const UInt16 FRAME_B_ANALOG_GAIN = 0x0760;
        public const UInt16 FRAME_B_DIGITAL_GAIN_FINE = 0x0764;
        public const UInt16 FRAME_B_DIGITAL_GAIN_COURSE = 0x0768;
        public const UInt16 SHUTTER_MODE = 0x076C;
        public const UInt16 VERTICAL_FLIP = 0x0770;
        public const UInt16 HORIZONTAL_FLIP = 0x0774;
        public const UInt16 FRAMEA_AVERAGING_TYPE = 0x0778;
        public const UInt16 FRAMEB_AVERAGING_TYPE = 0x077C;
        public const UInt16 SCAN_MODE_SEL = 0x0780;
        public const UInt16 FRAME_MODE = 0x07FC;

        // WDR Registers
        public const UInt16 FRAME_A_WDR_EN = 0x0604;
        public const UInt16 FRAME_A_WDR_L1 = 0x0600;
        public const UInt16 FRAME_A_WDR_L2 = 0x0608;
        public const UInt16 FRAME_A_WDR_L3 = 0x060C;
        public const UInt16 FRAME_A_WDR_E1 = 0x0610;
        public const UInt16 FRAME_A_WDR_E2 = 0x0614;
        public const UInt16 FRAME_B_WDR_EN = 0x0618;
        public const UInt16 FRAME_B_WDR_L1 = 0x061C;
        public const UInt16 FRAME_B_WDR_L2 = 0x0620;
        public const UInt16 FRAME_B_WDR_L3 = 0x0624;
        public const UInt16 FRAME_B_WDR_E1 = 0x0628;
        public const UInt16 FRAME_B_WDR_E2 = 0x062C;

        // Trigger and Strob settings
        public const UInt16 STROB_1_EN = 0x0630;
        public const UInt16 STROB_1_REF_SEL = 0x0634;
        public const UInt16 STROB_1_DELAY = 0x0638;
        public const UInt16 STROB_1_WIDTH = 0x063C;
        public const UInt16 STROB_2_EN = 0x0640;
        public const UInt16 STROB_2_REF_SEL = 0x0644;
        public const UInt16 STROB_2_DELAY = 0x0648;
        public const UInt16 STROB_2_WIDTH = 0x064C;
        public const UInt16 TRG_INP_SEL = 0x0650;
        public const UInt16 TRG_EN = 0x0654;
        public const UInt16 TRG_EDG_SEL = 0x0658;
        public const UInt16 TRG_DBN_TIME = 0x065C;

        /// <summary>
        /// These two WDR addresses sit after the trigger block rather than with the other WDR
        /// registers, so the groups here are not in address order.
        /// </summary>
        public const UInt16 FRAME_A_WDR_E3 = 0x0660;
        public const UInt16 FRAME_B_WDR_E3 = 0x0664;

        // Serial communication channel registers
        public const UInt16 OUT1_POL_SEL = 0x0680;
        public const UInt16 OUT1_MAP_SEL = 0x0684;
        public const UInt16 OUT2_POL_SEL = 0x0688;
        public const UInt16 OUT2_MAP_SEL = 0x068C;
        public const UInt16 PLS_GEN_STP = 0x0690;
        public const UInt16 PLS_GEN_WDT = 0x0694;
        public const UInt16 PLS_GEN_PER = 0x0698;
        public const UInt16 PLS_GEN_NMB = 0x069C;
        public const UInt16 PLS_GEN_EN = 0x06A0;
        public const UInt16 PLS_MODE = 0x06A4;

        // Command registers
        public const UInt16 Supervisor_Mode_WO = 0x6014;
        public const UInt16 Load_From_Factory_WO = 0x6060;
        public const UInt16 Load_From_User1_WO = 0x6064;
        public const UInt16 Load_From_User2_WO = 0x6068;
        public const UInt16 Save_to_User1_WO = 0x6074;
        public const UInt16 Save_to_User2_WO = 0x6078;
        public const UInt16 SW_TRIGGER_WO = 0x6030;

        public const UInt16 PIXEL_CLOCKS = 0x6020;
        public const UInt16 CURRENT_EXP_TIME = 0x6080;
        public const UInt16 CURRENT_FRAME_TIME = 0x6084;
        public const UInt16 MINIMUM_LINE_TIME = 0x60B0;

        // Camera information registers
        public const UInt16 Assemby_Part_Number1_RO = 0x7004;
        /// <summary>
        /// Information registers come in runs at consecutive 4-byte addresses, and each one is read
        /// as a separate 32-bit value through ReadRegister.
        /// </summary>
        public const UInt16 Assemby_Part_Number2_RO = 0x7008;
        public const UInt16 Assemby_Part_Number3_RO = 0x700C;
        public const UInt16 Assemby_Part_Number4_RO = 0x7010;
        public const UInt16 Assembly_Serial_Number1_RO = 0x7014;
        public const UInt16 Assembly_Serial_Number2_RO = 0x7018;
        public const UInt16 CCD_Serial_Number1_RO = 0x701C;
        public const UInt16 CCD_Serial_Number2_RO = 0x7020;
        public const UInt16 Date_of_Manufacturer1_RO = 0x7024;
        public const UInt16 Date_of_Manufacturer2_RO = 0x7028;
        public const UInt16 Camera_Type1_RO = 0x702C;
        public const UInt16 Camera_Type2_RO = 0x7030;
        public const UInt16 Camera_Type3_RO = 0x7034;
        public const UInt16 Camera_Type4_RO = 0x7038;
     }
}
