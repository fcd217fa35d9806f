/*
 * Static entry points that forward stage, aligner and holder commands to the hardware singletons.
 * Aligner calls choose ZMHAligner or CowAligner from the machine type string. Calls that check for
 * a wafer write their result to the wafer log before returning it.
 */
using TalvoVia.ServiceNetIOContec;
namespace NORNERIO.Hardware
{
    public class CmdSet
    {
        #region Stage
        /// <summary>
        /// NaN defaults are passed through unchanged, so StageControl decides what an omitted axis
        /// means.
        /// </summary>
        public static bool STAGE_MOVE(double fx = double.NaN, double fy = double.NaN, double fz = double.NaN, double fThelta = double.NaN, bool bPluginAsyncFlag = true)
        {
            return StageControl.Instance.STAGE_MOVE(fx, fy, fz, fThelta, bPluginAsyncFlag);
        }
        #endregion
        #region Aligner
        public static  void SetAlignerValue(bool status)
        {
            // Exact, case-sensitive match on the machine type; any other value makes this call do
            // nothing.
            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {
                ZMHAligner.Instance.SET_ALIGNER_VACUUM_VALVE(status);
            }
            else if (CyretixLib.GP.MachineType == "COW")
            {
                CowAligner.Instance.SET_ALIGNER_VACUUM_VALVE(status);
            }

        }
        public static void SetAlignerTrayUPDOWN(bool status)
        {
            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {
                ZMHAligner.Instance.SET_ALIGNER_TRAY_UPDOWN(status);
            }
            else if (CyretixLib.GP.MachineType == "COW")
            {
                CowAligner.Instance.SET_ALIGNER_TRAY_UPDOWN(status);
            }
        }
        /// <summary>
        /// Returns false for any machine type other than COT_ZMH and COW, since bStatus keeps its
        /// initial value.
        /// </summary>
        public static bool Aligner_WAFER_EXIST(int iHoldTime = 500)
        {
            bool bStatus=false;
            if (CyretixLib.GP.MachineType == "COT_ZMH")
            {
                bStatus = ZMHAligner.Instance.CheckWaferExist();
            }
            else if(CyretixLib.GP.MachineType == "COW")
            {
                bStatus = CowAligner.Instance.CheckWaferExist();
            }
            
            CyretixLib.GP.waferlog = string.Format("Aligner_WAFER_EXIST 判断Alignere当前是否有片状态是{0}", bStatus);
            CyretixLib.CyretixLog.Instance.WriteLog(CyretixLib.GP.waferlog);
            return bStatus;
        }
        #endregion

        #region Holder
        /// <summary>
        /// Checks for a wafer on the stage by suction. It opens the vacuum valve, waits iHoldTime
        /// milliseconds (300 by default), takes a sensor reading of 1 as present, then closes the
        /// valve again before logging.
        /// </summary>
        public static bool HOLDER_WAFER_EXIST(int iHoldTime = 300)
        {
            bool bStatus = false;
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.StageVacuumValve, true);
            System.Threading.Thread.Sleep(iHoldTime);
            bStatus = (CotIOContec.Instance.ReadDIOByEnumName(EnumIOList.StageVacuumSensor) == 1);
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.StageVacuumValve, false);            
            
            CyretixLib.GP.waferlog = string.Format("HOLDER_WAFER_EXIST 判断Stage当前是否有片状态是{0}", bStatus);
            CyretixLib.CyretixLog.Instance.WriteLog(CyretixLib.GP.waferlog);
            return bStatus;
        }
        #endregion
        #region Stage and Holder

        #region Move StageTo ReadyPosition
        public static bool STAGE_MOVETO_READY()
        {
            // The IO outputs below are written after the move whatever its result, and the move's
            // result is what this call returns.
            bool bStatus = StageControl.Instance.STAGE_MOVETO_READY(CyretixLib.GP.StageReadyX, CyretixLib.GP.StageReadyY, CyretixLib.GP.StageReadyZ, CyretixLib.GP.StageReadyThelta);
              
            //将机台的Camera_signal 改回机台本身的状态。
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.S001Sensor, false);
            CotIOContec.Instance.WriteDIOByEnumName(EnumIOList.CameraSensor, true);
            
            return bStatus;
        }
        #endregion
        #region Check StageStatus
        public static bool STAGE_IS_READY()
        {
            return StageControl.Instance.STAGE_IS_READY(CyretixLib.GP.StageReadyX
                , CyretixLib.GP.StageReadyY, CyretixLib.GP.StageReadyZ, CyretixLib.GP.StageReadyThelta);
        }
        #endregion
        public static void stop()
        {
            SoundAndLightControl.Instance.CloseAllStatus();
        }
        /// <summary>
        /// Always returns true without checking the scan call's outcome, and passes 0 as its second
        /// argument.
        /// </summary>
        public static bool STAGE_SCAN_AOI(int iRunID)
        {
            StageControl.Instance.STAGE_SCAN_AOI(iRunID, 0);
            return true;
        }
        #endregion

    }

}
