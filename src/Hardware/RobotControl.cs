/*
 * Presents one robot interface that forwards each call to either the RobotJEL or the RobotHiwin
 * singleton, chosen by Connect from the RobotType key in config\setup.ini. Connect must run first,
 * because every other forwarding method uses the backend it stores. After successful wafer moves
 * the class also records which wafer sits at each position in config\waferinfo.ini. Each record is
 * one integer, type*10000 + cassette*100 + slot, stored under the position's name. GetWaferInfo,
 * SetWaferInfo and ClearWaferInfo read and write the same records directly.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NORNERIO.Hardware
{
    public class RobotControl
    {
        private static RobotControl mInstance = null;

        public static RobotControl Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new RobotControl();
                return mInstance;
            }
        }


        public RobotControl()
        {

        }

        /// <summary>
        /// Any value other than exactly "JEL" selects RobotHiwin in every method.
        /// </summary>
        string sRobotType = "JEL";
        RobotJEL jelrobot = null;
        RobotHiwin hwrobot = null;
        /// <summary>
        /// Holds the result of the backend's Initialize and is copied back from the backend after
        /// Disconnect.
        /// </summary>
        public bool mInitialize = false;
        public bool Connect()
        {
            // The ini read falls back to "JEL" when the key is missing. The chosen backend gets
            // its parameters set before connecting, and its Connect result is returned.
            CyretixLib.CyretixIniFile iniFile = new CyretixLib.CyretixIniFile();
            string iniSetupPath = System.AppDomain.CurrentDomain.BaseDirectory + "config\\setup.ini";
            iniFile.CreateFile(iniSetupPath);
            sRobotType = iniFile.GetString("CyretixRobot", "RobotType", "JEL");
            if (sRobotType=="JEL")
            {
                jelrobot = RobotJEL.Instance;
                jelrobot.SetRobotPara();
                return jelrobot.Connect();
            }
            else
            {
                hwrobot = RobotHiwin.Instance;
                hwrobot.SetRobotPara();
                return hwrobot.Connect();
            }
        }
        public void Disconnect()
        {
            if (sRobotType == "JEL")
            {
                // After disconnecting, mInitialize takes whatever value the backend now reports.
                jelrobot.Disconnect();
                mInitialize = jelrobot.mInitialize;
            }
            else
            {
                hwrobot.Disconnect();
                mInitialize = hwrobot.mInitialize;
            }
        }
        public int TestRobotPower()
        {
            if (sRobotType == "JEL")
            {
                return jelrobot.TestRobotPower();
            }
            else
            {
                return hwrobot.TestRobotPower();
            }
        }


        /// <summary>
        /// Parameters pass unchanged to the backend; its result is stored in mInitialize as well as
        /// returned.
        /// </summary>
        public bool Initialize(bool bFast = true, int iWaferSize = 4, int iCassetteNum = 4, int iSlotNum = 3, int iStopAngle = 180)
        {
            if (sRobotType == "JEL")
            {
                mInitialize = jelrobot.Initialize(bFast, iWaferSize, iCassetteNum, iSlotNum, iStopAngle);
                return mInitialize;
            }
            else
            {
                mInitialize = hwrobot.Initialize(bFast, iWaferSize, iCassetteNum, iSlotNum, iStopAngle);
                return mInitialize;
            }
        }
        public void UpdateleftRightAlignerStageWaferStatus()
        {
            if (sRobotType == "JEL")
            {
                jelrobot.UpdateAlignerStageWaferStatus();
            }
            else
            {
                hwrobot.UpdateAlignerStageWaferStatus();
            }
        }

        /// <summary>
        /// RobotJEL is queried with "E00" and RobotHiwin with "0000".
        /// </summary>
        public bool ReadErrFlag(string sFlag = "E00")
        {
            if (sRobotType == "JEL")
            {
                return jelrobot.ReadErrFlag("E00");
            }
            else
            {
                return hwrobot.ReadErrFlag("0000");
            }
        }
        public void ClearErrFlag()
        {
            if (sRobotType == "JEL")
            {
                jelrobot.ClearErrFlag();
            }
            else
            {
                hwrobot.ClearErrFlag();
            }
        }

        public bool TurnOnArmValve(string sArm = "RightArm")
        {
            if (sRobotType == "JEL")
            {
                return jelrobot.TurnOnArmValve(sArm);
            }
            else
            {
                return hwrobot.TurnOnArmValve(sArm);
            }
        }
        public bool TurnOffArmValve(string sArm = "RightArm")
        {
            if (sRobotType == "JEL")
            {
                return jelrobot.TurnOffArmValve(sArm);
            }
            else
            {
                return hwrobot.TurnOffArmValve(sArm);
            }
        }

        public List<int> Mapping(int iCassetteID, bool bForce = false, int iWaferSize = 4)
        {
            if (sRobotType == "JEL")
            {
                return jelrobot.Mapping(iCassetteID, bForce, iWaferSize);
            }
            else
            {
                return hwrobot.Mapping(iCassetteID, bForce, iWaferSize);
            }
        }
        public void ClearMapping(int iCassetteID)
        {
            if (sRobotType == "JEL")
            {
                jelrobot.ClearMapping(iCassetteID);
            }
            else
            hwrobot.ClearMapping(iCassetteID);
        }

        /// <summary>
        /// Moves a wafer record between ini keys. Taking from "Cassette" writes a new record built
        /// from the arguments to sPosNew, since cassettes have no key. Returning to "Cassette"
        /// reads sPosOld, zeroes it and decodes it into the ref arguments. Any other move copies
        /// sPosOld to sPosNew, zeroes sPosOld and decodes into the refs. Example: type 4, cassette
        /// 2, slot 15 is stored as 40215 and decodes as 40215/10000 = 4, 40215%10000/100 = 2,
        /// 40215%100 = 15. Cassette and slot must stay below 100 to round-trip.
        /// </summary>
        private void UpdateResetWaferInfo(string sPosOld, string sPosNew,ref int iCassetteID, ref int iSlotID, ref int iWaferType)
        {
            CyretixLib.CyretixIniFile iniFile = new CyretixLib.CyretixIniFile();
            string iniPath = System.AppDomain.CurrentDomain.BaseDirectory + "config\\waferinfo.ini";
            iniFile.CreateFile(iniPath);

            int waferInfo = 0;
            if (sPosOld == "Cassette")//从里面取料
            {
                waferInfo = iWaferType * 10000 + iCassetteID * 100 + iSlotID;
                iniFile.WriteInt("WaferInfo", sPosNew, waferInfo);
            }
            else if (sPosNew == "Cassette")//放回料仓
            {
                // A missing key reads as 0, which decodes to type, cassette and slot 0.
                waferInfo = iniFile.GetInt("WaferInfo", sPosOld, waferInfo);
                iniFile.WriteInt("WaferInfo", sPosOld, 0);
                iWaferType = waferInfo / 10000;
                iCassetteID = waferInfo % 10000 / 100;
                iSlotID = waferInfo % 100;
            }
            else
            {
                waferInfo = iniFile.GetInt("WaferInfo", sPosOld, waferInfo);
                iniFile.WriteInt("WaferInfo", sPosNew, waferInfo);
                iniFile.WriteInt("WaferInfo", sPosOld, 0);
                iWaferType = waferInfo / 10000;
                iCassetteID = waferInfo % 10000 / 100;
                iSlotID = waferInfo % 100;
            }

        }

        /// <summary>
        /// Records change only when the backend reports success. The first update moves the item at
        /// sPosition onto sPickArm; the second moves the other arm's item onto sPosition. E.g. with
        /// sPosition "Stage" and sPickArm "LeftArm", Stage's record goes to LeftArm, then
        /// RightArm's record goes to Stage and RightArm is zeroed.
        /// </summary>
        public bool PickAndDrop(string sPosition = "Stage", int iCassetteID = 0, int iSlotID = 0, string sPickArm = "LeftArm",
            bool bSafeMode = false, int iWaferType = 4)
        {
            if (sRobotType == "JEL")
            {
                if(jelrobot.PickAndDrop(sPosition, iCassetteID, iSlotID, sPickArm, bSafeMode, iWaferType))
                {
                    UpdateResetWaferInfo(sPosition,sPickArm,ref iCassetteID,ref iSlotID,ref iWaferType);
                    // The refs changed by the first call are passed in, but the second call's
                    // source is an arm, so it reads that arm's record from the ini instead.
                    UpdateResetWaferInfo(sPickArm== "LeftArm"?"RightArm":"LeftArm", sPosition, ref iCassetteID, ref iSlotID, ref iWaferType);
                    return true;
                }
            }
            else
            {
                if (hwrobot.PickAndDrop(sPosition, iCassetteID, iSlotID, sPickArm, bSafeMode, iWaferType))
                {

                    UpdateResetWaferInfo(sPosition, sPickArm, ref iCassetteID, ref iSlotID, ref iWaferType);
                    UpdateResetWaferInfo(sPickArm == "LeftArm" ? "RightArm" : "LeftArm", sPosition, ref iCassetteID, ref iSlotID, ref iWaferType);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// On success the wafer record moves from sPosition to the arm; picking from "Cassette"
        /// records the given cassette, slot and type.
        /// </summary>
        public bool PickWafer(string sPosition = "Cassette", int iCassetteID = 0, int iSlotID = 0, string sArm = "RightArm",
            bool bSafeMode = false, int iWaferType = 4)
        {
            if (sRobotType == "JEL")
            {
                if (jelrobot.PickWafer(sPosition, iCassetteID, iSlotID, sArm, bSafeMode, iWaferType)) {
                    UpdateResetWaferInfo(sPosition, sArm, ref iCassetteID, ref iSlotID, ref iWaferType);
                    return true;
                }
            }
            else
            {
                if (hwrobot.PickWafer(sPosition, iCassetteID, iSlotID, sArm, bSafeMode, iWaferType))
                {
                    UpdateResetWaferInfo(sPosition, sArm, ref iCassetteID, ref iSlotID, ref iWaferType);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// On success the arm's record moves to sPosition; dropping into "Cassette" only clears the
        /// arm's record and decodes it into the refs.
        /// </summary>
        public bool DropWafer(string sPosition = "Cassette", int iCassetteID = 0, int iSlotID = 0, string sArm = "RightArm",
            bool bSafeMode = false, int iWaferType = 4)
        {
            if (sRobotType == "JEL")
            {
                if (jelrobot.DropWafer(sPosition, iCassetteID, iSlotID, sArm,  bSafeMode,  iWaferType))
                {
                    UpdateResetWaferInfo(sArm, sPosition, ref iCassetteID, ref iSlotID, ref iWaferType);
                    return true;
                }
            }
            else
            {
                if (hwrobot.DropWafer(sPosition, iCassetteID, iSlotID, sArm, bSafeMode, iWaferType))
                {
                    UpdateResetWaferInfo(sArm, sPosition, ref iCassetteID, ref iSlotID, ref iWaferType);
                    return true;
                }
            }
            return false;
        }
        public bool MovePoint(string sPosition = "Vision", string sArm = "RightArm", bool bSafeMode = false, int iWaferType = 4)
        {
            if (sRobotType == "JEL")
            {
                return jelrobot.MovePoint(sPosition, sArm, bSafeMode, iWaferType);
            }
            else
            {
                return hwrobot.MovePoint(sPosition, sArm, bSafeMode, iWaferType);
            }
        }
        public bool CheckArmExistWafer(string sArm = "RightArm")
        {
            if (sRobotType == "JEL")
            {
                return jelrobot.CheckArmExistWafer(sArm);
            }
            else
            {
                return hwrobot.CheckArmExistWafer(sArm);
            }
        }
        /// <summary>
        /// A position with no record yields zero for all three values.
        /// </summary>
        public void GetWaferInfo(string sPos, ref int iCassetteID, ref int iSlotID, ref int iWaferType)
        {
            CyretixLib.CyretixIniFile iniFile = new CyretixLib.CyretixIniFile();
            string iniPath = System.AppDomain.CurrentDomain.BaseDirectory + "config\\waferinfo.ini";
            iniFile.CreateFile(iniPath);

            int waferInfo = iniFile.GetInt("WaferInfo", sPos, 0);
            iWaferType = waferInfo / 10000;
            iCassetteID = waferInfo % 10000 / 100;
            iSlotID = waferInfo % 100;
        }
        public void SetWaferInfo(string sPos,  int iCassetteID, int iSlotID, int iWaferType)
        {
            CyretixLib.CyretixIniFile iniFile = new CyretixLib.CyretixIniFile();
            string iniPath = System.AppDomain.CurrentDomain.BaseDirectory + "config\\waferinfo.ini";
            iniFile.CreateFile(iniPath);

            // Same packing as UpdateResetWaferInfo, e.g. cassette 1, slot 3, type 4 stores 40103.
            int waferInfo = iWaferType * 10000 + iCassetteID * 100 + iSlotID;
            iniFile.WriteInt("WaferInfo", sPos, waferInfo);
        }
        /// <summary>
        /// Each position is set to type 4, cassette 0, slot 0, which is stored as 40000 rather than
        /// 0.
        /// </summary>
        public void ClearWaferInfo()
        {
            SetWaferInfo("LeftArm", 0, 0, 4);
            SetWaferInfo("RightArm", 0, 0, 4);
            SetWaferInfo("Aligner", 0, 0, 4);
            SetWaferInfo("Stage", 0, 0, 4);
        }
    }
}
