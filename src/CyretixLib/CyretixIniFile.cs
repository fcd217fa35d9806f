/*
 * Reads and writes INI values with no cache. Every getter re-reads the whole file, and every write
 * reads it, edits the line list in memory and rewrites the file. CreateFile must run first,
 * because it sets the path that every other member uses. Section and key lookups are
 * case-insensitive, and lines above the first section header are never matched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CyretixLib
{
    /// <summary>
    /// INI 文件读写：[节] 与 键=值，写入立即存盘
    /// </summary>
    public class CyretixIniFile
    {
        private string m_sFile;

        /// <summary>打开INI文件，不存在则创建</summary>
        public void CreateFile(string sFile)
        {
            m_sFile = sFile;
            // The path is made full first, so a bare file name still yields a directory.
            // CreateDirectory does nothing if the directory already exists, and an existing file
            // is left unchanged.
            string sDir = Path.GetDirectoryName(Path.GetFullPath(sFile));
            Directory.CreateDirectory(sDir);
            if (!File.Exists(sFile))
                File.WriteAllText(sFile, "", Encoding.UTF8);
        }

        private List<string> ReadLines()
        {
            return File.Exists(m_sFile) ? new List<string>(File.ReadAllLines(m_sFile, Encoding.UTF8)) : new List<string>();
        }

        private static bool IsSection(string sLine, out string sName)
        {
            sName = null;
            string s = sLine.Trim();
            // A line counts as a header only if, after trimming, it starts with '[' and ends with
            // ']'. The name between the brackets is then trimmed, so "[ Stage ]" matches "stage".
            if (s.Length < 2 || s[0] != '[' || s[s.Length - 1] != ']') return false;
            sName = s.Substring(1, s.Length - 2).Trim();
            return true;
        }

        /// <summary>找到节中键所在行号；未找到返回-1，iSectionEnd 为节的末行之后（节不存在时为-1）</summary>
        private static int Find(List<string> lines, string sSection, string sKey, out int iSectionEnd)
        {
            iSectionEnd = -1;
            bool bIn = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string sName;
                if (IsSection(lines[i], out sName))
                {
                    // Each header switches bIn on or off, so a section name that appears twice is
                    // searched in both places. iSectionEnd ends up after the last such block.
                    bIn = string.Equals(sName, sSection, StringComparison.OrdinalIgnoreCase);
                    if (bIn) iSectionEnd = i + 1;
                    continue;
                }
                if (!bIn) continue;
                // Blank lines do not move iSectionEnd, so keys inserted later go after the last
                // non-blank line. For ["[A]","x=1","","[B]"] and section A, iSectionEnd is 2, so
                // y=2 is inserted before the blank line.
                if (lines[i].Trim().Length > 0) iSectionEnd = i + 1;
                int iEq = lines[i].IndexOf('=');
                // iEq > 0 skips lines that start with '='. The first matching key wins, and a
                // duplicate key further down is never read or written.
                if (iEq > 0 && string.Equals(lines[i].Substring(0, iEq).Trim(), sKey, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public string GetString(string sSection, string sKey, string sDefault)
        {
            List<string> lines = ReadLines();
            int iEnd;
            int i = Find(lines, sSection, sKey, out iEnd);
            if (i < 0) return sDefault;
            // The value is everything after the first '=', trimmed, so "k = a=b" returns "a=b". A
            // missing key returns sDefault unchanged, which may be null.
            return lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        public int GetInt(string sSection, string sKey, int iDefault)
        {
            int iValue;
            // Parsing uses the invariant culture, so text such as "1,5" or " 12x" fails and falls
            // back to iDefault.
            return int.TryParse(GetString(sSection, sKey, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out iValue) ? iValue : iDefault;
        }

        public double GetDouble(string sSection, string sKey, double dDefault)
        {
            double dValue;
            return double.TryParse(GetString(sSection, sKey, null), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue) ? dValue : dDefault;
        }

        public bool GetBool(string sSection, string sKey, bool bDefault)
        {
            string s = GetString(sSection, sKey, null);
            if (s == null) return bDefault;
            bool bValue;
            if (bool.TryParse(s, out bValue)) return bValue;
            int iValue;
            // bool.TryParse accepts "true" or "false" in any letter case. Failing that, any
            // integer counts, with nonzero as true, so "2" reads as true and "0" as false, while
            // "yes" returns bDefault.
            return int.TryParse(s, out iValue) ? iValue != 0 : bDefault;
        }

        private void WriteString(string sSection, string sKey, string sValue)
        {
            List<string> lines = ReadLines();
            int iEnd;
            int i = Find(lines, sSection, sKey, out iEnd);
            string sLine = sKey + "=" + sValue;
            // An existing line is replaced whole, so its key spelling changes to sKey. A missing
            // key goes at the end of its section; a missing section is appended, with its header,
            // at the end of the file.
            if (i >= 0) lines[i] = sLine;
            else if (iEnd >= 0) lines.Insert(iEnd, sLine);
            else
            {
                lines.Add("[" + sSection + "]");
                lines.Add(sLine);
            }
            File.WriteAllLines(m_sFile, lines.ToArray(), Encoding.UTF8);
        }

        public void WriteInt(string sSection, string sKey, int iValue)
        {
            WriteString(sSection, sKey, iValue.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteDouble(string sSection, string sKey, double dValue)
        {
            // The "R" round-trip format writes enough digits for GetDouble to read back exactly
            // the same value.
            WriteString(sSection, sKey, dValue.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
