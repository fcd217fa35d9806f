// Stand-in for the NetIOContec remote hardware service (contract INetIOContec in src/TalvoVia.ServiceNetIOContec): a WCF
// ServiceHost (basicHttpBinding) on a settable 127.0.0.1 address that hands each call to IOContec on the simulated board.
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using NORNERIO.Hardware;
using TalvoVia.ServiceNetIOContec;

namespace Stubs.Machine
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class NetIOContecService : INetIOContec
    {
        private ServiceHost m_host;

        // sAddress e.g. "http://127.0.0.1:7200/NetIOContec"
        public void Start(string sAddress)
        {
            m_host = new ServiceHost(this);
            m_host.AddServiceEndpoint(typeof(INetIOContec), new BasicHttpBinding(), sAddress);
            m_host.Open();
        }

        public void Stop()
        {
            if (m_host != null) m_host.Close();
            m_host = null;
        }

        private static IOContec IO { get { return IOContec.Instance; } }

        public bool Open() { return IO.Open(); }
        public int Close() { return IO.Close(); }
        public int ReadDIO(string sIOName) { return IO.ReadDIO(sIOName); }
        public int ReadOutDIO(string sIOName) { return IO.ReadOutDIO(sIOName); }
        public int ReadDIOByEnumName(EnumIOList enumPort) { return IO.ReadDIOByEnumName(enumPort); }
        public int WriteDIO(string sIOName, bool bSwitchOn) { return IO.WriteDIO(sIOName, bSwitchOn); }
        public int WriteDIOByEnumName(EnumIOList enumPort, bool bSwitchOn) { return IO.WriteDIOByEnumName(enumPort, bSwitchOn); }
        public bool WaitIOStatusByEnumName(EnumIOList enumPort, bool bSwitchOn, int iTimeout) { return IO.WaitIOStatusByEnumName(enumPort, bSwitchOn, iTimeout); }
        public bool[] ReadAllDoor() { return IO.ReadAllDoor(); }
        public Tuple<bool, bool, bool, bool>[] ReadAllCassette() { return IO.ReadAllCassette(); }
        public bool[] ReadAllCassetteExist(int iWaferSize) { return IO.ReadAllCassetteExist(iWaferSize); }
        public bool[] ReadAllCassetteOver(int iWaferSize) { return IO.ReadAllCassetteOver(iWaferSize); }
        public Tuple<string, bool>[] ReadAllPortIn() { return IO.ReadAllPortIn(); }
        public string[] GetAllPortOutName() { return IO.GetAllPortOutName(); }
        public string Test() { return "NetIOContec " + DateTime.Now.ToString("HH:mm:ss.fff"); }

        public Task<bool> OpenAsync() { return Task.FromResult(Open()); }
        public Task<int> CloseAsync() { return Task.FromResult(Close()); }
        public Task<int> ReadDIOAsync(string sIOName) { return Task.FromResult(ReadDIO(sIOName)); }
        public Task<int> ReadOutDIOAsync(string sIOName) { return Task.FromResult(ReadOutDIO(sIOName)); }
        public Task<int> ReadDIOByEnumNameAsync(EnumIOList enumPort) { return Task.FromResult(ReadDIOByEnumName(enumPort)); }
        public Task<int> WriteDIOAsync(string sIOName, bool bSwitchOn) { return Task.FromResult(WriteDIO(sIOName, bSwitchOn)); }
        public Task<int> WriteDIOByEnumNameAsync(EnumIOList enumPort, bool bSwitchOn) { return Task.FromResult(WriteDIOByEnumName(enumPort, bSwitchOn)); }
        public Task<bool> WaitIOStatusByEnumNameAsync(EnumIOList enumPort, bool bSwitchOn, int iTimeout) { return Task.FromResult(WaitIOStatusByEnumName(enumPort, bSwitchOn, iTimeout)); }
        public Task<bool[]> ReadAllDoorAsync() { return Task.FromResult(ReadAllDoor()); }
        public Task<Tuple<bool, bool, bool, bool>[]> ReadAllCassetteAsync() { return Task.FromResult(ReadAllCassette()); }
        public Task<bool[]> ReadAllCassetteExistAsync(int iWaferSize) { return Task.FromResult(ReadAllCassetteExist(iWaferSize)); }
        public Task<bool[]> ReadAllCassetteOverAsync(int iWaferSize) { return Task.FromResult(ReadAllCassetteOver(iWaferSize)); }
        public Task<Tuple<string, bool>[]> ReadAllPortInAsync() { return Task.FromResult(ReadAllPortIn()); }
        public Task<string[]> GetAllPortOutNameAsync() { return Task.FromResult(GetAllPortOutName()); }
        public Task<string> TestAsync() { return Task.FromResult(Test()); }
    }
}
