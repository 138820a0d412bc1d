/*
 * Drives one high-speed profile sensor. Init configures the device, allocates num_buffers XY
 * buffers, loads a registration matrix from a text file, starts the processing thread and hands
 * every buffer to the sensor before Run. DataCallback receives each filled block and, when
 * SendNextProfile is set, forwards the block's last profile through NewProfile. While a scan is
 * active it keeps the block in m_scan_buffers until an encoder end condition, a full buffer set or
 * a static encoder sets ScanComplete; otherwise it hands the block straight back. StartScan wakes
 * ProcessingThread through ScanEvent, which waits on ScanComplete with a timeout and then either
 * reports an error or resamples the kept profiles into a track-by-profile ScanData for ScanDone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using BytewiseSetting;
using ManagedCalibration;
using ScanDataLib;
using Util;

namespace TeldeRa
{
    /// <summary>
    /// Implements ISensor over a HighSpeedSensorManaged device. DataCallback and ProcessingThread
    /// share the fields below and hand work to each other through ScanEvent, ScanComplete and the
    /// scan flags.
    /// </summary>
    public class BytewiseSensor : ISensor
    {
        #region Members

        protected SensorAttributes.SensorLocationIndex m_sensor_index = SensorAttributes.SensorLocationIndex.NONE;
        protected volatile bool m_continue_processing = true;
        /// <summary>
        /// Number of profiles the sensor returns in each buffer, passed to SetProfilesReturned in
        /// Init, and the scale factor in both ratios computed by DataCallback.
        /// </summary>
        protected int m_profiles_per_block = 10;
        /// <summary>
        /// SL4 end position: the first kept buffer's first position plus m_scan_length.
        /// </summary>
        protected int m_end_encoder;
        /// <summary>
        /// Position of the last row of the newest block; in a non-SL4 scan it is multiplied by
        /// m_scan_direction before being compared.
        /// </summary>
        protected int m_current_tire_encoder_count;
        /// <summary>
        /// Number of wraps seen in a non-SL4 scan, counted each time the direction-normalised count
        /// falls below the previous one.
        /// </summary>
        protected int m_encoder_reset_count;
        /// <summary>
        /// Start position of a non-SL4 scan, mapped into the direction frame; after one wrap the
        /// scan ends once the count passes it again.
        /// </summary>
        protected int m_end_tire_encoder;
        /// <summary>
        /// Milliseconds ProcessingThread waits on ScanComplete before reporting a timeout.
        /// </summary>
        protected int m_scan_timeout;

        /// <summary>
        /// Set by StartScan; only the SL4 path reads it.
        /// </summary>
        private int m_scan_length; //How many encoder ticks the scan lasts for
        /// <summary>
        /// Number of x tracks in the resampled grid, read from the location's settings section with
        /// a default of 200.
        /// </summary>
        protected int m_num_tracks;
        /// <summary>
        /// Lower edge of the sensor x window before transformation; together with m_max_location it
        /// sets the track range.
        /// </summary>
        protected int m_min_location;
        protected int m_max_location;
        /// <summary>
        /// Each profile's encoder position is divided by this before it goes into the values handed
        /// to ScanDone.
        /// </summary>
        protected int m_encoder_divisor;
        protected double m_track_spacing;

        private ISensorPosition m_encoder_sensor_pos;
        private Util.Util.IEventManager m_event_manager;

        /// <summary>
        /// Number of buffers allocated in Init; a scan that keeps this many is stopped as an
        /// overrun.
        /// </summary>
        protected int m_num_buffers;
        /// <summary>
        /// Set by Cancel and cleared by StartScan; after a successful scan it decides whether only
        /// the scan's own buffers go back to the sensor.
        /// </summary>
        public bool m_cancelled = false;
        /// <summary>
        /// Owns every buffer allocated in Init; Deinit frees them through FreeXYBufferCallback.
        /// </summary>
        protected List<HighSpeedXYBufferManagedCallback> m_xy_buffers = new List<HighSpeedXYBufferManagedCallback>();
        protected HighSpeedSensorManaged m_sensor;
        protected FastCameraCalibrationManaged m_fast_6;
        protected FOV m_fov;
        protected HighSpeedXYBufferManagedCallback[] m_xy_buffer_queue;
        /// <summary>
        /// Set by ProcessingThread when a scan starts; while it is true DataCallback keeps incoming
        /// buffers instead of handing them back.
        /// </summary>
        public bool m_scan_active;
        /// <summary>
        /// Time of the last DataCallback, returned by GetProfileTimeStamp.
        /// </summary>
        public DateTime m_time_stamp = DateTime.Now;

        protected BytewiseSettingsTemplateImp m_settings;
        protected Thread m_processing_thread;
        /// <summary>
        /// Cleared by Deinit to end the ProcessingThread loop.
        /// </summary>
        public bool NotClosing = true;
        /// <summary>
        /// Running total of profiles received, increased by m_profiles_per_block per block.
        /// </summary>
        protected int m_profile_number = 0;

        /// <summary>
        /// Previous direction-normalised count within a non-SL4 scan, used to detect wraps.
        /// </summary>
        protected int m_last_tire_encoder_count;
        /// <summary>
        /// Sign chosen from the first block of a non-SL4 scan; multiplying positions by it makes
        /// the scan count upward.
        /// </summary>
        protected int m_scan_direction = 1;
        protected int[] m_sensor_scan_indeces;
        /// <summary>
        /// Set when the first block of a non-SL4 scan shows no encoder movement; ProcessingThread
        /// reports it as a static-encoder error.
        /// </summary>
        protected bool m_static_encoder = false;
        /// <summary>
        /// Set when a scan fills all m_num_buffers; reported as BUFFERS_EXCEEDED and cleared by
        /// StartScan.
        /// </summary>
        protected bool m_buffers_exceeded = false;
        /// <summary>
        /// Loaded from Registration_&lt;location&gt;.txt in Init and stays Identity if that read
        /// fails.
        /// </summary>
        protected Matrix m_registration = Matrix.Identity;
        /// <summary>
        /// Set by StartScan to begin a scan and by Deinit to let the thread exit.
        /// </summary>
        protected AutoResetEvent ScanEvent;
        /// <summary>
        /// Set by DataCallback when a scan ends or fails, and by Cancel.
        /// </summary>
        protected AutoResetEvent ScanComplete;
        /// <summary>
        /// Multiplied by 1,000,000 before it is sent to the sensor; the default 0.0008 becomes 800.
        /// </summary>
        protected double m_exposure_time;
        protected string m_ip;
        /// <summary>
        /// Nonzero requests one live profile; DataCallback swaps it back to 0, so each request
        /// yields at most one NewProfile call.
        /// </summary>
        protected int m_send_profile;
        protected int m_encoder_ticks_per_rev;
        /// <summary>
        /// Absolute position of the previous block's last row, used for the per-block step in
        /// DataCallback.
        /// </summary>
        protected int m_last_tire_encoder;
        /// <summary>
        /// Blocks kept for the current scan in arrival order; resampled in that order and cleared
        /// after every scan.
        /// </summary>
        protected List<HighSpeedXYBufferManagedCallback> m_scan_buffers = new List<HighSpeedXYBufferManagedCallback>();

        /// <summary>
        /// Enum name of the location, used in the registration file name and in error messages.
        /// </summary>
        private string m_sensor_location;


        /// <summary>
        /// m_registration followed by the motor encoder offset; rebuilt only by
        /// UpdateRegistrationAfterMovement.
        /// </summary>
        private Matrix m_registration_motors = Matrix.Identity;


        #endregion

        #region Public Methods

        /// <summary>
        /// Reads per-location values from the "&lt;Location&gt;_Sensor_Settings" section using the
        /// defaults shown and registers DataCallback with the device. The processing thread is
        /// created here but only started in Init.
        /// </summary>
        public BytewiseSensor(string ipaddress,
            BytewiseSettingsTemplateImp settings,
            ISensorPosition encoder_position,
            int profile_per_block,
            int sensor_index)
        {
            m_settings = settings;
            m_sensor = new HighSpeedSensorManaged(ipaddress, DataCallback);
            m_sensor_index = (SensorAttributes.SensorLocationIndex)sensor_index;

            m_processing_thread = new Thread(ProcessingThread);

            m_encoder_sensor_pos = encoder_position;
            m_ip = ipaddress;
            string device = Enum.GetName(typeof(SensorAttributes.SensorLocationIndex), m_sensor_index);
            m_sensor_location = device;
            m_profiles_per_block = profile_per_block;
            m_encoder_ticks_per_rev = m_settings.EncoderTicksPerRev;
            m_scan_timeout = m_settings.ScanTimeOut;
            m_num_tracks = m_settings.m_settings.GetInt(device + "_Sensor_Settings", "NumOfTracks", 200, true);
            m_encoder_divisor = m_settings.EncoderDivisor;
            m_exposure_time = m_settings.m_settings.GetDouble(device + "_Sensor_Settings", "ExposureTime", 0.0008, true);
            m_min_location = m_settings.m_settings.GetInt(device + "_Sensor_Settings", "MinXLocation", -90000, true);
            m_max_location = m_settings.m_settings.GetInt(device + "_Sensor_Settings", "MaxXLocation", 90000, true);
            // The defaults give 180000 / 199 = 904.52.
            m_track_spacing = (double)(m_max_location - m_min_location) / (m_num_tracks - 1);
            ScanEvent = new AutoResetEvent(false);
            ScanComplete = new AutoResetEvent(false);
            m_event_manager = Util.Util.EventManagerFactory.GetEventManager();
        }

        /// <summary>
        /// Builds the field of view from the sensor calibration. Top sensors first get
        /// MakePositive. The x range is taken at min_y and at the y returned by CalcY(4088, 0),
        /// which gives four corner points.
        /// </summary>
        private void CalculateFOV()
        {
            m_fast_6 = m_sensor.GetCalibration();

            if (m_sensor_index == SensorAttributes.SensorLocationIndex.Top)
            {
                m_fast_6.MakePositive();
            }

            int min_y, max_y;
            m_fast_6.GetYRange(out min_y, out max_y);
            if (max_y < 0)
            {
                max_y = -max_y;
            }

            double temp_max_y = m_fast_6.CalcY(4088, 0);

            int temp_x1_low, temp_x1_high;
            m_fast_6.GetXRangeAtY(min_y, out temp_x1_low, out temp_x1_high);

            int temp_x2_low, temp_x2_high;
            m_fast_6.GetXRangeAtY((int)temp_max_y, out temp_x2_low, out temp_x2_high);

            // Two corners lie at min_y and two at temp_max_y; OrderPoints decides which pair is
            // top and which is bottom.
            m_fov = OrderPoints(new Point(temp_x1_low, min_y), new Point(temp_x1_high, min_y), new Point(temp_x2_low, temp_max_y), new Point(temp_x2_high, temp_max_y));
        }

        /// <summary>
        /// Sorts by Y descending, so the two points with the larger Y become Top and each pair is
        /// then ordered by X. For example, (1,5), (3,5), (0,10) and (4,10) give TopLeft (0,10),
        /// TopRight (4,10), BottomLeft (1,5) and BottomRight (3,5). Equal Y values keep their
        /// argument order because LINQ ordering is stable.
        /// </summary>
        public FOV OrderPoints(Point p1, Point p2, Point p3, Point p4)
        {
            Point[] pts = new[] { p1, p2, p3, p4 }.OrderByDescending(x => x.Y).ToArray();

            Point[] Top = new[] { pts[0], pts[1] };
            Point[] Bottom = new[] { pts[2], pts[3] };

            Point[] TopOrderedOnX = Top.OrderBy(x => x.X).ToArray();
            Point[] BottomOrderedOnX = Bottom.OrderBy(x => x.X).ToArray();

            return new FOV() { BottomLeft = BottomOrderedOnX[0], BottomRight = BottomOrderedOnX[1], TopLeft = TopOrderedOnX[0], TopRight = TopOrderedOnX[1] };
        }

        /// <summary>
        /// Queries the calibration again on every call; nothing is cached between calls.
        /// </summary>
        public FOV GetFOV()
        {
            CalculateFOV();
            return m_fov;
        }
        #endregion

        #region Interface Implementation
        public DateTime GetProfileTimeStamp()
        {
            return m_time_stamp;
        }

        public int SendNextProfile
        {
            get
            {

                return m_send_profile;
            }
            set
            {
                m_send_profile = value;
            }
        }

        public ScanCompleteCallback ScanDone { get; set; }
        public NewProfileDelegate NewProfile { get; set; }
        public int NewProfileIndexArg { get; set; }


        /// <summary>
        /// Setting this does not change RegistrationMotorMatrix until
        /// UpdateRegistrationAfterMovement runs again.
        /// </summary>
        public Matrix Registration
        {
            get
            {
                return m_registration;
            }

            set
            {
                m_registration = value;
            }
        }


        public Matrix RegistrationMotorMatrix
        {
            get
            {
                return m_registration_motors;
            }

        }

        /// <summary>
        /// In WPF's row-vector convention, the product applies the registration first and then the
        /// encoder translation. With Identity registration and encoders at x 100 and y 50, the
        /// point (0,0) maps to (100,50).
        /// </summary>
        public void UpdateRegistrationAfterMovement()
        {
            double y_encoder = m_encoder_sensor_pos.GetYEncoderPosition();
            double x_encoder = m_encoder_sensor_pos.GetXEncoderPosition();

            Matrix offset_matrix = Matrix.Identity;
            offset_matrix.OffsetX = x_encoder;
            offset_matrix.OffsetY = y_encoder;

            m_registration_motors = m_registration * offset_matrix;
        }

        public int SerialNumber { get; set; }

        public SensorAttributes.SensorLocationIndex GetSensorLocationIndex { get { return m_sensor_index; } }

        public DataCollectonCompleteCallback DataCollectionDone { get; set; }

        public ErrorScanning ScanningError { get; set; }

        /// <summary>
        /// Stores the value and pushes it to the sensor at once, scaled by 1,000,000; 0.0008
        /// becomes 800.
        /// </summary>
        public void SetExposureTime(double time)
        {
            m_exposure_time = time;
            m_sensor.SetITimeImmediate((int)(time * 1000000));
        }

        public double GetExposureTime()
        {
            return m_exposure_time;
        }

        public string GetIP()
        {
            return m_ip;
        }

        /// <summary>
        /// Runs for each filled block the sensor delivers. It computes speed ratios, may publish a
        /// live profile and, during a scan, decides whether the scan has ended. Every block is
        /// either kept for the scan or handed straight back to the sensor.
        /// </summary>
        public virtual unsafe void DataCallback(HighSpeedXYBufferManagedCallback buffer, HighSpeedSensorManaged sensor)
        {
            // The last row holds the block's most recent position and the profile sent through
            // NewProfile.
            int last_row = buffer.rows() - 1;

            m_current_tire_encoder_count = buffer.position()[last_row];

            int abs_encoder = Math.Abs(m_current_tire_encoder_count);

            // A negative step is taken as a wrap. With 10000 ticks per revolution, a previous
            // value of 9900 and a current value of 100, the step is -9800, which becomes 10000 -
            // 9800 = 200.
            int encoder_diff = abs_encoder - m_last_tire_encoder;
            if (encoder_diff < 0)
            {
                encoder_diff = m_settings.EncoderTicksPerRev - Math.Abs(encoder_diff);
            }

            m_last_tire_encoder = abs_encoder;

            // Exposure per block divided by the fraction of a revolution covered. With 0.0008 × 10
            // = 0.008 and a step of 200 out of 10000 (0.02), the result is 0.4. A zero step
            // divides by zero and gives infinity.
            double profile_ratio = m_exposure_time * m_profiles_per_block / ((double)encoder_diff / m_encoder_ticks_per_rev);

            // Integer division inside: a step below the encoder divisor makes the divisor zero and
            // the ratio infinity.
            double tick_ratio = (double)m_profiles_per_block / (encoder_diff / m_encoder_divisor);



            // Reads and clears the request in one atomic step, so a request set from another
            // thread is never lost or served twice.
            if (Interlocked.Exchange(ref m_send_profile, 0) != 0)
            {

                NewProfile(buffer.x(last_row), buffer.y(last_row), buffer.columns()[last_row], buffer.position()[last_row], RegistrationMotorMatrix, (int)GetSensorLocationIndex, tick_ratio, profile_ratio);
            }
            m_time_stamp = DateTime.Now;
            m_profile_number += m_profiles_per_block;

            // The scan-end checks run only while a scan is armed; otherwise the block goes back to
            // the sensor below.
            if (m_scan_active)
            {
                // SL4 mode ends at a fixed tick distance from the first kept block and does no
                // direction or wrap handling.
                if (m_settings.SL4)
                {
                    if (m_scan_buffers.Count == 0)
                    {
                        // *buffer.position() is the first profile's position. A first position of
                        // 1000 with a scan length of 5000 gives an end of 6000, and the scan stops
                        // on the first block whose last row exceeds 6000.
                        m_end_encoder = *buffer.position() + m_scan_length;
                    }
                    m_scan_buffers.Add(buffer);
                    // The overrun check comes before the end check, so a block that both fills the
                    // set and passes the end is reported as an overrun.
                    if (m_scan_buffers.Count == m_num_buffers)
                    {
                        m_scan_active = false;
                        m_buffers_exceeded = true;
                        m_sensor.CancelXYBuffers();
                        ScanComplete.Set();
                        return;
                    }
                    if (m_current_tire_encoder_count > m_end_encoder)
                    {
                        m_scan_active = false;
                        ScanComplete.Set();

                    }
                }
                else
                {
                    // Cleared on every block; only the first block of a scan can set it.
                    m_static_encoder = false;
                    if (m_scan_buffers.Count == 0)
                    {
                        // If the last row still has the first row's position, the encoder did not
                        // move during the block, so the scan is abandoned as static.
                        if (m_current_tire_encoder_count == (*buffer.position()))
                        {
                            m_scan_active = false;
                            m_static_encoder = true;
                            m_sensor.CancelXYBuffers();
                            ScanComplete.Set();
                            return;
                        }

                        m_end_tire_encoder = *buffer.position();
                        m_encoder_reset_count = 0;
                        // A jump of more than half a revolution inside the first block is read as
                        // a wrap, and the sign of the current count is used. With 10000 ticks, a
                        // start of 9950 and a last value of 50, |50 - 9950| = 9900 > 5000, so the
                        // direction is +1.
                        if (Math.Abs(m_current_tire_encoder_count - m_end_tire_encoder) > (m_encoder_ticks_per_rev / 2))
                        { m_scan_direction = Math.Sign(m_current_tire_encoder_count); }
                        else { m_scan_direction = Math.Sign(m_current_tire_encoder_count - m_end_tire_encoder); }

                        // Maps the start into the direction frame. Going backward from a positive
                        // start of 3000 with 10000 ticks gives 7000; any other case is multiplied
                        // by the sign.
                        if (m_scan_direction < 0 && m_end_tire_encoder > 0)
                        {
                            m_end_tire_encoder = m_encoder_ticks_per_rev - m_end_tire_encoder;
                        }
                        else
                        {
                            m_end_tire_encoder = m_end_tire_encoder * m_scan_direction;
                        }

                        m_last_tire_encoder_count = m_end_tire_encoder;

                    }

                    // In the direction frame a scan always counts upward, so a drop can only mean
                    // a wrap.
                    m_current_tire_encoder_count = m_current_tire_encoder_count * m_scan_direction;
                    m_scan_buffers.Add(buffer);
                    if (m_scan_buffers.Count == m_num_buffers)
                    {
                        m_scan_active = false;
                        m_buffers_exceeded = true;
                        m_sensor.CancelXYBuffers();
                        ScanComplete.Set();
                        return;
                    }
                    if (m_current_tire_encoder_count < m_last_tire_encoder_count) { m_encoder_reset_count++; }
                    if (m_encoder_reset_count > 0)
                    {
                        // The scan ends after one wrap once the count passes the start again,
                        // which is one full turn, or when a second wrap is seen.
                        if ((m_current_tire_encoder_count > (m_end_tire_encoder)) || (m_encoder_reset_count > 1))
                        {
                            m_scan_active = false;
                            m_sensor.CancelXYBuffers();
                            ScanComplete.Set();
                        }
                    }
                }
                m_last_tire_encoder_count = m_current_tire_encoder_count;

            }

            else
            {               
                // Outside a scan every block goes straight back, so the sensor keeps streaming and
                // live profiles keep arriving.
                sensor.AddXYBufferCallback(buffer);
            }
        }


        /// <summary>
        /// Runs one scan per ScanEvent: it arms DataCallback, waits for ScanComplete and then
        /// either reports a failure or resamples the kept blocks into a ScanData. In both cases it
        /// hands buffers back before waiting again.
        /// </summary>
        public virtual unsafe void ProcessingThread()
        {
            while (NotClosing)
            {
                // Woken by StartScan, or by Deinit after NotClosing has been cleared.
                ScanEvent.WaitOne(Timeout.Infinite);
                if (!NotClosing)
                {
                    return;
                }
                m_scan_active = true;
                // Cancel also sets ScanComplete, so a cancelled scan counts as a success and is
                // resampled from whatever blocks were kept.
                bool result_ok = ScanComplete.WaitOne(m_scan_timeout);
                // On failure DataCollectionDone gets false. One error is reported, checked in this
                // order: timeout first, then static encoder, then overrun.
                if (!result_ok || m_static_encoder || m_buffers_exceeded)
                {
                    DataCollectionDone(false);
                    m_scan_active = false;
                    string error = string.Empty;
                    if (!result_ok)
                    {
                        error = Enum.GetName(typeof(SensorAttributes.SensorLocationIndex), m_sensor_index) + " sensor scan timed out!";
                        Logger.Log.LogMessage(error, DateTime.Now);
                        ScanningError?.Invoke((int)m_sensor_index, ErrorCodes.SCAN_TIMED_OUT);
                        m_event_manager.AddEvent(Util.Util.EventCategory.ERROR, Util.Util.StatusCode.SENSOR_TIMEOUT_ERROR, error, true);
                    }
                    else if (m_static_encoder)
                    {
                        error = "Static encoder reading from " + Enum.GetName(typeof(SensorAttributes.SensorLocationIndex), m_sensor_index) + " sensor.";
                        Logger.Log.LogMessage(error, DateTime.Now);
                        ScanningError?.Invoke((int)m_sensor_index, ErrorCodes.STATIC_ENCODER);
                        m_event_manager.AddEvent(Util.Util.EventCategory.ERROR, Util.Util.StatusCode.SENSOR_STATIC_ENCODER, error, true);
                    }
                    else if (m_buffers_exceeded)
                    {
                        error = "Exceeded number of scan buffers from " + Enum.GetName(typeof(SensorAttributes.SensorLocationIndex), m_sensor_index) + " sensor.";
                        Logger.Log.LogMessage(error, DateTime.Now);
                        ScanningError?.Invoke((int)m_sensor_index, ErrorCodes.BUFFERS_EXCEEDED);
                        m_event_manager.AddEvent(Util.Util.EventCategory.ERROR, Util.Util.StatusCode.SENSOR_SCAN_BUFFER_EXCEEDED, error, true);
                    }

                    // Short pause before returning buffers to the driver after it was told to
                    // cancel them. A static encoder or an overrun cancelled the driver's queue, so
                    // every allocated buffer goes back; after a timeout the driver still holds those
                    // this scan did not take.
                    Thread.Sleep(100);

                    foreach (var buffer in result_ok ? m_xy_buffers : m_scan_buffers)
                    {
                        m_sensor.AddXYBufferCallback(buffer);
                    }
                    m_scan_buffers.Clear();

                    continue;
                }


                // Collection is reported as finished before the resampling work starts.
                DataCollectionDone(result_ok);

                // Total profile count across the kept blocks, which gives the number of grid
                // columns.
                int num_profiles = 0;
                foreach (HighSpeedXYBufferManagedCallback buffer in m_scan_buffers)
                {
                    num_profiles += buffer.getProfiles();


                }

                var transform = RegistrationMotorMatrix;
                // For the Radial location, Matrix(0,1,1,0,0,0) swaps x and y after the
                // registration.
                if (m_sensor_index == SensorAttributes.SensorLocationIndex.Radial)
                {
                    Matrix swap = new Matrix(0, 1, 1, 0, 0, 0);
                    transform = transform * swap;

                }

                // Transforms both ends of the x window at y = 0 and takes the min and max, because
                // the transform may mirror x. Scale(-1,1), for example, maps -90000..90000 to
                // 90000..-90000, which still gives -90000 and 90000.
                var min_x_transformed = Math.Min(transform.Transform(new Point(m_min_location, 0)).X,
                    transform.Transform(new Point(m_max_location, 0)).X);
                var max_x_transformed = Math.Max(transform.Transform(new Point(m_min_location, 0)).X,
                    transform.Transform(new Point(m_max_location, 0)).X);

                // Grid of m_num_tracks rows by num_profiles columns, tagged with the serial
                // number, location and transform.
                ScanData scan_data = new ScanData(num_profiles, m_num_tracks, 0, 360.0, min_x_transformed, max_x_transformed, SerialNumber, (int)m_sensor_index, transform);
                float* temp_data = scan_data.GetDataArray();
                List<int> encoder_values = new List<int>();

                //Initializing scan data to a value that can easily be recognized as being invalid.
                for (int i = 0; i < m_num_tracks * num_profiles; i++)
                {
                    temp_data[i] = float.MaxValue;
                }

                // Unmanaged per-track hit counter with 4 bytes per int; it is reset for each
                // profile and freed after the loop.
                int* samples_at_track = (int*)Marshal.AllocHGlobal(4 * m_num_tracks);

                int profile_counter = 0; //This number will eventually be equal to num_profiles
                foreach (HighSpeedXYBufferManagedCallback buffer in m_scan_buffers)
                {
                    int* num_points = buffer.columns();
                    int num_profiles_in_buffer = buffer.getProfiles();

                    for (int i = 0; i < num_profiles_in_buffer; i++)
                    {
                        int* temp_x = buffer.x(i);
                        int* temp_y = buffer.y(i);
                        int temp_num = num_points[i];

                        // Integer division truncates; a position of 12345 with a divisor of 4
                        // stores 3086.
                        encoder_values.Add(buffer.position()[i] / m_encoder_divisor);

                        for (int j2 = 0; j2 < m_num_tracks; j2++)
                        {
                            samples_at_track[j2] = 0;
                        }


                        for (int j = 0; j < temp_num; j++)
                        {
                            double x_trans = (transform.M11 * temp_x[j]) + (transform.M12 * temp_y[j]) + transform.OffsetX;

                            // Track index from the transformed x. With a spacing of 904.52 and a
                            // minimum of -90000, x = 0 gives 90000 / 904.52 = 99.5, which becomes
                            // 99, and the flip below turns it into 100.
                            int track_num = (int)((x_trans - min_x_transformed) / m_track_spacing);


                            // Flips the track order; a point at the minimum maps to the last track.
                            track_num = m_num_tracks - 1 - track_num;
                            // Points outside the track range are dropped.
                            if (track_num < 0 || track_num >= m_num_tracks) { continue; }

                            double y_trans = (transform.M21 * temp_x[j]) + (transform.M22 * temp_y[j]) + transform.OffsetY;
                            // Cells are stored track by track: the index is track × num_profiles +
                            // profile. The first hit replaces the MaxValue marker and later hits
                            // add to it.
                            if (temp_data[(track_num * num_profiles) + (profile_counter)] == float.MaxValue)
                            {
                                temp_data[(track_num * num_profiles) + profile_counter] = (float)y_trans;
                            }
                            else
                            {
                                temp_data[(track_num * num_profiles) + profile_counter] += (float)y_trans;
                            }

                            samples_at_track[track_num]++;


                        }

                        // Turns each track's sum into its mean; tracks with no hit keep
                        // float.MaxValue.
                        for (int j = 0; j < m_num_tracks; j++)
                        {
                            if (samples_at_track[j] != 0) { temp_data[(j * num_profiles) + profile_counter] /= samples_at_track[j]; }
                        }


                        profile_counter++;
                    }
                }

                Marshal.FreeHGlobal((IntPtr)samples_at_track);

                // The encoder array has one entry per profile, in the same column order as the
                // grid.
                ScanDone(scan_data, encoder_values.ToArray());
                // The end of the scan cancelled the driver's queue, so every allocated buffer goes
                // back; after a Cancel or an SL4 scan the driver still holds those this scan did not
                // take, and only the scan's own go back.
                foreach (var buffer in m_cancelled || m_settings.SL4 ? m_scan_buffers : m_xy_buffers)
                {
                    m_sensor.AddXYBufferCallback(buffer);
                }

                // Emptied so the next scan starts counting from its first block.
                m_scan_buffers.Clear();

            }
        }

        /// <summary>
        /// Resets the cancel and overrun flags and wakes the thread. The thread, not this method,
        /// sets m_scan_active, so blocks that arrive before it does are still handed back.
        /// </summary>
        public void StartScan(int encoder_ticks)
        {
            m_cancelled = false;
            m_buffers_exceeded = false;
            m_scan_length = encoder_ticks;
            ScanEvent.Set();
        }

        /// <summary>
        /// Cancels and stops the device first; exceptions from Stop are swallowed. It then frees
        /// every buffer, de-initialises and disconnects. Clearing NotClosing and setting ScanEvent
        /// lets a thread blocked between scans exit, and the join waits at most one second.
        /// </summary>
        public void Deinit()
        {
            if (m_sensor != null)
            {
                m_sensor.CancelFixedBuffersExRange();

                try
                {
                    m_sensor.Stop();
                }
                catch { }

                m_continue_processing = false;
                for (int i = 0; i < m_xy_buffers.Count; i++)
                {
                    m_sensor.FreeXYBufferCallback(m_xy_buffers[i]);
                }

                m_xy_buffers.Clear();
                m_sensor.DeInitSensor();
                m_sensor.Disconnect();
            }
            NotClosing = false;
            ScanEvent.Set();
            if (m_processing_thread.IsAlive)
            {
                m_processing_thread.Join(1000);
            }


        }

        /// <summary>
        /// Acts only during an active scan. The thread then resamples the blocks kept so far and
        /// hands back only those.
        /// </summary>
        public void Cancel()
        {
            if (m_scan_active)
            {
                m_scan_active = false;
                m_cancelled = true;
                ScanComplete.Set();
            }


        }

        /// <summary>
        /// Waits one second before and after stopping the device.
        /// </summary>
        public void StopSensor()
        {
            Thread.Sleep(1000);
            m_sensor.Stop();
            Thread.Sleep(1000);
        }

        public void RestartSensor()
        {
            m_sensor.SetSerialNumber(-1);
            m_sensor.InitSensor();
            m_sensor.Run();
        }

        /// <summary>
        /// The order matters. Device settings are applied before InitSensor, the serial number is
        /// read after it, the thread starts before any buffer is handed over, and every buffer is
        /// handed over before Run. Calling Init twice makes Thread.Start throw
        /// ThreadStateException.
        /// </summary>
        public virtual void Init(int num_buffers)
        {

            if (m_settings.ShowDebugConsole)
            {
                HighSpeedSensorManaged.ShowDebugConsole();
            }
            m_sensor.SetDataMode((int)HighSpeedXYBufferManagedCallback.DataModeValue.ExtendedRange);

            m_num_buffers = num_buffers;

            m_sensor.SetITime((int)(m_exposure_time * 1000000));
            m_sensor.SetProfilesReturned(m_profiles_per_block);
            m_sensor.SetSerialNumber(-1);
            m_sensor.SetUseIntensity(true);
            m_sensor.SetUseRangels(true);

            // The values 4000 and the flags here are passed to the device unchanged.
            m_sensor.SetResetOnEnable(true);

            m_sensor.SetMaxPacketSize(4000);


            m_xy_buffer_queue = new HighSpeedXYBufferManagedCallback[num_buffers];

            for (int i = 0; i < num_buffers; i++)
            {
                m_xy_buffers.Add(m_sensor.AllocateXYBufferCallback());

            }

            m_continue_processing = true;


            m_sensor.InitSensor();
            // Read only after InitSensor.
            SerialNumber = m_sensor.GetSerialNumber();

            m_processing_thread.Start();
            try
            {
                // Relative path in the working directory; Matrix.Parse expects WPF's six-number
                // matrix text. A failed read is logged, and m_registration keeps its previous
                // value.
                string text = File.ReadAllText("Registration_" + m_sensor_location + ".txt");
                m_registration = Matrix.Parse(text);
            }
            catch (Exception ex)
            {
                Logger.Log.LogError("Error reading " + m_sensor_location + " sensor registration file", ex.StackTrace);
            }
                       


            // Every allocated buffer goes to the sensor before Run, so all of them start
            // available.
            for (int i = 0; i < m_xy_buffers.Count; i++)
            {
                m_sensor.AddXYBufferCallback(m_xy_buffers[i]);

            }
            m_sensor.Run();


        }

        #endregion
    }
}
