/*
 * Drives RobotControl against a simulated robot, either a JEL device on COM11 or a Hiwin server on
 * TCP 7401, both seen through IWaferRobotSim. Start writes the ini files that pick the robot type,
 * port and arm type, builds the matching simulator, then connects. Initialize copies the
 * simulator's stage and aligner wafer state into the Contec IO inputs before Robot.Initialize
 * runs. Tests then call pick, drop, mapping and valve methods and check both the simulator's wafer
 * state and the commands it received. Config files, IO inputs, machine type and the robot
 * singleton are process-wide, so the constructor saves them and Dispose restores them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Contec;
using CyretixLib;
using NORNERIO.Hardware;
using Stubs.Machine;
using TalvoVia.ServiceNetIOContec;
using Xunit;

// 机械手：RobotControl -> RobotJEL（串口上的模拟JEL机械手）或 RobotHiwin（TCP上的模拟Hiwin控制器）
public class RobotTests : IDisposable
{
    /// <summary>
    /// The ini files and the simulator both use these values, so the robot opens the same port the
    /// simulator serves.
    /// </summary>
    const string JelCom = "COM11";
    const int HiwinPort = 7401;
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Start indexes into this array: [0] is setup, [1] JEL and [2] Hiwin. waferinfo.ini is only
    /// saved and restored.
    /// </summary>
    static readonly string[] IniFiles = { "config\\setup.ini", "config\\RobotJEL.ini", "config\\RobotHiwin.ini", "config\\waferinfo.ini" };
    /// <summary>
    /// Maps each In element's Name to its Bit, read as int and narrowed to short. It is loaded once
    /// in the static initializer, so a missing map file fails type initialization for every test
    /// here.
    /// </summary>
    static readonly Dictionary<string, short> InBits = XDocument.Load(IOContec.Instance.sMapFile).Root.Elements("In")
        .ToDictionary(e => (string)e.Attribute("Name"), e => (short)(int)e.Attribute("Bit"));
    static RobotControl Robot { get { return RobotControl.Instance; } }

    /// <summary>
    /// A null value marks a file that did not exist, so Dispose deletes it instead of rewriting it.
    /// </summary>
    readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
    /// <summary>
    /// Stays null in tests that never call Start, such as the socket test, and then Dispose skips
    /// Disconnect.
    /// </summary>
    IWaferRobotSim m_sim;

    public RobotTests()
    {
        MonoSerialPatch.Install();
        foreach (string f in IniFiles)
            m_saved[f] = File.Exists(Dir + f) ? File.ReadAllText(Dir + f) : null;
    }

    public void Dispose()
    {
        // The robot is disconnected before its simulator is disposed.
        if (m_sim != null) Robot.Disconnect();
        ((IDisposable)m_sim)?.Dispose();
        // The IO instance, the simulated input bits and GP.MachineType are static and shared, so
        // each is reset to a neutral state for the next test.
        CotIOContec.Instance.Free();
        Array.Clear(Cdio.Inputs, 0, Cdio.Inputs.Length);
        GP.MachineType = "COW";
        foreach (var kv in m_saved)
            if (kv.Value == null) File.Delete(Dir + kv.Key); else File.WriteAllText(Dir + kv.Key, kv.Value);
    }

    // 写设置、起模拟机械手（4个料盒，每盒3槽）并连接
    IWaferRobotSim Start(string sType, string sMachine = "COW")
    {
        // Set before connecting. The Hiwin ArmType comes from it: COT_ZMH gives ZMH, and any other
        // machine gives COW.
        GP.MachineType = sMachine;
        File.WriteAllText(Dir + IniFiles[0], "[CyretixRobot]\nRobotType=" + sType + "\n");
        File.WriteAllText(Dir + IniFiles[1], "[RobotJEL]\nComPort=" + JelCom + "\n");
        File.WriteAllText(Dir + IniFiles[2], "[RobotHiwin]\nServerIP=127.0.0.1\nServerPort=" + HiwinPort + "\nArmType="
            + (sMachine == "COT_ZMH" ? "ZMH" : "COW") + "\n");
        // Any type other than "JEL" builds a Hiwin server.
        m_sim = sType == "JEL" ? (IWaferRobotSim)new RobotJELDevice(JelCom) : new RobotHiwinServer(HiwinPort);
        // The simulator is created first so Connect finds it listening.
        Assert.True(Robot.Connect());
        return m_sim;
    }

    // 初始化：Aligner、Stage 上有无片由IO板读到
    void Initialize()
    {
        // Inputs are set after InitIOContec and before Robot.Initialize. The aligner sensor name
        // depends on the machine: ALIGNER_SENWAF_EXIST for COW and ALIGNER_IS_WAFER_ON_TABLE
        // otherwise.
        CotIOContec.Instance.InitIOContec(false);
        Cdio.Inputs[InBits["StageVacuumSensor"]] = m_sim.StageWafer;
        Cdio.Inputs[InBits[GP.MachineType == "COW" ? "ALIGNER_SENWAF_EXIST" : "ALIGNER_IS_WAFER_ON_TABLE"]] = m_sim.AlignerWafer;
        Assert.True(Robot.Initialize());
        Assert.True(Robot.mInitialize);
    }

    static string Info(string sPos)
    {
        // Returns type/cassette/slot, e.g. "4/2/3" after picking slot 3 of cassette 2 with type 4.
        // "0/0/0" means the position holds no info.
        int iCassette = 0, iSlot = 0, iType = 0;
        Robot.GetWaferInfo(sPos, ref iCassette, ref iSlot, ref iType);
        return iType + "/" + iCassette + "/" + iSlot;
    }

    static string Fails(Action a)
    {
        // Assert.Throws matches exactly System.Exception, not derived types, and returns its
        // message for Contains checks.
        return Assert.Throws<Exception>(a).Message;
    }

    [Theory]
    [InlineData("JEL")]
    [InlineData("HIWIN")]
    public void ConnectInitializeErrorsValvesAndArmWafers(string sType)
    {
        IWaferRobotSim sim = Start(sType);
        // ArmWafer[2] is the left arm and index 1 the right arm, as the LeftArm and RightArm
        // asserts below show.
        sim.ArmWafer[2] = true;
        sim.StageWafer = true;
        // A powered simulator reports 1.
        Assert.Equal(1, Robot.TestRobotPower());
        if (sType == "HIWIN")
        {
            sim.ErrorCode = 7;                                                               // 有报警：回原点失败
            Assert.False(Robot.Initialize());
            sim.ErrorCode = 0;
        }
        Initialize();
        if (sType == "JEL")
        {
            Assert.Contains("//DS10//DS21//01/03//02/04//T10//!M DONE//", sim.Received);   // 首次初始化，左臂有片
            Assert.Contains("//!M INIT", sim.Received);                                     // 写入初始化标志
        }
        else
        {
            Assert.Contains("SVON A", sim.Received);                                         // 连接时上伺服
            Assert.Contains("HOM", sim.Received);
        }
        // 初始化读到的状态：左臂有片、Stage有片
        Assert.Contains("LeftArm上有wafer", Fails(() => Robot.PickWafer("Aligner", 0, 0, "LeftArm", true)));
        Assert.Contains("Stage无可放空位", Fails(() => Robot.DropWafer("Stage", 0, 0, "LeftArm", true)));

        // A nonzero error code makes ReadErrFlag return false.
        sim.ErrorCode = 12;
        Assert.False(Robot.ReadErrFlag());
        if (sType == "JEL")
        {
            Assert.True(Robot.ReadErrFlag());                                                // 读后已清除
            sim.ErrorCode = 5;
            Robot.ClearErrFlag();
            Assert.Equal(0, sim.ErrorCode);
            // The test expects ClearErrFlag to send $1ERC followed by $1RD as the last two JEL
            // commands.
            Assert.Equal(new[] { "$1ERC", "$1RD" }, sim.Received.Skip(sim.Received.Count - 2));
        }
        else
        {
            Robot.ClearErrFlag();                                                            // Hiwin 不发指令
            // The Hiwin flag stays raised until the simulator's code is reset.
            Assert.False(Robot.ReadErrFlag());
            sim.ErrorCode = 0;
            Assert.True(Robot.ReadErrFlag());
        }

        // The right arm's valve is Valve[1], the same index as its wafer flag.
        Assert.True(Robot.TurnOnArmValve("RightArm"));
        Assert.True(sim.Valve[1]);
        Assert.True(Robot.TurnOffArmValve("RightArm"));
        Assert.False(sim.Valve[1]);
        Assert.True(Robot.CheckArmExistWafer("LeftArm"));
        Assert.False(Robot.CheckArmExistWafer("RightArm"));

        // Disconnect also clears the initialized flag, so a later pick is refused with a "not
        // initialized" message.
        Robot.Disconnect();
        Assert.False(Robot.mInitialize);
        Assert.Contains("未初始化", Fails(() => Robot.PickWafer("Aligner", 0, 0, "RightArm", true)));
    }

    [Theory]
    [InlineData("JEL")]
    [InlineData("HIWIN")]
    public void MappingCacheClearAndSafeModeRules(string sType)
    {
        IWaferRobotSim sim = Start(sType);
        // Cassette[c, s] is zero-based, while Robot.Mapping takes cassette IDs from 1. Mapping(1)
        // returns Cassette[0, 0..2] as the simulator holds it.
        sim.Cassette[0, 0] = 1;
        sim.Cassette[0, 2] = -1;
        sim.ArmWafer[2] = true;
        Initialize();
        Assert.Equal(new[] { 1, 0, -1 }, Robot.Mapping(1));
        sim.Cassette[0, 1] = 1;
        Assert.Equal(new[] { 1, 0, -1 }, Robot.Mapping(1));                                 // 未强制：用缓存
        // Passing true forces a fresh read, which picks up the wafer just placed in slot 2.
        Assert.Equal(new[] { 1, 1, -1 }, Robot.Mapping(1, true));
        sim.Cassette[0, 0] = 0;
        // Clearing drops the cache for cassette 1, so the next plain Mapping reads again and sees
        // slot 1 emptied.
        Robot.ClearMapping(1);
        Assert.Equal(new[] { 0, 1, -1 }, Robot.Mapping(1));
        // The simulator has four cassettes, so ID 5 is out of range.
        Assert.Contains("CassetteID", Fails(() => Robot.ClearMapping(5)));

        // Each rule is checked in turn: a cassette ID out of range, unmapped cassettes 2 and 3,
        // slot 1 holding 0, slot 3 holding -1, an empty aligner, an empty right arm, and an
        // occupied slot 2.
        Assert.Contains("CassetteID非法", Fails(() => Robot.PickWafer("Cassette", 5, 1, "RightArm", true)));
        Assert.Contains("未Mapping", Fails(() => Robot.PickWafer("Cassette", 2, 1, "RightArm", true)));
        Assert.Contains("Slot1无可取Wafer", Fails(() => Robot.PickWafer("Cassette", 1, 1, "RightArm", true)));
        Assert.Contains("Slot3无可取Wafer", Fails(() => Robot.PickWafer("Cassette", 1, 3, "RightArm", true)));
        Assert.Contains("Aligner无可取Wafer", Fails(() => Robot.PickWafer("Aligner", 0, 0, "RightArm", true)));
        Assert.Contains("RightArm上没有wafer", Fails(() => Robot.DropWafer("Cassette", 1, 1, "RightArm", true)));
        Assert.Contains("Slot2无可放空位", Fails(() => Robot.DropWafer("Cassette", 1, 2, "LeftArm", true)));
        Assert.Contains("未Mapping", Fails(() => Robot.DropWafer("Cassette", 3, 1, "LeftArm", true)));
        Assert.Equal(new[] { 0, 1, -1 }, Enumerable.Range(0, 3).Select(i => sim.Cassette[0, i]));   // 规则拦下，什么都没动
        Assert.True(sim.ArmWafer[2]);
    }

    [Theory]
    [InlineData("JEL", "COT_ZMH")]
    [InlineData("JEL", "COW")]
    [InlineData("HIWIN", "COT_ZMH")]
    [InlineData("HIWIN", "COW")]
    public void PickDropMoveAndWaferInfo(string sType, string sMachine)
    {
        IWaferRobotSim sim = Start(sType, sMachine);
        // Cassette[1, 2] is cassette 2, slot 3.
        sim.Cassette[1, 2] = 1;
        Initialize();
        // Clears recorded wafer info so the "0/0/0" checks start from a known state.
        Robot.ClearWaferInfo();
        Assert.Equal(new[] { 0, 0, 1 }, Robot.Mapping(2));

        // The last argument, 4, becomes the wafer type in the recorded info, and that info then
        // follows the wafer from arm to aligner to stage.
        Assert.True(Robot.PickWafer("Cassette", 2, 3, "RightArm", true, 4));
        Assert.True(sim.ArmWafer[1]);
        Assert.Equal(0, sim.Cassette[1, 2]);
        Assert.Equal("4/2/3", Info("RightArm"));
        Assert.True(Robot.DropWafer("Aligner", 0, 0, "RightArm", true));
        Assert.True(sim.AlignerWafer && !sim.ArmWafer[1]);
        Assert.Equal("4/2/3", Info("Aligner"));
        Assert.Equal("0/0/0", Info("RightArm"));
        Assert.True(Robot.PickWafer("Aligner", 0, 0, "LeftArm", true));
        // This drop omits the fifth argument used elsewhere.
        Assert.True(Robot.DropWafer("Stage", 0, 0, "LeftArm"));
        Assert.True(sim.StageWafer && !sim.AlignerWafer && !sim.ArmWafer[2]);
        Assert.Equal("4/2/3", Info("Stage"));
        Assert.True(Robot.MovePoint("Waiting", "LeftArm"));
        Assert.Contains(sType == "JEL" ? "//BC0//PM10//!M DONE//" : "GETST BS,1", sim.Received);
        Assert.True(Robot.MovePoint());                                                      // 默认 Vision
        Assert.Contains(sType == "JEL" ? "//BC0//PM11//!M DONE//" : "GETST AS,1", sim.Received);
        Assert.True(Robot.PickWafer("Stage", 0, 0, "RightArm"));
        Assert.True(Robot.DropWafer("Cassette", 2, 3, "RightArm", true));
        Assert.Equal(1, sim.Cassette[1, 2]);
        Assert.False(sim.StageWafer || sim.ArmWafer[1]);
        Assert.Equal("0/0/0", Info("Stage"));
        Assert.Equal("0/0/0", Info("RightArm"));
        Assert.Equal(new[] { 0, 0, 1 }, Robot.Mapping(2));                                  // 本地记录跟着取放更新
        if (sType == "HIWIN")
            Assert.Contains(sMachine == "COW" ? "PUT AC,3" : "PUTC AC,3", sim.Received);
    }

    [Theory]
    [InlineData("JEL", "COT_ZMH")]
    [InlineData("JEL", "COW")]
    [InlineData("HIWIN", "COW")]
    public void PickAndDropSwapsArmsAndFailsWithNothingToPick(string sType, string sMachine)
    {
        IWaferRobotSim sim = Start(sType, sMachine);
        sim.StageWafer = true;
        sim.ArmWafer[2] = true;
        // Arguments are cassette, slot, type, which is why Info later reads "4/1/5" and "6/2/7".
        Robot.SetWaferInfo("Stage", 1, 5, 4);
        Robot.SetWaferInfo("LeftArm", 2, 7, 6);
        // Picking with RightArm takes the stage wafer, and the left arm's wafer ends up on the
        // stage, so the recorded info swaps between them.
        Assert.True(Robot.PickAndDrop("Stage", 0, 0, "RightArm"));
        Assert.True(sim.ArmWafer[1] && !sim.ArmWafer[2] && sim.StageWafer);
        Assert.Equal("4/1/5", Info("RightArm"));
        Assert.Equal("6/2/7", Info("Stage"));
        Assert.Equal("0/0/0", Info("LeftArm"));

        sim.StageWafer = false;
        // The stage is empty, so the call fails before anything moves and the right arm keeps its
        // info.
        Assert.False(Robot.PickAndDrop("Stage", 0, 0, "LeftArm"));
        Assert.True(sim.ArmWafer[1] && !sim.ArmWafer[2] && !sim.StageWafer);
        Assert.Equal("4/1/5", Info("RightArm"));
        // The failure is expected to leave the Hiwin error flag raised.
        if (sType == "HIWIN") Assert.False(Robot.ReadErrFlag());
    }

    [Fact]
    public void SocketReceiveThreadGetsEveryMessage()
    {
        using (RobotHiwinServer sim = new RobotHiwinServer(HiwinPort))
        {
            ClientSocketController c = new ClientSocketController(new SocketParameter { ServerIP = "127.0.0.1", ServerPort = HiwinPort });
            StringBuilder got = new StringBuilder();
            // ReadAction runs on the socket's receive thread, so the buffer is locked on both
            // sides.
            c.ReadAction = s => { lock (got) got.Append(s); };
            bool bConnected = false;
            // Connect runs on its own thread so a hang shows up as a failed 3 s Join rather than a
            // stuck test.
            Thread connect = new Thread(() => bConnected = c.Connect(true));
            connect.Start();
            Assert.True(connect.Join(3000) && bConnected);
            c.Send("SVON A\r\n");
            // The whole reply must arrive intact through ReadAction, even if it comes in several
            // pieces.
            Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.ToString() == "HIWIN READY\r\n>\r\n"; }, 3000));
            c.Disconnect();
        }
    }

    [Fact]
    public void JelWithoutPowerTestsZero()
    {
        RobotJELDevice sim = (RobotJELDevice)Start("JEL");
        // Without power, the power test reports 0, the error flag reads false, and a valve command
        // fails and leaves the simulator's valve off.
        sim.Powered = false;
        Assert.Equal(0, Robot.TestRobotPower());
        Assert.False(Robot.ReadErrFlag());
        Assert.False(Robot.TurnOnArmValve("LeftArm"));
        Assert.False(sim.Valve[2]);
    }
}
