using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Settings read from the XML configuration file:
/// &lt;Settings&gt;&lt;Group Name="General"&gt;&lt;Setting Key="EncoderTicksPerRev" Value="4000"/&gt;&lt;/Group&gt;...&lt;/Settings&gt;
/// </summary>
namespace BytewiseSetting
{
    /// <summary>
    /// Groups of key/value strings, each group in file order.
    /// </summary>
    public class SettingsStore
    {
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> m_groups = new Dictionary<string, List<KeyValuePair<string, string>>>();

        public SettingsStore(XElement root)
        {
            foreach (var group in root.Elements("Group"))
            {
                m_groups[(string)group.Attribute("Name")] = group.Elements("Setting")
                    .Select(s => new KeyValuePair<string, string>((string)s.Attribute("Key"), (string)s.Attribute("Value"))).ToList();
            }
        }

        /// <summary>
        /// The value of the key, or the default where the group or key is missing; with add_if_missing
        /// the default is added so that later reads see it.
        /// </summary>
        public string GetString(string group, string key, string default_value, bool add_if_missing)
        {
            lock (m_groups)
            {
                List<KeyValuePair<string, string>> entries;
                if (m_groups.TryGetValue(group, out entries))
                {
                    foreach (var entry in entries)
                    {
                        if (entry.Key == key)
                        {
                            return entry.Value;
                        }
                    }
                }
                if (add_if_missing)
                {
                    if (entries == null)
                    {
                        entries = m_groups[group] = new List<KeyValuePair<string, string>>();
                    }
                    entries.Add(new KeyValuePair<string, string>(key, default_value));
                }
                return default_value;
            }
        }

        public int GetInt(string group, string key, int default_value, bool add_if_missing)
        {
            return int.Parse(GetString(group, key, default_value.ToString(CultureInfo.InvariantCulture), add_if_missing), CultureInfo.InvariantCulture);
        }

        public double GetDouble(string group, string key, double default_value, bool add_if_missing)
        {
            return double.Parse(GetString(group, key, default_value.ToString("R", CultureInfo.InvariantCulture), add_if_missing), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The group's key/value pairs in file order, or null where there is no such group.
        /// </summary>
        public List<KeyValuePair<string, string>> GetGroupSettings(string group)
        {
            lock (m_groups)
            {
                List<KeyValuePair<string, string>> entries;
                return m_groups.TryGetValue(group, out entries) ? new List<KeyValuePair<string, string>>(entries) : null;
            }
        }
    }

    /// <summary>
    /// The settings every sensor and the SensorManager take; the general values come from the General group.
    /// </summary>
    public class BytewiseSettingsTemplateImp
    {
        public SettingsStore m_settings;

        public BytewiseSettingsTemplateImp(string path)
        {
            m_settings = new SettingsStore(XDocument.Load(path).Root);
        }

        public int EncoderTicksPerRev { get { return m_settings.GetInt("General", "EncoderTicksPerRev", 4000, false); } }
        public int EncoderDivisor { get { return m_settings.GetInt("General", "EncoderDivisor", 4, false); } }
        public int ScanTimeOut { get { return m_settings.GetInt("General", "ScanTimeOut", 10000, false); } }
        public int ScanBuffers { get { return m_settings.GetInt("General", "ScanBuffers", 200, false); } }
        /// <summary>
        /// Milliseconds; -1 turns the connection watchdog off.
        /// </summary>
        public int SensorDisconnectTimeout { get { return m_settings.GetInt("General", "SensorDisconnectTimeout", -1, false); } }
        public bool SimulateData { get { return bool.Parse(m_settings.GetString("General", "SimulateData", "false", false)); } }
        public bool SL4 { get { return bool.Parse(m_settings.GetString("General", "SL4", "false", false)); } }
        public bool ShowDebugConsole { get { return bool.Parse(m_settings.GetString("General", "ShowDebugConsole", "false", false)); } }
        public int SidewallMode { get { return m_settings.GetInt("General", "SidewallMode", 0, false); } }
        public int TreadMode { get { return m_settings.GetInt("General", "TreadMode", 0, false); } }
    }
}
