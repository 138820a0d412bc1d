/// <summary>
/// ErrorCodes Defined as static constant in this library pertaining to the Sensor Manager objects.
/// </summary>
namespace TeldeRa
{
    public static class ErrorCodes
    {
        public const int SENSOR_BOARD_INIT_FAILED           = 401;
        public const int SENSOR_BOARD_CONNECTION_FAILED     = 402;
        /// <summary>
        /// The string codes are the ones passed to the error callbacks. The integer codes are not
        /// passed to them.
        /// </summary>
        public const string SENSOR_CONNECTION_LOST          = "03";
        public const string SENSOR_INIT_FAILED              = "04";
        public const string SCAN_TIMED_OUT                  = "05";
        public const string SCAN_CANCELLED                  = "06";
        public const string STATIC_ENCODER                  = "08";
        public const int SCAN_FAILED                        = 507;
        public const string BUFFERS_EXCEEDED                = "09";
    }
}
namespace TeldeRa
{
    /// <summary>
    /// Callbacks sent up to the calling class for error occurences.
    /// </summary>
    /// <param name="sensor_index"> Index of sensor posiiton from the enum or the specified sensor </param>
    /// <param name="error_code"> Error occureed, this string refers the error code which will be processed by th ecalling method. </param>
    public delegate void SensorManagerError(int sensor_index, string error_code);
    /// <summary>
    /// Used by a sensor to report errors to SensorManager, which forwards them through
    /// SensorManagerError.
    /// </summary>
    public delegate void ErrorScanning(int sensor_index, string error_code);
}
