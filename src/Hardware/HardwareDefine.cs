/*
 * Declares the shared enums for connection, cassette, robot arm and wafer states, plus the
 * bool-returning delegate types used for camera, client, run and algorithm events.
 */
namespace NORNERIO.Hardware
{
    public enum ConnectStatus : int
    {
        None = 0,
        Connecting = 1,
        Connected = 2,
        Disconnected = 3,
    }

    /// <summary>
    /// The values 4 and 6 are not indexes that start at zero.
    /// </summary>
    public enum EnumCassetteCountGrop : int
    {
        A = 4,
        B = 6,
    }

    public enum EnumCassetteStatus : int
    {
        None = 0,
        Normal = 1,
        Error = 2,
    }

    /// <summary>
    /// Neither member is 0, so default(EnumRobotArm) is not a named arm.
    /// </summary>
    public enum EnumRobotArm : int
    {
        RightArm = 2,
        LeftArm = 1,
    }

    /// <summary>
    /// Waiting is 0, so an unset location reads as Waiting.
    /// </summary>
    public enum EnumWaferLocation : int
    {
        Vision = 6,
        Mapping = 5,
        Cassette = 4,
        Aligner = 3,
        Stage = 2,
        Waiting = 0,
        Home = 1,
    }

    /// <summary>
    /// Closed is -1, so an unset value is None.
    /// </summary>
    public enum EnumWaferMapType : int
    {
        Closed = -1,
        None = 0,
        Normal = 1,
        Thickness = 2,
        Slotted = 3,
        Bow = 4,
        Multiple = 5,
        Others = 6,
        Oblique = 7,
    }

    /// <summary>
    /// Because of params, any number of event arguments arrive as one object array, and handlers
    /// must cast each one by its position.
    /// </summary>
    public delegate bool OnCameraEventDelegate(params object[] aEventParam);

    public delegate bool OnClientEventDelegate(string sFromPoint, string sEventType, params object[] aEventParam);

    public delegate bool OnRunEventDelegate(string sEventType, params object[] aEventParam);

    public delegate bool OnAlgoEventDelegate(string sEventType, params object[] aEventParam);
}
