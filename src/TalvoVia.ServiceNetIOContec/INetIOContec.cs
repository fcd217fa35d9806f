using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace TalvoVia.ServiceNetIOContec
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "ServiceNetIOContec.INetIOContec")]
    public interface INetIOContec
    {
        [OperationContract(Action = "http://tempuri.org/INetIOContec/Open", ReplyAction = "http://tempuri.org/INetIOContec/OpenResponse")]
        bool Open();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/Open", ReplyAction = "http://tempuri.org/INetIOContec/OpenResponse")]
        Task<bool> OpenAsync();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/Close", ReplyAction = "http://tempuri.org/INetIOContec/CloseResponse")]
        int Close();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/Close", ReplyAction = "http://tempuri.org/INetIOContec/CloseResponse")]
        Task<int> CloseAsync();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadDIO", ReplyAction = "http://tempuri.org/INetIOContec/ReadDIOResponse")]
        int ReadDIO(String sIOName);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadDIO", ReplyAction = "http://tempuri.org/INetIOContec/ReadDIOResponse")]
        Task<int> ReadDIOAsync(String sIOName);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadOutDIO", ReplyAction = "http://tempuri.org/INetIOContec/ReadOutDIOResponse")]
        int ReadOutDIO(String sIOName);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadOutDIO", ReplyAction = "http://tempuri.org/INetIOContec/ReadOutDIOResponse")]
        Task<int> ReadOutDIOAsync(String sIOName);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadDIOByEnumName", ReplyAction = "http://tempuri.org/INetIOContec/ReadDIOByEnumNameResponse")]
        int ReadDIOByEnumName(EnumIOList enumPort);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadDIOByEnumName", ReplyAction = "http://tempuri.org/INetIOContec/ReadDIOByEnumNameResponse")]
        Task<int> ReadDIOByEnumNameAsync(EnumIOList enumPort);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/WriteDIO", ReplyAction = "http://tempuri.org/INetIOContec/WriteDIOResponse")]
        int WriteDIO(String sIOName, bool bSwitchOn);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/WriteDIO", ReplyAction = "http://tempuri.org/INetIOContec/WriteDIOResponse")]
        Task<int> WriteDIOAsync(String sIOName, bool bSwitchOn);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/WriteDIOByEnumName", ReplyAction = "http://tempuri.org/INetIOContec/WriteDIOByEnumNameResponse")]
        int WriteDIOByEnumName(EnumIOList enumPort, bool bSwitchOn);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/WriteDIOByEnumName", ReplyAction = "http://tempuri.org/INetIOContec/WriteDIOByEnumNameResponse")]
        Task<int> WriteDIOByEnumNameAsync(EnumIOList enumPort, bool bSwitchOn);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/WaitIOStatusByEnumName", ReplyAction = "http://tempuri.org/INetIOContec/WaitIOStatusByEnumNameResponse")]
        bool WaitIOStatusByEnumName(EnumIOList enumPort, bool bSwitchOn, int iTimeout);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/WaitIOStatusByEnumName", ReplyAction = "http://tempuri.org/INetIOContec/WaitIOStatusByEnumNameResponse")]
        Task<bool> WaitIOStatusByEnumNameAsync(EnumIOList enumPort, bool bSwitchOn, int iTimeout);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllDoor", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllDoorResponse")]
        bool[] ReadAllDoor();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllDoor", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllDoorResponse")]
        Task<bool[]> ReadAllDoorAsync();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllCassette", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllCassetteResponse")]
        Tuple<bool, bool, bool, bool>[] ReadAllCassette();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllCassette", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllCassetteResponse")]
        Task<Tuple<bool, bool, bool, bool>[]> ReadAllCassetteAsync();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllCassetteExist", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllCassetteExistResponse")]
        bool[] ReadAllCassetteExist(Int32 iWaferSize);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllCassetteExist", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllCassetteExistResponse")]
        Task<bool[]> ReadAllCassetteExistAsync(Int32 iWaferSize);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllCassetteOver", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllCassetteOverResponse")]
        bool[] ReadAllCassetteOver(Int32 iWaferSize);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllCassetteOver", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllCassetteOverResponse")]
        Task<bool[]> ReadAllCassetteOverAsync(Int32 iWaferSize);

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllPortIn", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllPortInResponse")]
        Tuple<String, bool>[] ReadAllPortIn();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/ReadAllPortIn", ReplyAction = "http://tempuri.org/INetIOContec/ReadAllPortInResponse")]
        Task<Tuple<String, bool>[]> ReadAllPortInAsync();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/GetAllPortOutName", ReplyAction = "http://tempuri.org/INetIOContec/GetAllPortOutNameResponse")]
        String[] GetAllPortOutName();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/GetAllPortOutName", ReplyAction = "http://tempuri.org/INetIOContec/GetAllPortOutNameResponse")]
        Task<String[]> GetAllPortOutNameAsync();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/Test", ReplyAction = "http://tempuri.org/INetIOContec/TestResponse")]
        String Test();

        [OperationContract(Action = "http://tempuri.org/INetIOContec/Test", ReplyAction = "http://tempuri.org/INetIOContec/TestResponse")]
        Task<String> TestAsync();

    }

    /// <summary>
    /// 主要IO的名称定义
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "EnumIOList", Namespace = "http://schemas.datacontract.org/2004/07/")]
    public enum EnumIOList
    {
        //input
        [EnumMember]
        GET_START_BUTTON             = 0,
        [EnumMember]
        GET_EMG_BUTTON               = 1,
        [EnumMember]
        GET_ALIGNER_WAFER_EXIST      = 2,
     
        [EnumMember]
        GET_ALIGNER_VACUUM_PRESURE   = 5,

        [EnumMember]
        GET_ALIGNER_PIN_UP           = 7,
        [EnumMember]
        GET_ALIGNER_PIN_DOWN         = 8,


        [EnumMember]
        GET_HOLDER_WAFER_EXIST       = 11,


        [EnumMember]
        GET_HOLDER_TRAY_UP           = 14,
        [EnumMember]
        GET_HOLDER_TRAY_DOWN         = 15,

        [EnumMember]
        GET_HOLDER_VACUUM_PRESURE    = 16,
        [EnumMember]
        GET_ALIGNER_OCR_AT_4         = 25,
        [EnumMember]
        GET_ALIGNER_OCR_AT_6         = 26,


        //output
        [EnumMember]
        SET_ALIGNER_VACUUM_VALVE     = 3,
                     
        [EnumMember]
        SET_ALIGNER_VACUUM_DESTROY   = 4,
                     
        [EnumMember]
        SET_ALIGNER_TRAY_UPDOWN      = 6,
       
                     
        [EnumMember]
        SET_ALIGNER_OCR_MOVE         = 9,

        [EnumMember]
        SET_HOLDER_SENSOR_POWER      = 10,

        [EnumMember]
        SET_HOLDER_VACUUM_VALVE      = 12,

        [EnumMember]
        SET_HOLDER_VACUUM_DESTROY    = 13,

        [EnumMember]
        SET_HOLDER_TRAY_UPADNDOWN    = 17,

        [EnumMember]
        SET_AF_POWER                 = 18,

        [EnumMember]
        SET_UV_POWER                 = 19,
        [EnumMember]
        SET_RED_LIGHT                = 20,
        [EnumMember]
        SET_RED_LIGHT_FLASH          = 21,
        [EnumMember]
        SET_YELLOW_LIGHT_FLASH       = 22,
        [EnumMember]
        SET_GREEN_LIGHT              = 23,
        [EnumMember]
        SET_BEEP_FLASH               = 24,
        [EnumMember]
        ALIGNER_VACCUM_VALVE         = 27,
        [EnumMember]
        ALIGNER_TRAY_UPDOWN_VALVE    = 28,
        [EnumMember]
        ALIGNER_VENTILATION_PRESSURE = 29,
        [EnumMember]
        ALIGNER_IS_WAFER_ON_TABLE    = 30,
        [EnumMember]
        ALIGNER_VACUUM_VALVE         = 31,
        [EnumMember]
        ALIGNER_PLACT_UPDOWN         = 32,
        [EnumMember]
        ALIGNER_SENWAF_PRESSURE      = 33,
        [EnumMember]
        ALIGNER_SENWAF_EXIST         = 34,
        [EnumMember]
        StageVacuumValve             = 35,
        [EnumMember]
        StageVacuumSensor            = 36,
        [EnumMember]
        S001Sensor                   = 37,
        [EnumMember]
        CameraSensor                 = 38,
        [EnumMember]
        DO_GreenLight                = 39,
        [EnumMember]
        DO_YellowLight_Normal        = 40,
        [EnumMember]
        DO_YellowLight_Warning       = 41,
        [EnumMember]
        DO_RedLight                  = 42,
        [EnumMember]
        DO_Beep                      = 43,
    }
}
