/// <summary>
/// Contains Attributes of the Sensor such as the Sensor Name, the typr of sensor, sesnor location, if the sensor is used for real time or not.
/// </summary>
namespace TeldeRa
{
    public static class SensorAttributes
    {
        /// <summary>
        /// Sensor types, Y are yaw.
        /// </summary>
        public enum SensorType
        { 
            NONE = -1,
            Y1,
            Y2,
            Y3,
        }
        /// <summary>
        /// Enum mapping for the sensor positions.
        /// </summary>
        public enum SensorLocationIndex 
        {
            NONE = -1,
            /// <summary>
            /// These values are used as indexes into the sensor and encoder arrays, so they must
            /// stay 0 to 2.
            /// </summary>
            Bottom = 0,
            Top = 1,
            Radial = 2      
        }
    }
}
