namespace TalvoVia.ServiceNetIOContec {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class NetIOContecClient : System.ServiceModel.ClientBase<INetIOContec>, INetIOContec {
        
        public NetIOContecClient() {
        }
        
        public NetIOContecClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public NetIOContecClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public NetIOContecClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public NetIOContecClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public bool Open() {
            return base.Channel.Open();
        }
        
        public System.Threading.Tasks.Task<bool> OpenAsync() {
            return base.Channel.OpenAsync();
        }

        public int Close() {
            return base.Channel.Close();
        }
        
        public System.Threading.Tasks.Task<int> CloseAsync() {
            return base.Channel.CloseAsync();
        }

        public int ReadDIO(string sIOName) {
            return base.Channel.ReadDIO(sIOName);
        }
        
        public System.Threading.Tasks.Task<int> ReadDIOAsync(string sIOName) {
            return base.Channel.ReadDIOAsync(sIOName);
        }

        public int ReadOutDIO(string sIOName) {
            return base.Channel.ReadOutDIO(sIOName);
        }
        
        public System.Threading.Tasks.Task<int> ReadOutDIOAsync(string sIOName) {
            return base.Channel.ReadOutDIOAsync(sIOName);
        }

        public int ReadDIOByEnumName(TalvoVia.ServiceNetIOContec.EnumIOList enumPort) {
            return base.Channel.ReadDIOByEnumName(enumPort);
        }
        
        public System.Threading.Tasks.Task<int> ReadDIOByEnumNameAsync(TalvoVia.ServiceNetIOContec.EnumIOList enumPort) {
            return base.Channel.ReadDIOByEnumNameAsync(enumPort);
        }

        public int WriteDIO(string sIOName, bool bSwitchOn) {
            return base.Channel.WriteDIO(sIOName, bSwitchOn);
        }
        
        public System.Threading.Tasks.Task<int> WriteDIOAsync(string sIOName, bool bSwitchOn) {
            return base.Channel.WriteDIOAsync(sIOName, bSwitchOn);
        }

        public int WriteDIOByEnumName(TalvoVia.ServiceNetIOContec.EnumIOList enumPort, bool bSwitchOn) {
            return base.Channel.WriteDIOByEnumName(enumPort, bSwitchOn);
        }
        
        public System.Threading.Tasks.Task<int> WriteDIOByEnumNameAsync(TalvoVia.ServiceNetIOContec.EnumIOList enumPort, bool bSwitchOn) {
            return base.Channel.WriteDIOByEnumNameAsync(enumPort, bSwitchOn);
        }

        public bool WaitIOStatusByEnumName(TalvoVia.ServiceNetIOContec.EnumIOList enumPort, bool bSwitchOn, int iTimeout) {
            return base.Channel.WaitIOStatusByEnumName(enumPort, bSwitchOn, iTimeout);
        }
        
        public System.Threading.Tasks.Task<bool> WaitIOStatusByEnumNameAsync(TalvoVia.ServiceNetIOContec.EnumIOList enumPort, bool bSwitchOn, int iTimeout) {
            return base.Channel.WaitIOStatusByEnumNameAsync(enumPort, bSwitchOn, iTimeout);
        }

        public bool[] ReadAllDoor() {
            return base.Channel.ReadAllDoor();
        }
        
        public System.Threading.Tasks.Task<bool[]> ReadAllDoorAsync() {
            return base.Channel.ReadAllDoorAsync();
        }

        public System.Tuple<bool, bool, bool, bool>[] ReadAllCassette() {
            return base.Channel.ReadAllCassette();
        }
        
        public System.Threading.Tasks.Task<System.Tuple<bool, bool, bool, bool>[]> ReadAllCassetteAsync() {
            return base.Channel.ReadAllCassetteAsync();
        }

        public bool[] ReadAllCassetteExist(int iWaferSize) {
            return base.Channel.ReadAllCassetteExist(iWaferSize);
        }
        
        public System.Threading.Tasks.Task<bool[]> ReadAllCassetteExistAsync(int iWaferSize) {
            return base.Channel.ReadAllCassetteExistAsync(iWaferSize);
        }

        public bool[] ReadAllCassetteOver(int iWaferSize) {
            return base.Channel.ReadAllCassetteOver(iWaferSize);
        }
        
        public System.Threading.Tasks.Task<bool[]> ReadAllCassetteOverAsync(int iWaferSize) {
            return base.Channel.ReadAllCassetteOverAsync(iWaferSize);
        }

        public System.Tuple<string, bool>[] ReadAllPortIn() {
            return base.Channel.ReadAllPortIn();
        }
        
        public System.Threading.Tasks.Task<System.Tuple<string, bool>[]> ReadAllPortInAsync() {
            return base.Channel.ReadAllPortInAsync();
        }

        public string[] GetAllPortOutName() {
            return base.Channel.GetAllPortOutName();
        }
        
        public System.Threading.Tasks.Task<string[]> GetAllPortOutNameAsync() {
            return base.Channel.GetAllPortOutNameAsync();
        }

        public string Test() {
            return base.Channel.Test();
        }
        
        public System.Threading.Tasks.Task<string> TestAsync() {
            return base.Channel.TestAsync();
        }
    }
}
