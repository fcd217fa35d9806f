/*
 * Gives CoaXPress bootstrap register offsets and standard revision codes enum names, so code can
 * address a camera register by name rather than by a raw number.
 */
namespace ActiveSilicon
{
    public enum CoaXPressBootstrapRegisters : int
    {
        Standard = 0x0000,
        Revision = 0x0004,
        Xmlmanifestsize = 0x0008,
        Xmlmanifestselector = 0x000C,
        Xmlversion = 0x0010,
        Xmlschemaversion = 0x0014,
        Xmlurladdress = 0x0018,
        Lidcpointer = 0x001C,
        /// <summary>
        /// Device information entries are spaced unevenly: 0x2000 to 0x2020 leaves 32 bytes, while
        /// 0x2040 to 0x2070 leaves 48.
        /// </summary>
        Devicevendorname = 0x2000,
        Devicemodelname = 0x2020,
        Devicemanufacturerinfo = 0x2040,
        Deviceversion = 0x2070,
        Devicefirmwareversion = 0x2090,
        Deviceserialnumber = 0x20B0,
        Deviceuserid = 0x20C0,
        Linkreset = 0x4000,
        Linkid = 0x4004,
        Masterhostlinkid = 0x4008,
        Controlpacketdatasize = 0x400C,
        Streampacketdatasize = 0x4010,
        Linkconfig = 0x4014,
        Linkconfigdefault = 0x4018,
        Testmode = 0x401C,
        Testerrorcountselector = 0x4020,
        Testerrorcount = 0x4024,
        /// <summary>
        /// This 0x3000 block is declared after the 0x4000 link entries, so declaration order does
        /// not follow address order.
        /// </summary>
        WidthAddress = 0x3000,
        HeightAddress = 0x3004,
        AcqModeAddress = 0x3008,
        AcqStartAddress = 0x300C,
        AcqStopAddress = 0x3010,
        PixelformatAddress = 0x3014,
        TapGeometryAddress = 0x3018,
        Image1StreamIdAddress = 0x301C,
        Image2StreamIdAddress = 0x3020,
        Image3StreamIdAddress = 0x3024,
        Image4StreamIdAddress = 0x3028,
        LastBootstrapAddress = 0x5999,
    }

    /// <summary>
    /// In these codes the major number sits in the high 16 bits and the minor number in the next
    /// byte; for example, v1_1 is 0x00010100.
    /// </summary>
    public enum CoaXPressStandard : uint
    {
        v1_0 = 0x00010000,
        v1_1 = 0x00010100,
        v2_0 = 0x00020000,
    }
}
