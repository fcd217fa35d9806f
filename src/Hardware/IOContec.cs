/*
 * Singleton driver for a local Contec DIO board whose input and output names map to bit numbers
 * through an XML file. Open must run first: it loads the file, rebuilds the name lists and bit
 * maps, initialises the device named in the root's Device attribute and keeps its id for later
 * Cdio calls. Reads return 1 or 0, and an unknown name or a failed read also gives 0. Writes
 * return the Cdio code or ERR_NO_IO_NAME. The door, cassette and all-port helpers derive their
 * lists from input names, so the XML order sets the order of their results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Contec;
using TalvoVia.ServiceNetIOContec;

namespace NORNERIO.Hardware
{
    //本地Contec DIO板卡驱动
    //IO定义：程序目录/XmlConfig/IOContec/TalvoVia.xml
    //  <IOContec Device="板卡名"> <In Name="IO名" Bit="位号"/> ... <Out Name="IO名" Bit="位号"/> ... </IOContec>
    //  门：输入名以DOOR开头；料盒：CASSETTE{序号}_EXIST_{4|6}(有料)、CASSETTE{序号}_OVER_{4|6}(凸片)
    //返回值：写 0=成功；读 1=有信号，0=无信号或IO名不存在
    public class IOContec
    {
        //单例模式
        public static IOContec Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new IOContec();
                return mInstance;
            }
        }
        private static IOContec mInstance = null;

        public const int ERR_NO_IO_NAME = -1;
        public string sMapFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XmlConfig", "IOContec", "TalvoVia.xml");

        /// <summary>
        /// Stays -1 until Cdio.Init assigns an id; Close puts it back to -1.
        /// </summary>
        private short m_sId = -1;
        /// <summary>
        /// The lists keep XML order for the helpers, and the dictionaries look up bits. A
        /// duplicated Name appears twice in a list but maps to the last Bit given.
        /// </summary>
        private List<string> m_lstInName = new List<string>();
        private List<string> m_lstOutName = new List<string>();
        private Dictionary<string, short> m_dicIn = new Dictionary<string, short>();
        private Dictionary<string, short> m_dicOut = new Dictionary<string, short>();

        private IOContec()
        {
        }

        //读IO定义并打开板卡
        public bool Open()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sMapFile);
                // Clearing happens only after Load succeeds, so a missing or malformed file leaves
                // the previous maps in place. A bad Bit value throws partway through, leaving the
                // maps partly filled.
                m_lstInName.Clear(); m_lstOutName.Clear(); m_dicIn.Clear(); m_dicOut.Clear();
                foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    // Any child element not named Out is taken as an input.
                    bool bOut = e.Name == "Out";
                    string sName = e.GetAttribute("Name");
                    (bOut ? m_lstOutName : m_lstInName).Add(sName);
                    (bOut ? m_dicOut : m_dicIn)[sName] = short.Parse(e.GetAttribute("Bit"));
                }
                // The maps are filled before this call, so name lookups work even when the board
                // fails to open. Reads then fall back to 0.
                int iRet = Cdio.Init(doc.DocumentElement.GetAttribute("Device"), out m_sId);
                if (iRet != 0)
                    CyretixLib.CyretixLog.Instance.WriteLog(string.Format("IOContec 打开板卡失败，错误码{0}", iRet));
                return iRet == 0;
            }
            catch (Exception e)
            {
                CyretixLib.CyretixLog.Instance.WriteLog("IOContec 读取IO定义失败：" + e.Message);
                return false;
            }
        }

        public int Close()
        {
            // The name maps are kept, so a later Open reloads them and a later read finds the
            // names.
            int iRet = Cdio.Exit(m_sId);
            m_sId = -1;
            return iRet;
        }

        public int ReadDIO(string sIOName)
        {
            short sBit;
            byte bData;
            // A null name, an unknown name and a failed Cdio read all return 0, the same as an
            // input that is off.
            if (sIOName == null || !m_dicIn.TryGetValue(sIOName, out sBit) || Cdio.InpBit(m_sId, sBit, out bData) != 0)
                return 0;
            return bData;
        }

        public int ReadOutDIO(string sIOName)
        {
            short sBit;
            byte bData;
            // Reads back the level of an output bit rather than an input, using the output map.
            if (sIOName == null || !m_dicOut.TryGetValue(sIOName, out sBit) || Cdio.EchoBackBit(m_sId, sBit, out bData) != 0)
                return 0;
            return bData;
        }

        /// <summary>
        /// The enum member's name must match an XML Name exactly.
        /// </summary>
        public int ReadDIOByEnumName(EnumIOList enumPort)
        {
            return ReadDIO(enumPort.ToString());
        }

        public int WriteDIO(string sIOName, bool bSwitchOn)
        {
            short sBit;
            if (sIOName == null || !m_dicOut.TryGetValue(sIOName, out sBit))
                return ERR_NO_IO_NAME;
            return Cdio.OutBit(m_sId, sBit, (byte)(bSwitchOn ? 1 : 0));
        }

        public int WriteDIOByEnumName(EnumIOList enumPort, bool bSwitchOn)
        {
            return WriteDIO(enumPort.ToString(), bSwitchOn);
        }

        //等待输入到达指定状态，超时返回false
        public bool WaitIOStatusByEnumName(EnumIOList enumPort, bool bSwitchOn, int iTimeout)
        {
            // Reads at least once even when iTimeout is 0. For example, with 500 it checks about
            // every 10 ms and returns false after the first check past 500 ms. An unknown name
            // reads 0, so waiting for off succeeds at once.
            DateTime tEnd = DateTime.Now.AddMilliseconds(iTimeout);
            while (true)
            {
                if (ReadDIOByEnumName(enumPort) == (bSwitchOn ? 1 : 0))
                    return true;
                if (DateTime.Now >= tEnd)
                    return false;
                Thread.Sleep(10);
            }
        }

        public bool[] ReadAllDoor()
        {
            // Matches the case-sensitive DOOR prefix and returns one entry per door input in XML
            // order.
            return m_lstInName.Where(s => s.StartsWith("DOOR")).Select(s => ReadDIO(s) == 1).ToArray();
        }

        //每个料盒：4寸有料、6寸有料、4寸凸片、6寸凸片
        public Tuple<bool, bool, bool, bool>[] ReadAllCassette()
        {
            bool[] a4 = ReadAllCassetteExist(4), a6 = ReadAllCassetteExist(6), o4 = ReadAllCassetteOver(4), o6 = ReadAllCassetteOver(6);
            // All four arrays come from ReadCassette, which counts cassettes the same way, so they
            // have equal length.
            return Enumerable.Range(0, a4.Length).Select(i => Tuple.Create(a4[i], a6[i], o4[i], o6[i])).ToArray();
        }

        public bool[] ReadAllCassetteExist(int iWaferSize)
        {
            return ReadCassette("EXIST", iWaferSize);
        }

        public bool[] ReadAllCassetteOver(int iWaferSize)
        {
            return ReadCassette("OVER", iWaferSize);
        }

        private bool[] ReadCassette(string sKind, int iWaferSize)
        {
            List<bool> lst = new List<bool>();
            // Cassettes are counted from 1 while CASSETTE{i}_EXIST_4 exists. With inputs for 1 and
            // 3 only, just cassette 1 is read. A missing EXIST_6 or OVER input reads false.
            for (int i = 1; m_dicIn.ContainsKey(string.Format("CASSETTE{0}_EXIST_4", i)); i++)
                lst.Add(ReadDIO(string.Format("CASSETTE{0}_{1}_{2}", i, sKind, iWaferSize)) == 1);
            return lst.ToArray();
        }

        public Tuple<string, bool>[] ReadAllPortIn()
        {
            // Pairs each input name with its state, in XML order.
            return m_lstInName.Select(s => Tuple.Create(s, ReadDIO(s) == 1)).ToArray();
        }

        public string[] GetAllPortOutName()
        {
            return m_lstOutName.ToArray();
        }
    }
}
