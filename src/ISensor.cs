using ScanDataLib;
using System.Windows.Media;

/// <summary>
/// This namespace contains all the Sensor Interface classes and
/// all classes that inherit the ISensor interface class.
/// </summary>
namespace TeldeRa
{
    /// <summary>
    /// Interface Implemented by all the sensors classes that need to be intialized in the non-generic 
    /// context.
    /// </summary>
    public interface ISensor
    {
        /// <summary>
        /// Initializes the sensor object and allocates required resources.
        /// </summary>
        /// <param name="num_buffers">  Number of buffers allocated in the sensor resource allocation. </param>
        void Init(int num_buffers);

        /// <summary>
        /// Gets the sensor location ENUM mapping. For instance 0 -> "BOTTOM", 1 -> "TOP", 2 -> "RADIAL",
        /// </summary>
        SensorAttributes.SensorLocationIndex GetSensorLocationIndex { get; }

        /// <summary>
        /// Deinitializes the sensor and deallocates the buffers.
        /// </summary>
        void Deinit();
        /// <returns> Exposure time (in secods) the sensor used to take the current profiles.</returns>
        double GetExposureTime();

        /// <summary>
        /// Gets the Field of view of the sensor from the sensor calibration.
        /// </summary>
        /// <returns> Struct of four Points in world coordinates, the points are left to right and top to bottom. </returns>
        FOV GetFOV();

        /// <summary>
        /// Gets the IP address of the sensor.
        /// </summary>
        /// <returns> IP address as a string. </returns>
        string GetIP();
        /// <summary>
        /// Get the send next profile as an handle to the sensor for real time mode collection.
        /// </summary>
        int SendNextProfile { get; set; }
        /// <summary>
        /// Get the serial number of the connected sensor.
        /// </summary>
        int SerialNumber { get; }
        /// <summary>
        /// The registration matrix of the Sensor as a whole. Also can be used during the change in the registration matrix.
        /// </summary>
        Matrix Registration { get; set; }
        /// <summary>
        /// Gets the registration matrix for the motor calibration, the values are saved in the settings to be used later over scans.
        /// </summary>
        Matrix RegistrationMotorMatrix { get; }
        /// <summary>
        /// callback to be attached to the sensor object, to get the new profile in real time on the main display.
        /// </summary>
        NewProfileDelegate NewProfile { get; set; }
        /// <summary>
        /// Argument to the new profile callback for the main thread to identify the sensor position by the provided enum.
        /// </summary>
        int NewProfileIndexArg { get; set; }
        /// <summary>
        /// Stop sensor scans, to stop this instance from from taking profiles in walk-around or representation scan.
        /// </summary>
        void StopSensor();
        /// <summary>
        /// Restart the stopped sensor scans, to restart this instance from from taking profiles in walk-around or representation scan.
        /// </summary>
        void RestartSensor();
        /// <summary>
        /// Gets the time stamp for the last profile recieved in the recieve profiles thread.
        /// </summary>
        /// <returns> Timestamp of the sensor recieved in the sensor class, This is recorded after every acquisition block of the sensor.</returns>
        System.DateTime GetProfileTimeStamp();
        /// <summary>
        /// Start thescan in the respected sensor instance, ticks to collect over.
        /// </summary>
        /// <param name="encoder_ticks">  Number of encoder ticks the tire has to rotate. </param>
        void StartScan(int encoder_ticks);
        /// <summary>
        /// Update the sensor exposure time, call back when exposure time is changed in the settings.
        /// </summary>
        /// <param name="time"> Exposure time to set. </param>
        void SetExposureTime(double time);
        /// <summary>
        /// Calback for updating the sensor registration after the registration matrix is set in the sensor class externally.
        /// </summary>
        void UpdateRegistrationAfterMovement();
        /// <summary>
        /// Cancel all the sensor scans and return an incomplete scan data to the caller, which has to be deleted by the caller to
        /// avoid memory leakage.
        /// </summary>
        void Cancel();
        /// <summary>
        /// Scan Done callback invoked when the scan data of the sensor is complete.
        /// </summary>
        ScanCompleteCallback ScanDone { get; set; }
        /// <summary>
        /// Called once per scan with true only when the scan's data was collected without timeout,
        /// cancel, static encoder or buffer overflow.
        /// </summary>
        DataCollectonCompleteCallback DataCollectionDone { get; set; }
        /// <summary>
        /// Reports errors while scanning, as a sensor index and one of the string codes in
        /// ErrorCodes.
        /// </summary>
        ErrorScanning ScanningError { get; set; }

    }

    /// <summary>
    /// A callback, when the new profile splot needs to be updated in the main display for visual representation of the 
    /// scan in recent.
    /// </summary>
    /// <param name="x"> Integer pointer of x values of size 'columns' </param>
    /// <param name="y"> Integer pointer of y values of size 'columns' </param>
    /// <param name="columns"> Number of columns in the the profile pointer <paramref name="x"/> and <paramref name="y"/>.</param>
    /// <param name="encoder"> Encoder position of the profile as the callback is invoked. </param>
    /// <param name="registration"> Registration Matrix as of real time updates </param>
    /// <param name="index"> Sensor Index identifying the sensor position using the provided enum.</param>

    public unsafe delegate void NewProfileDelegate(int* x, int* y, int columns, int encoder, System.Windows.Media.Matrix registration, int index, double profiles_per_encoder, double current_seconds_per_rev);
    /// <summary>
    /// Interface for providing the encoder position when sensor scans are run in test mode.
    /// Gets the value of the X and Y encoders during runflat scans.
    /// </summary>
    public interface ISensorPosition
    {
        /// <summary>
        /// Gets the encoder value of the X or lateral encoders.
        /// </summary>
        /// <returns> X encoder position of the test cart. </returns>
        double GetXEncoderPosition();
        /// <summary>
        /// Gets the encoder value of the Y or radial encoders.
        /// </summary>
        /// <returns> Y encoder position of the test cart. </returns>
        double GetYEncoderPosition();
    }
    /// <summary>
    /// Interface to implement the tire size changes in the Modular Onboard EBeam profiler.
    /// </summary>
    public interface ITireSizeChange
    {
        /// <summary>
        /// Put event in main process
        /// </summary>
        event System.Action<double> SizeChange;
    }
}
