/*
 * Sets the tower lights and the beeper from one comma-separated status string. SetStatus records
 * the string, switches all five outputs off, and then turns on only those whose field matches.
 * GetLastStasus returns the last string passed in.
 */
using TalvoVia.ServiceNetIOContec;
using System;
namespace NORNERIO.Hardware
{
    public class SoundAndLightControl
    {
        /// <summary>
        /// Holds the last value passed to SetStatus, even one rejected for having the wrong number
        /// of fields.
        /// </summary>
        private string sLast_signal = CyretixLib.GP.signal_normal;
        public static SoundAndLightControl Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new SoundAndLightControl();
                return mInstance;
            }
        }
 

        public void CloseAllStatus()
        {
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_GreenLight, false);
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_YellowLight_Normal, false);
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_YellowLight_Warning, false);
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_RedLight, false);
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_Beep, false);
        }


        public string GetLastStasus()
        {
            return sLast_signal;
        }

        public void SetStatus(string sStatus)
        {
            sLast_signal = sStatus;
            CloseAllStatus();
            // Exactly four fields are required. Otherwise all outputs stay off.
            string[] aSplit = sStatus.Split(',');
            if (aSplit.Length != 4) return;
            // Field 0 selects green for "闪烁" or yellow-normal for "常开". For example, "常开,x,常开,x"
            // lights yellow-normal and red.
            if (aSplit[0] == "闪烁")
            {
                CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_GreenLight, true);
            }
            else if (aSplit[0] == "常开")
            {
                CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_YellowLight_Normal, true);
            }
            if (aSplit[1] == "闪烁")
            {
                CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_YellowLight_Warning, true);
            }
            if (aSplit[2] == "常开")
            {
                CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_RedLight, true);
            }
            if (aSplit[3] == "闪烁")
            {
                CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.DO_Beep, true);
            }
        }

        private static SoundAndLightControl mInstance = null;
    }
}
