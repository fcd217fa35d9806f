/*
 * Tests digital IO through CotIOContec, on the local board and through the NetIOContec service,
 * and the parts built on it: the signal tower, CmdSet and the two aligners. Bit numbers come from
 * the IO map file, and the tests read and set the Cdio Inputs and Outputs arrays directly. Two
 * Cdio hooks, OutputChanged and InputReading, let a test react to writes or feed a sequence of
 * readings. The constructor clears both arrays. Dispose frees the IO and resets the hooks and the
 * GP fields that tests change, so each test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Contec;
using CyretixLib;
using NORNERIO.Hardware;
using Stubs.Machine;
using TalvoVia.ServiceNetIOContec;
using Xunit;

// 数字IO：CotIOContec（本地板卡 / NetIOContec 服务）、声光、CmdSet 与两种 Aligner 的 IO
public class IOTests : IDisposable
{
    // tests/app.config 中 NetIOContec 终结点的地址
    const string NetAddress = "http://127.0.0.1:7200/NetIOContec";
    /// <summary>
    /// Maps "In:NAME" and "Out:NAME" to bit numbers, taken from each root child's element name and
    /// its Name and Bit attributes. A duplicate name in the map file makes ToDictionary throw.
    /// </summary>
    static readonly Dictionary<string, short> Bits = XDocument.Load(IOContec.Instance.sMapFile).Root.Elements()
        .ToDictionary(e => e.Name.LocalName + ":" + (string)e.Attribute("Name"), e => (short)(int)e.Attribute("Bit"));
    static CotIOContec IO { get { return CotIOContec.Instance; } }

    public IOTests()
    {
        Array.Clear(Cdio.Inputs, 0, Cdio.Inputs.Length);
        Array.Clear(Cdio.Outputs, 0, Cdio.Outputs.Length);
    }

    public void Dispose()
    {
        IO.Free();
        Cdio.OutputChanged = null;
        Cdio.InputReading = null;
        GP.MachineType = "COW";
        GP.waferlog = "";
    }

    /// <summary>
    /// Takes a string or an EnumIOList value. The enum formats to its member name, which must match
    /// a Name in the map.
    /// </summary>
    static bool Out(object name) { return Cdio.Outputs[Bits["Out:" + name]]; }
    static void In(object name, bool on) { Cdio.Inputs[Bits["In:" + name]] = on; }
    /// <summary>
    /// Polls every 20 ms until the condition holds or the time runs out, then asserts it once more.
    /// </summary>
    static void Until(Func<bool> cond, int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!cond() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
        Assert.True(cond());
    }

    // 两条路径上同一组操作、同样的结果
    static void CheckIOJobs()
    {
        Assert.True(IO.bInit);
        Assert.Equal(0, IO.WriteDIO("SET_UV_POWER", true));
        Assert.True(Out("SET_UV_POWER"));
        Assert.Equal(1, IO.ReadOutDIO("SET_UV_POWER"));
        Assert.Equal(0, IO.WriteDIO("SET_UV_POWER", false));
        Assert.Equal(0, IO.ReadOutDIO("SET_UV_POWER"));

        Assert.Equal(0, IO.WriteDIOByEnumName(EnumIOList.SET_HOLDER_VACUUM_VALVE, true));
        Assert.True(Out(EnumIOList.SET_HOLDER_VACUUM_VALVE));
        In(EnumIOList.GET_HOLDER_VACUUM_PRESURE, true);
        Assert.Equal(1, IO.ReadDIOByEnumName(EnumIOList.GET_HOLDER_VACUUM_PRESURE));
        Assert.Equal(0, IO.ReadDIOByEnumName(EnumIOList.GET_HOLDER_WAFER_EXIST));

        // 等待：100 ms 后到位；另一个信号一直不来，超时
        using (new Timer(o => In(EnumIOList.GET_HOLDER_TRAY_UP, true), null, 100, Timeout.Infinite))
            Assert.True(IO.WaitIOStatusByEnumName(EnumIOList.GET_HOLDER_TRAY_UP, true, 3000));
        Stopwatch sw = Stopwatch.StartNew();
        Assert.False(IO.WaitIOStatusByEnumName(EnumIOList.GET_HOLDER_TRAY_DOWN, true, 300));
        Assert.True(sw.ElapsedMilliseconds >= 290);
        Assert.True(IO.WaitIOStatusByEnumName(EnumIOList.GET_HOLDER_TRAY_DOWN, false, 300));

        In("DOOR_2", true);
        In("CASSETTE1_EXIST_4", true);
        In("CASSETTE2_EXIST_6", true);
        In("CASSETTE2_OVER_6", true);
        // DOOR_2 is the second of four doors. The tuples fit the order exist-4, exist-6, over-4,
        // over-6 for cassette 1 and cassette 2, and the per-size arrays list cassette 1 then
        // cassette 2.
        Assert.Equal(new[] { false, true, false, false }, IO.ReadAllDoor());
        Assert.Equal(new[] { Tuple.Create(true, false, false, false), Tuple.Create(false, true, false, true) }, IO.ReadAllCassette());
        Assert.Equal(new[] { true, false }, IO.ReadAllCassetteExist(4));
        Assert.Equal(new[] { false, true }, IO.ReadAllCassetteExist(6));
        Assert.Equal(new[] { false, false }, IO.ReadAllCassetteOver(4));
        Assert.Equal(new[] { false, true }, IO.ReadAllCassetteOver(6));

        // The raised inputs also include TRAY_UP and VACUUM_PRESURE, set earlier in this method.
        // The output names come back in map-file order.
        List<Tuple<string, bool>> lstIn = IO.ReadAllPortIn();
        Assert.Equal(Bits.Keys.Count(k => k.StartsWith("In:")), lstIn.Count);
        Assert.Equal(new[] { "CASSETTE1_EXIST_4", "CASSETTE2_EXIST_6", "CASSETTE2_OVER_6", "DOOR_2", "GET_HOLDER_TRAY_UP", "GET_HOLDER_VACUUM_PRESURE" },
            lstIn.Where(t => t.Item2).Select(t => t.Item1).OrderBy(s => s, StringComparer.Ordinal));
        Assert.Equal(Bits.Keys.Where(k => k.StartsWith("Out:")).Select(k => k.Substring(4)), IO.GetAllPortOutName());

        // 不存在的IO名：写失败，读为0；输入名不能写
        Assert.NotEqual(0, IO.WriteDIO("NO_SUCH_IO", true));
        Assert.NotEqual(0, IO.WriteDIO("DOOR_2", true));
        Assert.Equal(0, IO.ReadDIO("NO_SUCH_IO"));
        Assert.Equal(0, IO.ReadOutDIO("DOOR_2"));
    }

    [Fact]
    public void LocalBoard_IOJobsAndFree()
    {
        IO.InitIOContec(false);
        CheckIOJobs();
        IO.Free();
        // Once freed, writes fail without touching the board and reads give 0.
        Assert.False(IO.bInit);
        Assert.NotEqual(0, IO.WriteDIO("SET_UV_POWER", true));
        Assert.False(Out("SET_UV_POWER"));
        Assert.Equal(0, IO.ReadDIO("DOOR_2"));
    }

    [Fact]
    public void NetService_IOJobsAndReconnect()
    {
        // The finally block frees the IO and stops whichever service instance is current, even if
        // an assertion fails.
        NetIOContecService service = new NetIOContecService();
        service.Start(NetAddress);
        try
        {
            IO.InitIOContec(true);
            // The channel's Test call returns non-empty text once the service is reachable.
            Assert.False(string.IsNullOrEmpty(IO.m_netIOContec.Test()));
            CheckIOJobs();

            // 服务停止：重连线程发现断线并换新通道；服务重启后经新通道的调用又到达板卡
            INetIOContec oldChannel = IO.m_netIOContec;
            service.Stop();
            Until(() => !IO.bInit && IO.m_netIOContec != oldChannel, 10000);
            Assert.NotSame(oldChannel, IO.m_netIOContec);
            // While the service is down, ReadAllDoor returns an empty array instead of door
            // states.
            Assert.Empty(IO.ReadAllDoor());
            service = new NetIOContecService();
            service.Start(NetAddress);
            Assert.Equal(0, IO.WriteDIOByEnumName(EnumIOList.SET_AF_POWER, true));
            Assert.True(Out(EnumIOList.SET_AF_POWER));

            IO.Free();
            Assert.False(IO.bInit);
            Assert.NotEqual(0, IO.WriteDIOByEnumName(EnumIOList.SET_AF_POWER, false));
        }
        finally
        {
            IO.Free();
            service.Stop();
        }
    }

    /// <summary>
    /// Signal tower outputs in the order TowerOut reports them.
    /// </summary>
    static readonly EnumIOList[] Tower = { EnumIOList.DO_GreenLight, EnumIOList.DO_YellowLight_Normal, EnumIOList.DO_YellowLight_Warning, EnumIOList.DO_RedLight, EnumIOList.DO_Beep };
    static bool[] TowerOut() { return Tower.Select(e => Out(e)).ToArray(); }

    [Fact]
    public void SoundAndLight_SetStatusGetLastAndCloseAll()
    {
        IO.InitIOContec(false);
        SoundAndLightControl sl = SoundAndLightControl.Instance;
        // Each status string is fixed to the tower pattern it yields. A one-field string turns all
        // five outputs off but is still reported as the last status.
        sl.SetStatus("闪烁,闪烁,常开,闪烁");
        Assert.Equal(new[] { true, false, true, true, true }, TowerOut());
        Assert.Equal("闪烁,闪烁,常开,闪烁", sl.GetLastStasus());
        sl.SetStatus("常开,常灭,闪烁,常开");
        Assert.Equal(new[] { false, true, false, false, false }, TowerOut());
        sl.SetStatus("闪烁");
        Assert.Equal(new bool[5], TowerOut());
        Assert.Equal("闪烁", sl.GetLastStasus());
        sl.SetStatus("闪烁,闪烁,常开,闪烁");
        sl.CloseAllStatus();
        Assert.Equal(new bool[5], TowerOut());
        // The normal signal lights only the normal yellow lamp.
        sl.SetStatus(GP.signal_normal);
        Assert.Equal(new[] { false, true, false, false, false }, TowerOut());
    }

    [Fact]
    public void CmdSet_HolderAlignerAndStop()
    {
        IO.InitIOContec(false);
        // 模拟机台：载台真空阀开且台上有片时真空传感器有信号
        bool bWaferOnStage = true;
        List<bool> lstValve = new List<bool>();
        // Whenever the stage vacuum valve output changes, the sensor input follows the valve,
        // gated by whether a wafer is on the stage.
        Cdio.OutputChanged = (bit, on) =>
        {
            if (bit != Bits["Out:StageVacuumValve"]) return;
            lstValve.Add(on);
            In(EnumIOList.StageVacuumSensor, on && bWaferOnStage);
        };
        Assert.True(CmdSet.HOLDER_WAFER_EXIST(10));
        bWaferOnStage = false;
        Assert.False(CmdSet.HOLDER_WAFER_EXIST(10));
        // Each HOLDER_WAFER_EXIST call opens the valve and then closes it, and the failed check
        // logs "False" to GP.waferlog.
        Assert.Equal(new[] { true, false, true, false }, lstValve);
        Assert.Contains("False", GP.waferlog);

        // COT_ZMH uses the VACCUM valve, TRAY_UPDOWN valve and IS_WAFER_ON_TABLE input. COW uses
        // VACUUM_VALVE, PLACT_UPDOWN and SENWAF_EXIST.
        GP.MachineType = "COT_ZMH";
        CmdSet.SetAlignerValue(true);
        CmdSet.SetAlignerTrayUPDOWN(true);
        Assert.True(Out(EnumIOList.ALIGNER_VACCUM_VALVE) && Out(EnumIOList.ALIGNER_TRAY_UPDOWN_VALVE));
        In(EnumIOList.ALIGNER_IS_WAFER_ON_TABLE, true);
        Assert.True(CmdSet.Aligner_WAFER_EXIST());

        GP.MachineType = "COW";
        CmdSet.SetAlignerValue(true);
        CmdSet.SetAlignerTrayUPDOWN(true);
        Assert.True(Out(EnumIOList.ALIGNER_VACUUM_VALVE) && Out(EnumIOList.ALIGNER_PLACT_UPDOWN));
        CmdSet.SetAlignerValue(false);
        Assert.False(Out(EnumIOList.ALIGNER_VACUUM_VALVE));
        Assert.False(CmdSet.Aligner_WAFER_EXIST());
        In(EnumIOList.ALIGNER_SENWAF_EXIST, true);
        Assert.True(CmdSet.Aligner_WAFER_EXIST());

        // 其它机型：不动作
        GP.MachineType = "OTHER";
        // The outputs are cleared so that any write by the other machine type would show up in the
        // final check.
        Array.Clear(Cdio.Outputs, 0, Cdio.Outputs.Length);
        CmdSet.SetAlignerValue(true);
        CmdSet.SetAlignerTrayUPDOWN(true);
        Assert.False(CmdSet.Aligner_WAFER_EXIST());
        Assert.DoesNotContain(true, Cdio.Outputs);

        SoundAndLightControl.Instance.SetStatus("闪烁,闪烁,常开,闪烁");
        // stop also switches every tower output off.
        CmdSet.stop();
        Assert.Equal(new bool[5], TowerOut());
        SoundAndLightControl.Instance.SetStatus(GP.signal_normal);
    }

    [Fact]
    public void Aligners_ValvesPressureWaferExistSuction()
    {
        IO.InitIOContec(false);
        // 抖动的片感应：按读的次数给出信号序列
        Queue<bool> seq = new Queue<bool>();
        short sExistBit = 0;
        // Before each read of the chosen bit, the next queued value is loaded into it, so
        // CheckWaferExist sees the readings in order.
        Cdio.InputReading = bit => { if (bit == sExistBit && seq.Count > 0) Cdio.Inputs[bit] = seq.Dequeue(); };

        ZMHAligner zmh = ZMHAligner.Instance;
        Assert.True(zmh.SET_ALIGNER_VACUUM_VALVE(true) && zmh.SET_ALIGNER_TRAY_UPDOWN(true));
        Assert.True(Out(EnumIOList.ALIGNER_VACCUM_VALVE) && Out(EnumIOList.ALIGNER_TRAY_UPDOWN_VALVE));
        In(EnumIOList.ALIGNER_VENTILATION_PRESSURE, true);
        Assert.True(zmh.GET_ALIGNER_VACUUM_PRESURE() && zmh.CheckSuction());
        sExistBit = Bits["In:ALIGNER_IS_WAFER_ON_TABLE"];
        foreach (bool b in new[] { true, true, false, true, true, true }) seq.Enqueue(b);
        Assert.True(zmh.CheckWaferExist());
        foreach (bool b in new[] { false, true, false, false, false, true }) seq.Enqueue(b);
        Assert.False(zmh.CheckWaferExist());
        // Exactly one queued reading is left unread after the two ZMH checks.
        Assert.Single(seq);

        CowAligner cow = CowAligner.Instance;
        Assert.True(cow.SET_ALIGNER_VACUUM_VALVE(true) && cow.SET_ALIGNER_TRAY_UPDOWN(false));
        Assert.True(Out(EnumIOList.ALIGNER_VACUUM_VALVE));
        In(EnumIOList.ALIGNER_SENWAF_PRESSURE, true);
        Assert.True(cow.GET_ALIGNER_VACUUM_PRESURE() && cow.CheckSuction());
        // 检片时托盘先降，判定后升
        List<bool> lstTray = new List<bool>();
        Cdio.OutputChanged = (bit, on) => { if (bit == Bits["Out:ALIGNER_PLACT_UPDOWN"]) lstTray.Add(on); };
        // Readings left over from the ZMH checks are dropped before the COW sequence is queued.
        seq.Clear();
        sExistBit = Bits["In:ALIGNER_SENWAF_EXIST"];
        foreach (bool b in new[] { false, false, true, true, true }) seq.Enqueue(b);
        Assert.True(cow.CheckWaferExist());
        foreach (bool b in new[] { true, false, false, false }) seq.Enqueue(b);
        Assert.False(cow.CheckWaferExist());
        // Each COW check writes the tray output false and then true, so two checks give false,
        // true, false, true.
        Assert.Equal(new[] { false, true, false, true }, lstTray);

        // 板卡关闭：托盘阀写失败，负压读不到
        IO.Free();
        // With the board freed, both aligners report write failure and the pressure reads false.
        Assert.False(zmh.SET_ALIGNER_TRAY_UPDOWN(false) || cow.SET_ALIGNER_TRAY_UPDOWN(true));
        Assert.False(cow.GET_ALIGNER_VACUUM_PRESURE());
    }
}
