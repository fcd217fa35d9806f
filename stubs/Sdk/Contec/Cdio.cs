// Stand-in for the Contec DIO board API (the board driver NORNERIO.Hardware.IOContec calls): one simulated board
// named BoardName with 64 input bits (set by the simulated machine or a test) and 64 output bits (read back by echo-back).
// The simulated machine follows the board through OutputChanged (bit, on) and InputReading (bit, before each input read).
namespace Contec
{
    public static class Cdio
    {
        public const int DIO_ERR_SUCCESS = 0, DIO_ERR_DEVICE = 10001, DIO_ERR_ID = 10002, DIO_ERR_BITNO = 10003;
        public static string BoardName = "DIO000";
        public static readonly bool[] Inputs = new bool[64], Outputs = new bool[64];
        public static System.Action<short, bool> OutputChanged;
        public static System.Action<short> InputReading;
        private static short sOpenId = -1, sNextId = 0;

        public static int Init(string sDeviceName, out short sId)
        {
            sId = -1;
            if (sDeviceName != BoardName) return DIO_ERR_DEVICE;
            sId = sOpenId = sNextId++;
            return DIO_ERR_SUCCESS;
        }

        public static int Exit(short sId)
        {
            if (sId != sOpenId || sId < 0) return DIO_ERR_ID;
            sOpenId = -1;
            return DIO_ERR_SUCCESS;
        }

        public static int InpBit(short sId, short sBitNo, out byte bData)
        {
            bData = 0;
            int iRet = Check(sId, sBitNo);
            if (iRet != DIO_ERR_SUCCESS) return iRet;
            InputReading?.Invoke(sBitNo);
            bData = (byte)(Inputs[sBitNo] ? 1 : 0);
            return iRet;
        }

        public static int OutBit(short sId, short sBitNo, byte bData)
        {
            int iRet = Check(sId, sBitNo);
            if (iRet != DIO_ERR_SUCCESS) return iRet;
            Outputs[sBitNo] = bData != 0;
            OutputChanged?.Invoke(sBitNo, bData != 0);
            return iRet;
        }

        public static int EchoBackBit(short sId, short sBitNo, out byte bData)
        {
            bData = 0;
            int iRet = Check(sId, sBitNo);
            if (iRet == DIO_ERR_SUCCESS) bData = (byte)(Outputs[sBitNo] ? 1 : 0);
            return iRet;
        }

        private static int Check(short sId, short sBitNo)
        {
            if (sId != sOpenId || sId < 0) return DIO_ERR_ID;
            return sBitNo < 0 || sBitNo >= Inputs.Length ? DIO_ERR_BITNO : DIO_ERR_SUCCESS;
        }
    }
}
