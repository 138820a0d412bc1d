/*
 * Drives one profile sensor through buffers delivered by callback and turns the profiles of one
 * scan into a ScanData laid out by track and profile. Init configures the hardware, may rewrite
 * the camera calibration file for the current mode, queues the buffer pool, starts the processing
 * thread and starts acquisition. DataCallback keeps buffers while a scan is active and watches the
 * encoder until it passes its start count again, stalls or uses up the buffers, then sets
 * ScanComplete. ProcessingThread waits for that signal and either reports errors or resamples the
 * kept buffers for ScanDone, then requeues buffers.
 */
using BytewiseSetting;
using ManagedCalibration;
using ScanDataLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace TeldeRa
{
    /// <summary>
    /// Unregistered version of the sensor using callbacks instead of sequencing
    /// Warning: this class is disused and is left in the program for speed comparison studies
    /// </summary>
    public class UnregisteredSensor : BytewiseSensor
    {
        /// <summary>
        /// Set when the calibration file for the camera serial already exists at Init, so the
        /// calibration is updated before InitSensor and the later update is skipped.
        /// </summary>
        private bool m_calibration_file_exists;
        /// <summary>
        /// Camera serial read from the SensorCamera settings group; it forms the calibration file
        /// name, and when it is empty no calibration update runs.
        /// </summary>
        private string m_sensor_camera_serial = string.Empty;
        /// <summary>
        /// Encoder count of the last profile in a scan's first block; it is only written to the
        /// encoder dump.
        /// </summary>
        private int m_encoder_for_direction;

        public UnregisteredSensor(string ipaddress, BytewiseSettingsTemplateImp settings, ISensorPosition encoder_position, int profile_per_block, int index)
            : base(ipaddress, settings, encoder_position, profile_per_block, index)
        {
        }
        /// <summary>
        /// Loads the calibration file named after the camera serial, sets its parameters and the
        /// integration time from the sidewall mode for the first two addresses or from the tread
        /// mode for any other address, then writes it back to the same file.
        /// </summary>
        private void UpdateCalibrationFile()
        {
            if (m_ip == "192.168.0.10" || m_ip == "192.168.0.11")
            {
                //right and left sidewall mode calibration update
                FastCameraCalibrationManaged calibration = new FastCameraCalibrationManaged("Fast6CameraCalibration" + m_sensor_camera_serial + ".txt");
                // A mode outside 1, 2, 3 and 5 changes nothing, yet the file is still rewritten at
                // the end.
                switch (m_settings.SidewallMode)
                {
                    case 1: //right sidewall mode
                        calibration.SetIVPUseCenterOfGravity(false);
                        calibration.SetADBits(5);
                        calibration.SetRowLimits(0, 511);
                        calibration.SetFarCalibrationRange(152000);
                        calibration.SetNearCalibrationRange(48000);
                        m_sensor.SetITime(500);
                        break;
                    case 2: //left sidewall mode
                        calibration.SetIVPUseCenterOfGravity(true);
                        calibration.SetADBits(5);
                        calibration.SetRowLimits(0, 511);
                        calibration.SetFarCalibrationRange(152000);
                        calibration.SetNearCalibrationRange(48000);
                        m_sensor.SetITime(766);
                        break;
                    case 3: //outer sidewall mode
                        calibration.SetIVPUseCenterOfGravity(false);
                        calibration.SetADBits(5);
                        calibration.SetRowLimits(0, 511);
                        calibration.SetFarCalibrationRange(102000);
                        calibration.SetNearCalibrationRange(48000);
                        m_sensor.SetITime(250);
                        break;
                    case 5: //inner sidewall mode
                        calibration.SetIVPUseCenterOfGravity(true);
                        calibration.SetADBits(4);
                        calibration.SetRowLimits(0, 511);
                        calibration.SetFarCalibrationRange(102000);
                        calibration.SetNearCalibrationRange(48000);
                        m_sensor.SetITime(400);
                        break;
                    default:
                        break;
                }
                calibration.WriteToFile("Fast6CameraCalibration" + m_sensor_camera_serial + ".txt");
            }
            else
            {
                FastCameraCalibrationManaged calibration = new FastCameraCalibrationManaged("Fast6CameraCalibration" + m_sensor_camera_serial + ".txt");
                // TreadMode 1 picks one parameter set; every other value takes the else branch.
                if (m_settings.TreadMode == 1)
                {
                    calibration.SetIVPUseCenterOfGravity(true);
                    calibration.SetADBits(5);

                    calibration.SetRowLimits(0, 511);

                    calibration.SetFarCalibrationRange(312000);
                    calibration.SetNearCalibrationRange(188000);
                    m_sensor.SetITime(1000);
                }
                else 
                {
                    calibration.SetIVPUseCenterOfGravity(false);
                    calibration.SetADBits(5);

                    calibration.SetRowLimits(0, 511);
                    calibration.SetFarCalibrationRange(252000);
                    calibration.SetNearCalibrationRange(188000);
                    m_sensor.SetITime(500);
                    
                }
                calibration.WriteToFile("Fast6CameraCalibration" + m_sensor_camera_serial + ".txt");
            }
        }

        /// <summary>
        /// Order matters: calibration and sensor options are set before InitSensor, the serial
        /// number is read only after it, and every buffer is queued before Run starts acquisition.
        /// </summary>
        public override void Init(int num_buffers)
        {
            m_sensor_camera_serial = m_settings.m_settings.GetString("SensorCamera", m_ip + "_Serial", string.Empty, true);

            // This runs before the exposure setting below, so on this path the integration time
            // chosen by the mode is replaced by m_exposure_time.
            if (File.Exists("Fast6CameraCalibration" + m_sensor_camera_serial + ".txt") && m_sensor_camera_serial != string.Empty)
            {
                m_calibration_file_exists = true;
                UpdateCalibrationFile();
            }

            m_sensor.SetDataMode(1001);

            m_num_buffers = num_buffers;

            // The exposure time is scaled by 1e6 before it reaches the sensor, so 0.0005 gives
            // 500.
            m_sensor.SetITime((int)(m_exposure_time * 1e6));
            m_sensor.SetProfilesReturned(m_profiles_per_block);

            //Hardcoded sensor options
            m_sensor.SetSerialNumber(-1);
            m_sensor.SetUseIntensity(true);
            m_sensor.SetUseRangels(true);
            m_sensor.SetResetOnEnable(true);

            m_sensor.SetMaxPacketSize(4000);

            m_xy_buffer_queue = new HighSpeedXYBufferManagedCallback[num_buffers];
            for (int i = 0; i < num_buffers; ++i)
            {
                m_xy_buffers.Add(m_sensor.AllocateXYBufferCallback());
            }
            m_sensor.InitSensor();

            SerialNumber = m_sensor.GetSerialNumber();

            //By this point we know serial number
            if (!m_calibration_file_exists)
            {
                // When the file was not found earlier, the update runs after InitSensor and after
                // the exposure setting, so the integration time chosen by the mode is the one that
                // stands.
                if (m_sensor_camera_serial != string.Empty)
                {
                    UpdateCalibrationFile();
                }
            }

            m_processing_thread.Start();
            for (int i = 0; i < m_xy_buffers.Count; ++i)
            {
                m_sensor.AddXYBufferCallback(m_xy_buffers[i]);
            }
            m_sensor.Run();
        }
        /// <summary>
        /// Writes the direction state, then one line per kept profile with its encoder position and
        /// column count; the tick count in the file name keeps repeated dumps from the same sensor
        /// apart.
        /// </summary>
        public static unsafe void DumpEncoderToText(int sensor_index, int scan_direction, int encoder_for_direction, int encoder_reset_count, int end_tire_encoder, int current_encoder_count, int last_encoder_count, List<HighSpeedXYBufferManagedCallback> scan_buffers)
        {
            using (StreamWriter sw = File.CreateText(string.Format("scan_{0}_encoder_dump_{1}.txt", sensor_index, DateTime.Now.Ticks)))
            {
                sw.WriteLine(string.Format("ScanDirection {0}", scan_direction));
                sw.WriteLine(string.Format("Encoder Value Used for direction {0}", encoder_for_direction));
                sw.WriteLine(string.Format("Encoder Reset count {0}", encoder_reset_count));
                sw.WriteLine(string.Format("End tire encoder {0}", end_tire_encoder));
                sw.WriteLine(string.Format("Current Encoder {0}", current_encoder_count));
                sw.WriteLine(string.Format("Last Encoder {0}", last_encoder_count));
                sw.WriteLine();
                for (int buff = 0; buff < scan_buffers.Count; ++buff)
                {
                    var buffer = scan_buffers[buff];
                    for (int profile = 0, profiles = buffer.getProfiles(); profile < profiles; ++profile)
                    {
                        sw.WriteLine(string.Format("{0} {1}", buffer.position()[profile], buffer.columns()[profile]));
                    }
                }
            }
        }
       
        /// <summary>
        /// Runs for each filled buffer. Outside a scan the buffer goes straight back to the sensor.
        /// During a scan it is kept, and the encoder decides when the scan ends, which is signalled
        /// through ScanComplete.
        /// </summary>
        public override unsafe void DataCallback(HighSpeedXYBufferManagedCallback buffer, HighSpeedSensorManaged sensor)
        {
            

            int last_profile = buffer.rows() - 1;

            // The first and last profile positions bound the encoder span that this block covers.
            int start_encoder = *(buffer.position());

            m_current_tire_encoder_count = buffer.position()[last_profile];

            int abs_enc = Math.Abs(m_current_tire_encoder_count);
            // Encoder advance since the previous block, corrected for a wrap: with 10000 ticks per
            // revolution, a previous 9800 and a current 200 give -9600, then 10000 - 9600 = 400.
            int enc = abs_enc - m_last_tire_encoder;
            if(enc < 0)
            {
                enc = m_settings.EncoderTicksPerRev - Math.Abs(enc);
            }
            m_last_tire_encoder = abs_enc;

            double tick_ratio = (double)m_profiles_per_block / (enc / m_encoder_divisor);

            // Time per revolution if each profile takes one exposure: 0.001 s times 100 profiles
            // over 400/10000 of a turn gives 2.5 s.
            double profile_ratio = m_exposure_time * m_profiles_per_block/ ((double)enc/m_encoder_ticks_per_rev);

            // Exchange clears the request while it reads it, so each nonzero SendNextProfile
            // forwards the last profile of exactly one block.
            if (Interlocked.Exchange(ref m_send_profile, 0) != 0)
            {
                this.NewProfile(
                                buffer.x(last_profile),
                                buffer.y(last_profile),
                                buffer.columns()[last_profile],
                                buffer.position()[last_profile],
                                this.RegistrationMotorMatrix,
                                (int)this.GetSensorLocationIndex,
                                tick_ratio,
                                profile_ratio
                                );
            }
            

            // Stamped for every block, scanning or not, so the age of the latest data can be
            // checked.
            m_time_stamp = DateTime.Now;
            m_profile_number += 100;
            

            if (this.m_scan_active)
            {
                
                m_static_encoder = false;
                // The first block of a scan fixes the start count, direction and end count that
                // later blocks are judged against.
                if(m_scan_buffers.Count == 0)
                {
                    m_buffers_exceeded = false;
                    // If the encoder does not move across the whole first block, the scan ends at
                    // once as a static encoder.
                    if (m_current_tire_encoder_count == start_encoder)
                    {
                        m_scan_active = false;
                        m_static_encoder = true;
                        m_sensor.CancelXYBuffers();
                        this.ScanComplete.Set();
                        return;
                    }
                    m_end_tire_encoder = start_encoder;
                    m_encoder_reset_count = 0;
                    m_encoder_for_direction = m_current_tire_encoder_count;
                    // A span above half a revolution within one block means the count wrapped, so
                    // the sign of the current count gives the direction instead of the difference.
                    if(Math.Abs(m_current_tire_encoder_count - start_encoder) > m_encoder_ticks_per_rev/2)
                    {
                        m_scan_direction = Math.Sign(m_current_tire_encoder_count);
                    }
                    else
                    {
                        m_scan_direction = Math.Sign(m_current_tire_encoder_count - start_encoder);
                    }
                    // For a reverse scan from a positive start, the end is stored as its distance
                    // from a full revolution; otherwise it takes the direction's sign, to match
                    // the counts that are multiplied by the direction below.
                    if (m_scan_direction < 0 && m_end_tire_encoder > 0)
                    {
                        m_end_tire_encoder = m_encoder_ticks_per_rev - m_end_tire_encoder;
                    }
                    else
                    {
                        m_end_tire_encoder *= m_scan_direction;
                    }
                    m_last_tire_encoder_count = m_end_tire_encoder;
                }
                
                m_current_tire_encoder_count *= m_scan_direction;
                m_scan_buffers.Add(buffer);
                // The block that fills the last buffer of the pool is kept and ends the scan as
                // buffers exceeded, since no buffer is left to receive more data.
                if(m_scan_buffers.Count == m_num_buffers)
                {
                    m_scan_active = false;
                    m_buffers_exceeded = true;
                    m_sensor.CancelXYBuffers();
                    this.ScanComplete.Set();
                    return;
                }
                // A block whose last count equals the previous block's last count means the
                // encoder stalled.
                if(m_current_tire_encoder_count == m_last_tire_encoder_count)
                {
                    m_scan_active = false;
                    m_static_encoder = true;
                    m_sensor.CancelXYBuffers();
                    this.ScanComplete.Set();
                    return;
                }
                // A drop below the previous count is counted as a wrap of the encoder.
                if(m_current_tire_encoder_count < m_last_tire_encoder_count)
                {
                    m_encoder_reset_count++;
                }
                if(m_encoder_reset_count > 0)
                {
                    // After one wrap the scan ends once the count passes the end count, or on a
                    // second wrap. For example, a start of 300 rises to 9990, a block ending at 80
                    // counts one wrap, and a later block ending at 320 exceeds 300 and completes
                    // the scan.
                    if(m_current_tire_encoder_count > m_end_tire_encoder || m_encoder_reset_count > 1)
                    {
                        m_scan_active = false;
                        m_sensor.CancelXYBuffers();
                        // A scan that finished with fewer than 20 buffers has its encoder trace
                        // dumped to a text file.
                        if(m_scan_buffers.Count < 20)
                        {
                            DumpEncoderToText((int)m_sensor_index, m_scan_direction, m_encoder_for_direction, m_encoder_reset_count, m_end_tire_encoder, m_current_tire_encoder_count,m_last_tire_encoder_count, m_scan_buffers);
                        }
                        this.ScanComplete.Set();
                    }
                }
                m_last_tire_encoder_count = m_current_tire_encoder_count;
            }
            else
            {

                sensor.AddXYBufferCallback(buffer);
            }
        }


        /// <summary>
        /// One pass per scan: wait for ScanEvent, open the scan window for DataCallback, wait up to
        /// m_scan_timeout for ScanComplete, then report the failure or build and deliver the
        /// ScanData.
        /// </summary>
        public override unsafe void ProcessingThread()
        {
            while (NotClosing)
            {
                ScanEvent.WaitOne(Timeout.Infinite);
                if (!NotClosing) return;
                m_scan_active = true;
                // False means the timeout elapsed before DataCallback signalled the end of the
                // scan.
                bool wait_cancelled = ScanComplete.WaitOne(m_scan_timeout);

                // Several causes can hold at once, and each raises its own error code after the
                // single DataCollectionDone(false).
                if (wait_cancelled == false || m_cancelled || m_static_encoder || m_buffers_exceeded)
                {
                    DataCollectionDone(false);
                    m_scan_active = false;
                    if (wait_cancelled == false)
                    {
                        ScanningError?.Invoke((int)m_sensor_index, ErrorCodes.SCAN_TIMED_OUT);
                    }
                    if (m_cancelled)
                    {
                        ScanningError?.Invoke((int)m_sensor_index, ErrorCodes.SCAN_CANCELLED);
                    }
                    if (m_static_encoder)
                    {
                        ScanningError?.Invoke((int)m_sensor_index, ErrorCodes.STATIC_ENCODER);
                    }
                    if (m_buffers_exceeded)
                    {
                        ScanningError?.Invoke((int)m_sensor_index, ErrorCodes.BUFFERS_EXCEEDED);
                    }
                    // The pause gives the acquisition side a moment to finish, before the buffers
                    // are returned to the sensor for reuse: all of them where a static encoder or an
                    // overrun cancelled its queue, only the scan's own after a timeout or a cancel.
                    Thread.Sleep(100);
                    var returned = wait_cancelled == false || m_cancelled ? m_scan_buffers : m_xy_buffers;
                    for (int i = 0; i < returned.Count; ++i)
                    {
                        m_sensor.AddXYBufferCallback(returned[i]);
                    }
                    m_scan_buffers.Clear();
                }
                else
                {
                    // Here wait_cancelled is true, so collection is reported as successful before
                    // resampling starts.
                    DataCollectionDone(wait_cancelled);

                    int num_profiles = 0;

                    foreach (var buffer in m_scan_buffers)
                    {
                        num_profiles += buffer.getProfiles();
                    }
                    double fov_range_min = Math.Min(m_min_location, m_max_location);
                    double fov_range_max = Math.Max(m_min_location, m_max_location);
                    // Data is stored track by track: the value for track t and profile p sits at t
                    // * num_profiles + p.
                    var scan = new ScanData(num_profiles, m_num_tracks, 0, m_end_tire_encoder, fov_range_min, fov_range_max, this.SerialNumber, (int)this.GetSensorLocationIndex, Matrix.Identity);
                    float* data = scan.GetDataArray();
                    var enc = new List<int>();
                    for (int i = 0; i < m_num_tracks * num_profiles; ++i)
                    {
                        // float.MaxValue marks a cell with no sample, and tracks that no point
                        // hits keep it.
                        data[i] = float.MaxValue;
                    }
                    // Unmanaged counters, one int per track, reset for each profile and freed
                    // after the loop.
                    int* samples_at_column = (int*)(Marshal.AllocHGlobal(4 * m_num_tracks));
                    int cur_profile = 0;
                    foreach (var buffer in m_scan_buffers)
                    {
                        int* cols = buffer.columns();
                        int profiles = buffer.getProfiles();
                        for (int prof = 0; prof < profiles; prof++)
                        {
                            int* Xs = buffer.x(prof);
                            int* Ys = buffer.y(prof);
                            int cur_profile_columns = cols[prof];
                            // One divided encoder value per profile, in the same order as the
                            // profile columns of the data.
                            enc.Add(buffer.position()[prof]/ m_encoder_divisor);

                            for (int i = 0; i < m_num_tracks; ++i)
                            {
                                samples_at_column[i] = 0;
                            }

                            for (int col = 0; col < cur_profile_columns; ++col)
                            {
                                // X is binned into tracks of m_track_spacing and mirrored so that
                                // the largest X lands in track 0: with a minimum of 1000, a
                                // spacing of 50 and 100 tracks, X 1120 gives bin 2, then track 97.
                                int new_col = (int)((Xs[col] - fov_range_min) / m_track_spacing);
                                new_col = m_num_tracks - 1 - new_col;
                                if (new_col >= 0 && new_col < m_num_tracks)
                                {
                                    // The first sample replaces the marker and later ones add to
                                    // it, so the division below yields the mean Y of the track.
                                    if (data[new_col * num_profiles + cur_profile]==float.MaxValue)
                                    {
                                        data[new_col * num_profiles + cur_profile] = Ys[col];
                                    }
                                    else
                                    {
                                        data[new_col * num_profiles + cur_profile] += Ys[col];
                                    }
                                    samples_at_column[new_col]++;
                                }
                            }
                            for (int col = 0; col < m_num_tracks; col++)
                            {
                                if (samples_at_column[col] != 0)
                                {
                                    data[col * num_profiles + cur_profile] /= samples_at_column[col];
                                }
                            }
                            cur_profile++;
                        }
                    }
                    Marshal.FreeHGlobal((IntPtr)samples_at_column);
                    

                    // In SensorManager this callback is SensorComplete, which disposes the
                    // ScanData after storing the filled scan.
                    ScanDone(scan, enc.ToArray());
                    m_scan_buffers.Clear();
                    for (int i = 0; i < m_xy_buffers.Count; ++i)
                    {
                        m_sensor.AddXYBufferCallback(m_xy_buffers[i]);

                    }
                }
            }
        }
    }
}
