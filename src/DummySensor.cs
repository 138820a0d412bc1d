/*
 * Stands in for the sensor by replaying a stored ScanResult instead of using hardware. Init
 * repacks this location's stored ScanData into blocks of 100 profiles and starts a timer. The
 * timer's DataCallbackSimulated cycles through those blocks and sends a block's last profile
 * through NewProfile whenever SendNextProfile is set. StartScan wakes ProcessingThread, which,
 * after a one-second pause, reports success and hands ScanDone a clone of the stored ScanData with
 * indices 0 to 4095. The thread starts in the constructor, so scans work without Init; only live
 * profiles need it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using ManagedCalibration;
using ScanDataLib;
using BytewiseSetting;
using Logger;
using System.Linq;
using Util;

namespace TeldeRa
{
    public class DummySensor : ISensor
    {
        public DateTime m_time_stamp = DateTime.Now;
        private SensorAttributes.SensorLocationIndex m_sensor_index = SensorAttributes.SensorLocationIndex.NONE;
        private SensorAttributes.SensorType m_sensor_type = SensorAttributes.SensorType.NONE;
        /// <summary>
        /// Cleared by Deinit to end the ProcessingThread loop.
        /// </summary>
        bool NotClosing = true;

        public DateTime GetProfileTimeStamp()
        {
            return m_time_stamp;
        }
        int m_current_tire_encoder_count;

        public int SendNextProfile
        {
            get
            {
                return m_send_profile;
            }
            set { this.m_send_profile = value; }
        }

        int m_scan_timeout;

        int m_scan_length;

        int m_num_tracks;

        int m_min_location;

        int m_max_location;

        int m_encoder_divisor;

        double m_track_spacing;


        /// <summary>
        /// Clears NotClosing and sets ScanEvent so a thread waiting between scans exits, waiting at
        /// most one second. The timer exists only after Init, hence the null-conditional call.
        /// </summary>
        public void Deinit()
        {
            NotClosing = false;
            m_timer?.Dispose();
            ScanEvent.Set();
            m_processing_thread.Join(1000);
        }

        public void Cancel()
        {
        }


        public ScanCompleteCallback ScanDone { get; set; }

        public NewProfileDelegate NewProfile { get; set; }
        public int NewProfileIndexArg { get; set; }

        private ScanDataLib.ScanResult m_result;

        /// <summary>
        /// Always Identity; values assigned to it are ignored.
        /// </summary>
        public Matrix Registration
        {
            get
            {
                return Matrix.Identity;
            }

            set
            {
            }
        }

        public SensorManagerError ProfileTimeStamp { get; set; }

        private ScanDataLib.ScanData m_scan_data;
        /// <summary>
        /// Radial sensors get a -90 degree rotation and every other location mirrors x. With the
        /// mirror, (5,2) maps to (-5,2).
        /// </summary>
        public Matrix RegistrationMotorMatrix
        {
            get
            {
                Matrix temp = Matrix.Identity;
                if (m_sensor_index == SensorAttributes.SensorLocationIndex.Radial)
                {
                    temp.Rotate(-90.0);
                    return temp;
                }

                temp.Scale(-1, 1);
                return temp;

            }

        }
        public void UpdateRegistrationAfterMovement()
        {

        }
        /// <summary>
        /// Returns the location index as the serial number.
        /// </summary>
        public int SerialNumber
        {
            get
            {
                return (int)m_sensor_index;
            }

        }

        public int GetSerialNumber()
        {
            return 0;
        }
        bool m_scan_active;

        public DataCollectonCompleteCallback DataCollectionDone { get; set; }

        public ErrorScanning ScanningError { get; set; }

        public SensorAttributes.SensorLocationIndex GetSensorLocationIndex
        {
            get
            {
                return m_sensor_index;
            }
        }

        public int ActualSerialNumber
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Profiles per replayed block; also the timer period in milliseconds.
        /// </summary>
        protected const int m_profiles_per_block = 100;

        protected HighSpeedXYBufferManagedCallback[] m_xy_buffer_queue;

        protected List<HighSpeedXYBufferManagedCallback> m_xy_buffers = new List<HighSpeedXYBufferManagedCallback>();

        private List<HighSpeedXYBufferManagedCallback> m_scan_buffers = new List<HighSpeedXYBufferManagedCallback>();

        protected volatile bool m_continue_processing = true;

        private int m_profile_number = 0;

        private System.Threading.Timer m_timer;

        /// <summary>
        /// Position of the next block in the replay queue.
        /// </summary>
        private int m_simulated_buffer_index;

        private int m_last_tire_encoder;

        private int m_encoder_ticks_per_rev;

        private BytewiseSettingsTemplateImp m_settings;

        private Thread m_processing_thread;

        private AutoResetEvent ScanEvent;
        private AutoResetEvent ScanComplete;

        private double m_exposure_time;

        private string m_ip;

        private int m_send_profile;

        /// <summary>
        /// Pauses 750 ms, then reads the same per-location settings as the hardware sensor and
        /// starts the thread at once. The thread reads m_result only after a ScanEvent, which
        /// StartScan sets.
        /// </summary>
        public DummySensor(string ipaddress, BytewiseSettingsTemplateImp settings, ScanDataLib.ScanResult result, int sensor_index)
        {
            m_settings = settings;
            Thread.Sleep(750);

            m_sensor_index = (SensorAttributes.SensorLocationIndex)sensor_index;

            m_processing_thread = new Thread(ProcessingThread);

            m_ip = ipaddress;
            string device = Enum.GetName(typeof(SensorAttributes.SensorLocationIndex), m_sensor_index);

            m_encoder_ticks_per_rev = m_settings.EncoderTicksPerRev;
            m_scan_timeout = m_settings.ScanTimeOut;
            m_num_tracks = m_settings.m_settings.GetInt(device + "_Sensor_Settings", "NumOfTracks", 200, true);
            m_encoder_divisor = m_settings.EncoderDivisor;
            m_exposure_time = m_settings.m_settings.GetDouble(device + "_Sensor_Settings", "ExposureTime", 0.0008, true);
            m_min_location = m_settings.m_settings.GetInt(device + "_Sensor_Settings", "MinXLocation", -90000, true);
            m_max_location = m_settings.m_settings.GetInt(device + "_Sensor_Settings", "MaxXLocation", 90000, true);
            // With the defaults (-90000..90000, 200 tracks) this is 180000 / 199 = 904.52.
            m_track_spacing = (double)(m_max_location - m_min_location) / (m_num_tracks - 1);
            ScanEvent = new AutoResetEvent(false);
            ScanComplete = new AutoResetEvent(false);
            m_processing_thread.Start();
            m_result = result;


        }


        /// <summary>
        /// Each scan waits one second, reports success and passes ScanDone a clone of the stored
        /// scan for this location.
        /// </summary>
        private void ProcessingThread()
        {
            while (NotClosing)
            {
                //wait for event
                ScanEvent.WaitOne(Timeout.Infinite);
                if (!NotClosing)
                {
                    return;

                }
                m_scan_active = true;
                System.Threading.Thread.Sleep(1000);

                m_scan_active = false;
                DataCollectionDone(true);
                // The index array always has 4096 entries, whatever number of profiles the stored
                // scan holds.
                int[] scan_indices = new int[4096];
                for (int i = 0; i < 4096; i++)
                    scan_indices[i] = i;
                ScanData result = m_result.m_scan_set.GetScanData((int)m_sensor_index).Clone();
                ScanDone.Invoke(result, scan_indices);
                m_scan_buffers.Clear();


            }


        }
        public void StartScan(int encoder_ticks)
        {
            m_scan_length = encoder_ticks;
            ScanEvent.Set();
        }

        /// <summary>
        /// Converts the stored grid back into sensor-style blocks. Each stored column becomes one
        /// profile. A point's x is Y1 + spacing × track, its y is the stored value, and both are
        /// cast to int. For example, Y1 = -90000 with a spacing of 904.52 at track 2 gives
        /// -88190.96, which becomes -88190.
        /// </summary>
        public unsafe void Init(int num_buffers)
        {
            ScanDataSet result = m_result.m_scan_set;
            m_scan_data = result.GetScanData((int)m_sensor_index);
            double track_spacing = m_scan_data.GetTrackSpacing();
            double Y1 = m_scan_data.Y1;
            float* scan_data = m_scan_data.GetDataArray();


            m_xy_buffer_queue = new HighSpeedXYBufferManagedCallback[num_buffers];


            List<HighSpeedXYBufferManagedCallback> buffers = new List<HighSpeedXYBufferManagedCallback>();

            int temp_scans = m_scan_data.Columns;
            int temp_tracks = m_scan_data.Rows;
            int temp_counter = 0;

            HighSpeedXYBufferManagedCallback temp_buffer = new HighSpeedXYBufferManagedCallback(
                    1536, m_profiles_per_block, true, false, (int)HighSpeedXYBufferManagedCallback.DataModeValue.ExtendedRange);
            try
            {
                for (int temp_scan_count = 0; temp_scan_count < temp_scans; temp_scan_count++)
                {
                    // A block is added to the list once it is full and another column needs room;
                    // the final block, full or partial, is added after the loop.
                    if (temp_counter >= m_profiles_per_block)
                    {
                        buffers.Add(temp_buffer);

                        temp_buffer = new HighSpeedXYBufferManagedCallback(
                        1536, m_profiles_per_block, true, false, (int)HighSpeedXYBufferManagedCallback.DataModeValue.ExtendedRange);

                        temp_counter = 0;
                    }

                    int valid_counter = 0;
                    for (int j = 0; j < temp_tracks; j++)
                    {
                        // The stored grid is laid out track by track, so one profile's values lie
                        // temp_scans apart.
                        int temp_index = (temp_scan_count + j * temp_scans);
                        float temp_point = scan_data[temp_index];
                        // float.MaxValue marks an empty cell; such tracks are skipped, so the
                        // points are packed and the column count records how many tracks held data.
                        if (temp_point != float.MaxValue)
                        {
                            temp_buffer.y(temp_counter)[valid_counter] = (int)temp_point;
                            temp_buffer.x(temp_counter)[valid_counter] = (int)(Y1 + track_spacing * j);
                            valid_counter++;
                        }

                    }


                    // Number of valid points in this profile, which becomes the column count the
                    // callback passes to NewProfile.
                    temp_buffer.columns()[temp_counter] = valid_counter;


                    temp_counter++;

                }
            }
            catch (Exception ex)
            {
                // Blocks built before the failure are still replayed, including the partial one
                // added below.
                Logger.Log.LogError("Error repacking the stored scan of the " + m_sensor_index + " sensor", ex.StackTrace);
            }
            buffers.Add(temp_buffer);
            // This replaces the num_buffers-sized array made above; the replay queue length is the
            // number of blocks, not num_buffers.
            m_xy_buffer_queue = buffers.ToArray();

            // First fire after exposure × 100 × 100 ms (0.0008 gives 8 ms), then every 100 ms;
            // System.Threading.Timer runs the callback on thread-pool threads.
            m_timer = new Timer(DataCallbackSimulated, null, (int)(m_exposure_time * m_profiles_per_block * 100), m_profiles_per_block);

            m_continue_processing = true;
        }

        public unsafe void DataCallbackSimulated(Object o)
        {
            // The modulo wraps the index, so replay loops through the blocks indefinitely.
            HighSpeedXYBufferManagedCallback buffer = m_xy_buffer_queue[m_simulated_buffer_index++];
            m_simulated_buffer_index %= m_xy_buffer_queue.Length;

            int last_row = buffer.rows() - 1;

            m_current_tire_encoder_count = buffer.position()[last_row];

            int abs_encoder = Math.Abs(m_current_tire_encoder_count);

            // Same wrap rule as the hardware sensor: a negative step becomes ticks per revolution
            // minus its size.
            int encoder_diff = abs_encoder - m_last_tire_encoder;
            if (encoder_diff < 0)
            {
                encoder_diff = m_settings.EncoderTicksPerRev - Math.Abs(encoder_diff);
            }

            m_last_tire_encoder = abs_encoder;

            double profile_ratio = (m_exposure_time * m_profiles_per_block) / ((double)encoder_diff / m_encoder_ticks_per_rev);

            // Inner division is integer, so a step smaller than the encoder divisor gives zero and
            // the ratio is infinity.
            double tick_ratio = (double)m_profiles_per_block / (encoder_diff / m_encoder_divisor);



            m_time_stamp = DateTime.Now;
            if (Interlocked.Exchange(ref m_send_profile, 0) != 0)
            {
                // Sends the last row's position, which is the value just read into
                // m_current_tire_encoder_count.
                NewProfile(buffer.x(last_row), buffer.y(last_row), buffer.columns()[last_row], m_current_tire_encoder_count, RegistrationMotorMatrix, (int)GetSensorLocationIndex, tick_ratio, profile_ratio);

            }

            m_profile_number += m_profiles_per_block;

        }


        public void StopSensor()
        {
        }

        public void RestartSensor()
        {
        }

        public void SetExposureTime(double time)
        {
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
        /// There is no calibration to query, so callers must not ask the replay sensor for a field
        /// of view.
        /// </summary>
        public FOV GetFOV()
        {
            throw new NotSupportedException();
        }
    }
}
