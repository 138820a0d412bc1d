using System;
using BytewiseSetting;
using ScanDataLib;

namespace TeldeRa
{
    /// <summary>
    /// Creates the sensors: simulated ones replaying the shared scan result when SimulateData is set,
    /// otherwise T with the constructor BytewiseSensor and UnregisteredSensor share.
    /// </summary>
    public class SensorFactory<T> : ISensorFactory where T : ISensor
    {
        private BytewiseSettingsTemplateImp m_settings;
        private ScanResult m_result;
        private int m_profiles_per_block;

        public SensorFactory(BytewiseSettingsTemplateImp settings, ScanResult result, int profiles_per_block)
        {
            m_settings = settings;
            m_result = result;
            m_profiles_per_block = profiles_per_block;
        }

        public ISensor GetSensor(string ip_address, ISensorPosition position, int index)
        {
            if (m_settings.SimulateData)
            {
                return new DummySensor(ip_address, m_settings, m_result, index);
            }
            return (T)Activator.CreateInstance(typeof(T), ip_address, m_settings, position, m_profiles_per_block, index);
        }
    }
}
