using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SPIWPFLib
{
    /// <summary>
    /// Named string settings of one program for the current user, kept in
    /// ApplicationData\&lt;program&gt;\&lt;program&gt;.settings as name=value lines.
    /// </summary>
    public class ModuleSettings
    {
        private readonly string m_FileName;
        private readonly Dictionary<string, string> m_Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ModuleSettings()
        {
            string lModule = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name;
            m_FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), lModule, lModule + ".settings");
            if (!File.Exists(m_FileName))
                return;
            foreach (string lLine in File.ReadAllLines(m_FileName))
            {
                int lPos = lLine.IndexOf('=');
                if (lPos > 0)
                    m_Settings[lLine.Substring(0, lPos)] = lLine.Substring(lPos + 1);
            }
        }

        /// <summary>The saved value of a setting, or null when it was never saved.</summary>
        public string GetSetting(string Name)
        {
            return m_Settings.TryGetValue(Name, out string lValue) ? lValue : null;
        }

        /// <summary>Saves a setting's value at once.</summary>
        public void SaveSetting(string Name, string Value)
        {
            m_Settings[Name] = (Value ?? "").Replace("\r", "").Replace("\n", "");
            Directory.CreateDirectory(Path.GetDirectoryName(m_FileName));
            List<string> lLines = new List<string>();
            foreach (KeyValuePair<string, string> lPair in m_Settings)
                lLines.Add(lPair.Key + "=" + lPair.Value);
            File.WriteAllLines(m_FileName, lLines);
        }
    }
}
