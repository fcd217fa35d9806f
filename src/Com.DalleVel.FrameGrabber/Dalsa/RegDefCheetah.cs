using System;

namespace Com.DalleVel.FrameGrabber.Dalsa
{
    /// <summary>
    /// 工作状态
    /// </summary>
    public enum EnumWorkMode : uint
    {
        Idle = 0,
        Free = 1,
        Trigger = 2,
        Snap = 3,
    }



    public enum ExposureMode : uint
    {
        Off = 0,                // No exposure control. Exposure behavior controlled by device-dependent register settings.
        TriggerWidth = 1,       // Exposure duration determined by trigger width.
        Timed = 2,              // Exposure duration determined by value in the ExposureTime register.
    }

    /// <summary>
    /// RisingEdge is 0 and FallingEdge is 1 here, the reverse of the Firebird TriggerActivation
    /// with the same names. Casting a value from one enum to the other flips the edge.
    /// </summary>
    public enum TriggerActivation : uint
    {
        FallingEdge = 1,
        RisingEdge  = 0,
    }

    public enum DeviceScanType : uint
    {
        Areascan = 0,
        Linescan = 1,
        Areascan3D = 2,
        Linescan3D = 3,
    }


    /// <summary>
    /// 状态显示方式
    /// </summary>
    public enum StatusMode : uint
    {
        Popup = 0,
        Log = 1,
        Exception = 2,
        Custom = 3,
        Event = 4,
    }

    /// <summary>
    /// 帧产生时对帧的操作
    /// </summary>
    [Flags]
    public enum FrameOperationMode : uint
    {
        /// <summary>
        /// 不操作
        /// </summary>
        None = 0,
        /// <summary>
        /// 复制此帧
        /// </summary>
        Copy = 0x01,
        /// <summary>
        /// 保存此帧。
        /// </summary>
        Save = 0x02,
    }


    /// <summary>
    /// These are plain sequential codes, not flags, so they cannot be combined.
    /// </summary>
    public enum TriggerSource : uint
    {
        IN1 = 0,
        IN2 = 1,
        CC1 = 2,
        CC2 = 3,
        PlsGen = 4,
        Software = 5,
    }



    /// <summary>
    /// Cheetah 寄存器
    /// </summary>
    public enum CheetahRegisters : ushort
    {
        //区域的起始偏移
        FRAME_A_ROI_Y1 = 0x00,	//0x0000
        /// <summary>
        /// Each ROI is four 4-byte registers in the order Y, H, X, W, not X, Y, W, H.
        /// </summary>
        FRAME_A_ROI_H1 = 0x04,	//0x0004
        FRAME_A_ROI_X1 = 0x08,	//0x0008
        FRAME_A_ROI_W1 = 0x0c,    //0x000c

        /// <summary>
        /// Sub ROIs 2 to 4 repeat the Y, H, X, W layout at steps of 0x10, e.g. Y3 = Y2 + 0x10.
        /// </summary>
        FRAME_A_SUB_ROI_Y2 = 0x10,	//0x0010
        FRAME_A_SUB_ROI_H2 = 0x14,	//0x0014
        FRAME_A_SUB_ROI_X2 = 0x18,	//0x0018
        FRAME_A_SUB_ROI_W2 = 0x1c,    //0x001C	

        FRAME_A_SUB_ROI_Y3 = 0x20,	//0x0020
        FRAME_A_SUB_ROI_H3 = 0x24,	//0x0024
        FRAME_A_SUB_ROI_X3 = 0x28,	//0x0028
        FRAME_A_SUB_ROI_W3 = 0x2c,	//0x002C

        FRAME_A_SUB_ROI_Y4 = 0x30,	//0x0030
        FRAME_A_SUB_ROI_H4 = 0x34,	//0x0034
        FRAME_A_SUB_ROI_X4 = 0x38,	//0x0038
        FRAME_A_SUB_ROI_W4 = 0x3c,	//0x003C

        FRAME_A_DECIMATION = 0x40,	//0x0040
        FRAME_A_VIDEO_BLANKING = 0x44,	//0x0044
        FRAME_A_BLACK_LEVEL = 0x50,	//0x0050
        FRAME_A_GAIN = 0x54,	//0x0054

        /// <summary>
        /// The Frame B block mirrors Frame A at a 0x100 offset, e.g. FRAME_A_GAIN 0x54 becomes
        /// FRAME_B_GAIN 0x154. Add new Frame A registers at the matching Frame B address too.
        /// </summary>
        FRAME_B_ROI_Y1 = 0x100,	//0x0100
        FRAME_B_ROI_H1 = 0x104,	//0x0104
        FRAME_B_ROI_X1 = 0x108,	//0x0108
        FRAME_B_ROI_W1 = 0x10C,	//0x010C


        FRAME_B_SUB_ROI_Y2 = 0x110,	//0x0110
        FRAME_B_SUB_ROI_H2 = 0x114,	//0x0114
        FRAME_B_SUB_ROI_X2 = 0x118,	//0x0118
        FRAME_B_SUB_ROI_W2 = 0x11C,	//0x011C

        FRAME_B_SUB_ROI_Y3 = 0x120,	//0x0120
        FRAME_B_SUB_ROI_H3 = 0x124,	//0x0124
        FRAME_B_SUB_ROI_X3 = 0x128,	//0x0128
        FRAME_B_SUB_ROI_W3 = 0x12C,	//0x012C

        FRAME_B_SUB_ROI_Y4 = 0x130,	//0x0130
        FRAME_B_SUB_ROI_H4 = 0x134,	//0x0134
        FRAME_B_SUB_ROI_X4 = 0x138,	//0x0138
        FRAME_B_SUB_ROI_W4 = 0x13C,	//0x013C

        FRAME_B_DECIMATION = 0x140,	//0x0140
        FRAME_B_VIDEO_BLANKING = 0x144,	//0x0144
        FRAME_B_BLACK_LEVEL = 0x150,	//0x0150
        FRAME_B_GAIN = 0x154,	//0x0154

        BIT_DEPTH = 0x40C,    //0x040C
        TAPS_MODE = 0x424,    //0x0424

        /// <summary>
        /// In this range the Frame A and Frame B registers are interleaved at 4-byte steps, not
        /// split by 0x100.
        /// </summary>
        FRAME_A_FXD_PRD_EN = 0x700,	//0x0700
        FRAME_A_FXD_PRD = 0x704,	//0x0704
        FRAME_B_FXD_PRD_EN = 0x708,	//0x0708
        FRAME_B_FXD_PRD = 0x70C,	//0x070C
        FRAME_A_LINE_TIME = 0x710,	//0x0710
        FRAME_B_LINE_TIME = 0x714,	//0x0714
        FRAME_A_NMB = 0x718,	//0x0718
        FRAME_B_NMB = 0x71C,	//0x071C
        FRAME_A_EXP_CTRL = 0x720,	//0x0720
        FRAME_B_EXP_CTRL = 0x724,	//0x0724
        FRAME_A_INTEGRATION_LINES = 0x728,	//0x0728
        FRAME_A_INTEGRATION_CLOCKS = 0x72C,	//0x072C
        FRAME_B_INTEGRATION_LINES = 0x730,	//0x0730
        FRAME_B_INTEGRATION_CLOCKS = 0x734,	//0x0734
        ADC_BIT_DEPTH = 0x738,	//0x0738
        FRAME_A_DECIMATION_MODE = 0x73C,	//0x073c
        FRAME_A_SUBSAMPLING_NP_PARAMETER = 0x740,	//0x0740
        FRAME_A_SUBSAMPLING_M_PARAMETER = 0x744,	//0x0744
        FRAME_A_ANALOG_GAIN = 0x748,	//0x0748
        FRAME_A_DIGITAL_GAIN_FINE = 0x74C,	//0x074C
        FRAME_A_DIGITAL_GAIN_COURSE = 0x750,	//0x0750
        FRAME_B_DECIMATION_MODE = 0x754,	//0x0754
        FRAME_B_SUBSAMPLING_NP_PARAMETER = 0x758,	//0x0758
        FRAME_B_SUBSAMPLING_M_PARAMETER = 0x75C,	//0x075C
        FRAME_B_ANALOG_GAIN = 0x760,	//0x0760
        FRAME_B_DIGITAL_GAIN_FINE = 0x764,	//0x0764
        FRAME_B_DIGITAL_GAIN_COURSE = 0x768,	//0x0768
        SHUTTER_MODE = 0x76C,		//0x076C
        VERTICAL_FLIP = 0x770,	//0x0770
        HORIZONTAL_FLIP = 0x774,	//0x0774
        FRAMEA_AVERAGING_TYPE = 0x778,	//0x0778
        FRAMEB_AVERAGING_TYPE = 0x77C,	//0x077C
        SCAN_MODE_SEL = 0x780,	//0x0780
        FRAME_MODE = 0x7fC,	//0x07FC

        /// <summary>
        /// FRAME_A_WDR_EN lies between L1 (0x600) and L2 (0x608), so reordering these lines must
        /// not change any value. Frame B's enable comes first in its own group, at 0x618.
        /// </summary>
        FRAME_A_WDR_EN = 0x604,
   

        FRAME_A_WDR_L1 = 0x600,		//0x0600
        FRAME_A_WDR_L2 = 0x608,	//0x0608
        FRAME_A_WDR_L3 = 0x60C,	//0x060C
        FRAME_A_WDR_E1 = 0x610,	//0x0610
        FRAME_A_WDR_E2 = 0x614,	//0x0614
        FRAME_B_WDR_EN = 0x618,	//0x0618
        FRAME_B_WDR_L1 = 0x61C,	//0x061C
        FRAME_B_WDR_L2 = 0x620,	//0x0620
        FRAME_B_WDR_L3 = 0x624,	//0x0624
        FRAME_B_WDR_E1 = 0x628,	//0x0628
        FRAME_B_WDR_E2 = 0x62C,	//0x062C


        STROB_1_EN = 0x630,	//0x0630
        STROB_1_REF_SEL = 0x634,	//0x0634
        STROB_1_DELAY = 0x638,	//0x0638
        STROB_1_WIDTH = 0x63C,	//0x063C
        STROB_2_EN = 0x640,	//0x0640
        STROB_2_REF_SEL = 0x644,	//0x0644	
        STROB_2_DELAY = 0x648,	//0x0648
        STROB_2_WIDTH = 0x64C,	//0x064C
        TRG_INP_SEL = 0x650,	//0x0650
        TRG_EN = 0x654,	//0x0654	
        TRG_EDG_SEL = 0x658,	//0x0658	
        TRG_DBN_TIME = 0x65C,	//0x065C
        FRAME_A_WDR_E3 = 0x660,	//0x0660
        FRAME_B_WDR_E3 = 0x664,	//0x0664
        OUT1_POL_SEL = 0x680,	//0x0680
        OUT1_MAP_SEL = 0x684,	//0x0684
        OUT2_POL_SEL = 0x688,	//0x0688
        OUT2_MAP_SEL = 0x68C,	//0x068C
        PLS_GEN_STP = 0x690,	//0x0690	
        PLS_GEN_WDT = 0x694,	//0x0694	
        PLS_GEN_PER = 0x698,	//0x0698
        PLS_GEN_NMB = 0x69C,	//0x069C
        PLS_GEN_EN = 0x6A0,	//0x06A0
        PLS_MODE = 0x6A4,	//0x06A4	

        /// <summary>
        /// The enum is ushort, so every offset must stay at or below 0xFFFF. The five-digit
        /// trailing comments show the same values.
        /// </summary>
        Supervisor_Mode_WO = 0x6014,	//0x06014
        Load_From_Factory_WO = 0x6060,	//0x06060
        Load_From_User1_WO = 0x6064,	//0x06064
        Load_From_User2_WO = 0x6068,	//0x06068
        Save_to_User1_WO = 0x6074,	//0x06074	
        Save_to_User2_WO = 0x6078,	//0x06078

        SW_TRIGGER_WO = 0x6030,    //0x06030	
        PIXEL_CLOCKS = 0x6020,	//0x06020		
        CURRENT_EXP_TIME = 0x6080,	//0x06080//Current Exposure Time(μs)*/
        CURRENT_FRAME_TIME = 0x6084,	//0x06084	
        MINIMUM_LINE_TIME = 0x60B0,	//0x060B0

        /// <summary>
        /// Numbered entries are consecutive 4-byte registers, so Camera_Type1 to Camera_Type4 span
        /// 0x702C to 0x703B.
        /// </summary>
        Assemby_Part_Number1_RO = 0x7004,	//0x07004	
        Assemby_Part_Number2_RO = 0x7008,	//0x07008 	
        Assemby_Part_Number3_RO = 0x700C,	//0x0700C	
        Assemby_Part_Number4_RO = 0x7010,	//0x07010	
        Assembly_Serial_Number1_RO = 0x7014,	//0x07014	
        Assembly_Serial_Number2_RO = 0x7018,	//0x07018	
        CCD_Serial_Number1_RO = 0x701C,	//0x0701C	
        CCD_Serial_Number2_RO = 0x7020,	//0x07020		
        Date_of_Manufacturer1_RO = 0x7024,	//0x07024		
        Date_of_Manufacturer2_RO = 0x7028,	//0x07028		
        Camera_Type1_RO = 0x702C,    //0x0702C
        Camera_Type2_RO = 0x7030,    //0x07030
        Camera_Type3_RO = 0x7034,    //0x07034
        Camera_Type4_RO = 0x7038,    //0x07038

        
    };
}
