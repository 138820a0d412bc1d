using BytewiseSetting;
using ManagedCalibration;
using ScanDataLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Util.Util;

/// <summary>
/// Manages all three sensors from configuration XML file to scan data output.
/// </summary>
namespace TeldeRa
{
    public class SensorManager
    {
        #region internal vars

        //Error handling variables
        private IEventManager m_event_manager;

        /// <summary>
        ///  Contains the sensor ISensor objects
        /// </summary>
        public ISensor[] m_sensors;

        /// <summary>
        /// Dataset returns to the caller of the StartScan() method
        /// </summary>
        private ScanDataSet m_data_set;
        /// <summary>
        /// Settings dictionary set in the GetInstance method
        /// </summary>
        private BytewiseSettingsTemplateImp m_settings;
        /// <summary>
        /// Callback given to each sensor used to update main display.
        /// </summary>
        private NewProfileDelegate NewProfile;
        /// <summary>
        ///  Sent up to top level acqusition manager.
        /// </summary>
        private SensorManagerError Error;
        /// <summary>
        /// Sent up to top level acqusition manager.
        /// </summary>
        private ScanComplete m_scan_done;
        /// <summary>
        /// Sent up to top level acquisition manager.
        /// </summary>
        private DataCollectionComplete m_collection_done;
        /// <summary>
        /// Encopder sensor object contains the XEncoder() and YEncoder() Methods
        /// </summary>
        public ISensorPosition[] m_encoder_obj;

        /// <summary>
        /// If any of the sensor is disconnected from network at any point in scan, the sensor_connected will be set to false.
        /// </summary>
        public bool m_connected;
        /// <summary>
        /// Sensor Factory creates the sensor objects, depending on if the sensor is an
        /// ISensor or an UnregisteredSensor object the new operator will be called with the respective generic type argument.
        /// </summary>
        private ISensorFactory m_sensor_factory;

        /// <summary>
        /// Keeps track of the scans completed to call the scan completed callback when all sensors are done scanning.
        /// </summary>
        private int m_scans_done;

        /// <summary>
        /// Keeps track of the encoder start position so offsets become evident in Scan Data set.
        /// </summary>
        private int[] m_start_encoder_values;

        /// <summary>
        /// Length of the expected scan, so we can fill the encoder encoder where it hasn't been properly handled,
        /// Stream limit of unregistered sensor. Now frames will come while encoder doesnt sent.
        /// </summary>
        private int m_expected_length;

        /// <summary>
        /// number of collection complete calls recieved.
        /// </summary>
        private int m_data_collection_done;

        /// <summary>
        /// number of collection complete calls that returned had success = true
        /// </summary>
        private int m_data_collection_done_successful;

        /// <summary>
        /// the number of sensors connected to the system.
        /// </summary>
        public int ConnectedSensors { get { return m_connected_sensors; } }
        //Flag to decide if error has come from any sensor in this scan
        private bool m_error;
        public bool ErrorOccurred { get { return m_error; } }
        //Flag to decide if buffer values provided are configurable or not
        private bool m_configurable_buffers;
        #endregion
        #region Methods

        private object m_data_collection_lock = new object();
        public int m_connected_sensors;
        /// <summary>
        /// Constructor to load up important variables for the acquisition, creation of the sensor objects.
        /// </summary>
        /// <param name="settings"> All the settings specified by the customer </param>
        /// <param name="new_profile"> New Profile callback to be sent up to the client</param>
        /// <param name="error"> Error to be sent up if any goes wrong </param>
        /// <param name="out_scan"> sent up on complete dataset </param>
        /// <param name="encoder_positions"> The provided encoder positions ISensorPosition -> double GetXEncoderPosition() and double GetYEncoderPosition() </param>
        public SensorManager(
            BytewiseSettingsTemplateImp settings,
            NewProfileDelegate new_profile,
            SensorManagerError error,
            ScanComplete out_scan,
            DataCollectionComplete collection_complete,
            ISensorPosition[] encoder_positions,
            ISensorFactory sensor_factory,
            bool configurable_buffers)
        {
            m_settings = settings;

            //Get event manager
            m_event_manager = EventManagerFactory.GetEventManager();

            Error = error;

            m_configurable_buffers = configurable_buffers;

            NewProfile = new_profile;
            m_sensor_factory = sensor_factory;

            //Register the Callbacks to the calling method other wise it'll never know.
            m_scan_done = out_scan;
            m_collection_done = collection_complete;
            m_encoder_obj = encoder_positions;

            // Samples kept per revolution. For example, 4000 ticks per rev with divisor 4 gives
            // 1000. Integer division truncates, and a zero divisor throws here.
            m_expected_length = m_settings.EncoderTicksPerRev / m_settings.EncoderDivisor;
        }
        /// <summary>
        /// This asynchronous method is called by the start_button_action() method in the iBead process
        /// </summary>
        /// <returns> returns if the initilization of SensorManager is sucessful </returns>
        public async Task<bool> AsyncGetSensors()
        {
            var sensor_location_address = new Dictionary<string, string>();

            if (!m_settings.SimulateData)
            {
                if (m_settings.ShowDebugConsole)
                {
                    HighSpeedSensorManaged.ShowDebugConsole();
                }
                if (m_settings.SL4)
                {
                    HighSpeedSensorManaged.InitializeGigESensorLib("192.168.0.1");
                }
                var node = m_settings.m_settings.GetGroupSettings("SensorLocation");
                if (node != null && node.Count != 0 && !m_settings.SL4)
                {
                    foreach (var entry in node)
                    {
                        try
                        {
                            //Carefully parse and get the settings for the sensor locations
                            var s_value = entry.Value;
                            IPAddress address;
                            // A value containing a dot is read as an address, and the location
                            // name is the key text before the first underscore. A key with no
                            // underscore makes IndexOf return -1, Substring then throws, and this
                            // method returns false.
                            if (s_value.Contains("."))
                            {
                                if (!IPAddress.TryParse(s_value, out address))
                                {
                                    //Uh-oh
                                    continue;
                                }
                                var s_key = entry.Key;
                                int index = s_key.IndexOf("_");
                                s_key = s_key.Substring(0, index).ToUpper();
                                // Dictionary.Add throws on a duplicate location, which is caught
                                // below and fails initialisation.
                                sensor_location_address.Add(s_key, address.ToString());
                            }
                            else
                            {
                                var s_key = entry.Key;
                                int index = s_key.IndexOf("_");
                                string key = s_key.Substring(0, index).ToUpper();
                                // Otherwise the key prefix is the address and the value picks the
                                // location: 0 is BOTTOM, 1 is TOP and anything else is RADIAL. A
                                // non-numeric value throws and fails the whole lookup.
                                if (IPAddress.TryParse(key, out address))
                                {
                                    if ((int.Parse(s_value)) == 0)
                                    {
                                        sensor_location_address.Add("BOTTOM", address.ToString());
                                    }
                                    else if ((int.Parse(s_value)) == 1)
                                    {
                                        sensor_location_address.Add("TOP", address.ToString());
                                    }
                                    else
                                    {
                                        sensor_location_address.Add("RADIAL", address.ToString());
                                    }

                                }
                                else
                                {
                                    throw new Exception("Unable to parse settings");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Log.LogError("Faulty sensor settings.", e.StackTrace);
                            return false;
                        }
                    }
                }
                else // must ignore settings and find automatically
                {
                    // No usable SensorLocation group, or SL4 mode, so the sensors are discovered
                    // on the network instead of read from settings.
                    var ip_addresses = await Task.Run<string[]>(() =>
                    {
                        return m_settings.SL4 ?  HighSpeedSensorManaged.GetConnectedIPAddressesGigE(false) : HighSpeedSensorManaged.GetConnectedIPAddresses(false);
                    }).ConfigureAwait(false);

                    if (ip_addresses.Length < 1)
                    {
                        return false;
                    }

                    foreach (var address in ip_addresses)
                    {
                        // Only these three fixed addresses are mapped to a location. Any other
                        // discovered address is ignored, so the sensor behind it is never created.
                        if (address == "192.168.0.10")
                        {
                            sensor_location_address.Add("BOTTOM", address);
                        }
                        else if (address == "192.168.0.11")
                        {
                            sensor_location_address.Add("TOP", address);
                        }
                        else if (address == "192.168.0.12")
                        {
                            sensor_location_address.Add("RADIAL", address);
                        }
                    }
                }
            }
            else
            {
                //Simulated Data.
                sensor_location_address.Add("BOTTOM", "192.168.0.10");
                sensor_location_address.Add("TOP", "192.168.0.11");
                sensor_location_address.Add("RADIAL", "192.168.0.12");
            }
            //To correctly use the multi ton Array method of settings for sensor data manager, make sure
            //No.connected sensors is a defined value in settings.
            m_sensors = new ISensor[3];
            int null_count = 0;
            string status_desc = string.Empty;
            var task_list = new List<Task>();
            foreach (var entry in sensor_location_address)
            {
                int sensor_index = 0;
                // A key that is not in INDEX leaves sensor_index at 0, so that sensor is stored in
                // the BOTTOM slot.
                SensorNumber.INDEX.TryGetValue(entry.Key, out sensor_index);
                // Sensors are created in parallel, so the counts are incremented atomically.
                var task = Task.Run(() =>
                {
                    try
                    {
                        // m_encoder_obj must hold an entry for every index that is used, or this
                        // throws and the sensor is reported as failing with code 04.
                        var new_sensor = m_sensor_factory.GetSensor(entry.Value, m_encoder_obj[sensor_index], sensor_index);
                        new_sensor.ScanDone = SensorComplete;
                        new_sensor.DataCollectionDone = DataCollectionComplete;
                        new_sensor.ScanningError = ErrorScanning;
                        //Uses the ScanBuffers setting when buffers are configurable, otherwise 200 buffers
                        if (m_configurable_buffers)
                        {
                            new_sensor.Init(m_settings.ScanBuffers);
                        }
                        else
                        {
                            new_sensor.Init(200);
                        }
                        new_sensor.NewProfile = NewProfile;
                        status_desc = "Sensor " + new_sensor.SerialNumber + " Initialized";
                        Logger.Log.LogMessage(status_desc, DateTime.Now);
                        m_sensors[sensor_index] = new_sensor;
                        Interlocked.Increment(ref m_connected_sensors);

                    }
                    catch (Exception e)
                    {
                        status_desc = "Error connecting to Sensor at IPAddress: " + entry.Value;
                        Logger.Log.LogError(status_desc, e.StackTrace);
                        Error(sensor_index, ErrorCodes.SENSOR_INIT_FAILED);
                        m_sensors[sensor_index] = null;
                        Interlocked.Increment(ref null_count);
                    }
                    return;
                });
                task_list.Add(task);
            }
            // All tasks are awaited before null_count is read, so one failed sensor makes the
            // whole call return false.
            for(int i = 0; i < task_list.Count; i++)
            {
                await task_list[i].ConfigureAwait(false);
            }
            if (null_count > 0)
            {
                return false;
            }

            if (!this.m_settings.SimulateData) {
                // The connection watchdog is started only for real hardware, because simulated
                // sensors produce no profile timestamps.
                Connectivity();
            }
            
            return true;
        }
        /// <summary>
        /// Supplied to the sensor as callback to send up error if one occurs during scanning
        /// </summary>
        /// <param name="sensor_index"> Sensor index which is causing the error </param>
        /// <param name="error"> Error which has occured </param>
        public void ErrorScanning(int sensor_index, string error)
        {
            m_error = true;
            Error?.Invoke(sensor_index, error);
        }
        /// <summary>
        ///Method to check if the sensors are active at all times during the scan.
        /// </summary>
        public void Connectivity()
        {
            // A timeout of -1 turns the watchdog off. Otherwise every sensor is polled once a
            // second.
            if (m_settings.SensorDisconnectTimeout != -1)
            {
                m_connected = true;
                Task.Run(() =>
                {
                    while (m_connected)
                    {
                        Parallel.For(0, m_sensors.Length, i => {

                            if (m_sensors[i] != null)
                            {
                                // A sensor whose last profile is older than the timeout raises
                                // error 03 and stops the loop. Every later loss goes unreported
                                // until Connectivity is called again.
                                if (Math.Abs((DateTime.Now - m_sensors[i].GetProfileTimeStamp()).TotalMilliseconds) > m_settings.SensorDisconnectTimeout)
                                {
                                    Error?.Invoke(i, ErrorCodes.SENSOR_CONNECTION_LOST);
                                    m_event_manager.AddEvent(EventCategory.HARDWARE, StatusCode.ERROR, "Sensor_" + i + " Connection Lost", true);
                                    m_connected = false;
                                }
                            }
                        });

                        System.Threading.Thread.Sleep(1000);
                    }
                    return;
                });
            }
        }
        /// <summary>
        /// This method is called by the start_button_acion() in the main iBead process, this method starts the scan in all sensors at their respected locations.
        /// </summary>
        /// <param name="encoder_ticks"> Number of encoder ticks the to be scanned the tire is sent up the callered by the encoder. </param>
        public void StartScan(int encoder_ticks)
        {
            GC.SuppressFinalize(this);
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            // A forced, compacting full collection runs before each scan, so that the large
            // profile buffers of the last scan are released first.
            GC.Collect(generation: 3, mode: GCCollectionMode.Forced);
            
            m_error = false;
            // Counters and the data set are reset here, before any sensor starts. A completion
            // callback from an earlier scan arriving after this point would be counted in the new
            // scan.
            m_data_set = new ScanDataSet(m_sensors.Length);
            m_data_collection_done = 0;
            m_data_collection_done_successful = 0;
            m_scans_done = 0;
            foreach (var s in m_sensors)
            {
                s?.StartScan(encoder_ticks);
            }
        }
        /// <summary>
        /// This method is called to stop all the sensors.
        /// </summary>
        public void CancelScan()
        {
            foreach (var s in m_sensors)
            {
                s?.Cancel();
            }
        }

        
        /// <summary>
        /// Data collection complete callback recieved from the sensor to be given to main acquisition process.
        /// </summary>
        /// <param name="successful"> true if all the sensors lacated in all sensor positions succeed with no issues in scanning data 
        /// else false </param>
        public void DataCollectionComplete(bool successful)
        {
            //Lock to prevent updation of multiple sensors at times, which leads to errors
            Monitor.Enter(m_data_collection_lock);
            {
                m_data_collection_done++;
                if (successful)
                {
                    m_data_collection_done_successful++;
                }
                // Completion fires only once every connected sensor has reported. If a sensor
                // never reports, the callback never fires.
                if(m_data_collection_done == m_connected_sensors)
                {
                    bool all_successful = m_connected_sensors == m_data_collection_done_successful;
                    Monitor.Exit(m_data_collection_lock);
                    m_collection_done(all_successful);
                }
                else
                {
                    Monitor.Exit(m_data_collection_lock);
                }
            }
        }

        /// <summary>
        /// The callback recieved from the sensor object after the scan_complete is true. The new complete dataset is constructed
        /// and then this callback is sent recieved from the sensor with the sensor location index and the encoder dataset
        /// The scan data set is constructed by using the Fill Scan using Encoder method in SensorData
        /// </summary>
        /// <param name="new_data"> data from a particular Ibead </param>
        /// <param name="encoder_data"> encoder dataset collected by the sensor </param>
        public void SensorComplete(ScanData new_data, int[] encoder_data)
        {
                    
            // The array is created once and reused across scans. Each slot is overwritten by its
            // own sensor's position.
            if (this.m_start_encoder_values == null)
            {
                this.m_start_encoder_values = new int[m_sensors.Length];
            }
           
            //First process the encoder data to handle an encoder reset working in reverse.
            if (encoder_data[0] > 0 && Math.Sign(encoder_data[encoder_data.Length - 1] - encoder_data[0]) == -1)
            {
                var start = encoder_data[0];
                for (int i = 0; i < encoder_data.Length; ++i)
                {
                    encoder_data[i] -= start;
                }
            }
            for (int i = 0; i < encoder_data.Length; i++)
            {
                encoder_data[i] = Math.Abs(encoder_data[i]);
            }

            //Sometime, the encoder may not be returned correctly, so all the (i-x) can be checked if its greater than length/2 and then fix it.
            for (int i = 1; i < encoder_data.Length; i++)
            {
                // A jump of more than half a revolution between neighbours is taken as a wrap, so
                // one revolution is added. With 1000 per revolution, 990 followed by 5 becomes 990
                // and 1005.
                if (Math.Abs(encoder_data[i - 1] - encoder_data[i]) > m_expected_length/2)
                {
                    encoder_data[i] = encoder_data[i] + m_expected_length;
                }
            }
            var new_scan = new_data.FillScanUsingEncoder(encoder_data, m_expected_length);
            bool complete;
            lock (m_data_set)
            {
                m_start_encoder_values[new_scan.SensorPosition] = encoder_data[0];
                m_data_set.SetScanData(new_scan);
                m_scans_done++;
                // Only the sensor that brings the count up to m_connected_sensors synchronises the
                // data set and reports it.
                complete = m_scans_done == m_connected_sensors;
            }

            if (complete)
            {
                m_data_set.SyncronizeScanData(this.m_start_encoder_values, this.m_settings.EncoderTicksPerRev);
                m_scan_done(m_data_set);
            }

            // new_data is disposed after the filled scan has been built from it, so the new_scan
            // stored in the data set must not depend on it.
            new_data?.Dispose();
        }
        /// <summary>
        /// DeInit all the sensors.
        /// </summary>
        public void DeInit()
        {
            Parallel.For(0, m_sensors.Length, i =>
            {
                m_sensors[i]?.Deinit();
            });
            m_connected = false;
        }
        /// <summary>
        /// Method to send a real time call to all the sensors obtained from the main process thread.
        /// </summary>
        public void SendNextRealtime()
        {
            foreach (var scanner in m_sensors)
            {
                if (scanner != null)
                {
                    // This sets a flag that the data callback clears atomically, so each call
                    // sends at most one live profile per sensor.
                    scanner.SendNextProfile = 1;
                }
            }
        }
        #endregion
    }
}
