using System.Collections.Generic;

namespace TeldeRa
{
    /// <summary>
    /// Maps the location names of the SensorLocation settings to the sensor slots.
    /// </summary>
    public static class SensorNumber
    {
        public static readonly Dictionary<string, int> INDEX = new Dictionary<string, int>
        {
            { "BOTTOM", (int)SensorAttributes.SensorLocationIndex.Bottom },
            { "TOP", (int)SensorAttributes.SensorLocationIndex.Top },
            { "RADIAL", (int)SensorAttributes.SensorLocationIndex.Radial },
        };
    }
}
