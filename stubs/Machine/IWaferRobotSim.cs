// What the two simulated wafer robots (RobotJELDevice: the JEL robot on a serial line, RobotHiwinServer: the Hiwin
// controller over TCP) keep and show: the wafers in the cassette slots, on the aligner, the stage and the arms
// (1 = right, 2 = left), the arm vacuum valves, the error code and every command line received.
using System.Collections.Generic;

namespace Stubs.Machine
{
    public interface IWaferRobotSim
    {
        int[,] Cassette { get; }                    // [cassette, slot]: 0 无, 1 有, -1 错位/叠片
        bool AlignerWafer { get; set; }
        bool StageWafer { get; set; }
        bool[] ArmWafer { get; }
        bool[] Valve { get; }
        int ErrorCode { get; set; }
        List<string> Received { get; }
    }
}
