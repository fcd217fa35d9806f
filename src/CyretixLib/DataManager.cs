/*
 * Tells connected image processing agents that one grid cell of a scan has finished. It sends a
 * small JSON message under a fixed command name and then logs it.
 */
using Newtonsoft.Json.Linq;
using NORNERIO.Hardware;

namespace CyretixLib
{
    /// <summary>
    /// 扫描数据分发：一个格子的图像采集完成后通知已连接的图像处理代理（IPU）
    /// </summary>
    public class DataManager
    {
        private static readonly DataManager m_instance = new DataManager();
        public static DataManager Instance { get { return m_instance; } }

        public void SendBlockGroup(int iRunID, int iRow, int iCol)
        {
            JObject json = new JObject();
            json["RunID"] = iRunID;
            json["Row"] = iRow;
            json["Col"] = iCol;
            // For run 1, row 0, column 2, the payload is a JSON object with RunID 1, Row 0 and Col
            // 2. The demo client counts messages by this same command name.
            NetServerOperation.Instance.SendString("SendBlockGroup", json.ToString());
            CyretixLog.Instance.WriteLog(string.Format("SendBlockGroup: RunID{0}-{1}-{2}", iRunID, iRow, iCol));
        }
    }
}
