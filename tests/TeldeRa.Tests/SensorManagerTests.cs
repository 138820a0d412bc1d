using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using BytewiseSetting;
using ManagedCalibration;
using ScanDataLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeRa.Tests
{
    /// <summary>
    /// Each test writes a settings file into its own working folder and joins SensorManager, the
    /// factory and the sensors as the program does, on the driver stand-in.
    /// </summary>
    public unsafe class SensorManagerTests : IDisposable
    {
        /// <summary>
        /// Mixes the two key forms, Location_IP=address and address_Location=index, giving bottom
        /// .10, top .11 at index 1 and radial .12 at index 2.
        /// </summary>
        private const string AllSensors = "Bottom_IP=127.0.0.10;127.0.0.11_Location=1;127.0.0.12_Location=2";
        private readonly string m_previous_dir = Environment.CurrentDirectory;
        private readonly TextWriter m_out = Console.Out;
        private readonly StringWriter m_log = new StringWriter();
        private readonly List<string> m_errors = new List<string>();
        private readonly List<bool> m_collections = new List<bool>();
        private readonly List<ScanDataSet> m_scans = new List<ScanDataSet>();
        /// <summary>
        /// Each live profile is recorded as index, encoder, column count, x[0], y[0].
        /// </summary>
        private readonly List<int[]> m_profiles = new List<int[]>();
        private SensorManager m_manager;

        private class Position : ISensorPosition
        {
            public double X, Y;
            public double GetXEncoderPosition() { return X; }
            public double GetYEncoderPosition() { return Y; }
        }

        public SensorManagerTests()
        {
            // Relative paths such as settings.xml, registration, calibration and dump files all
            // land in this new folder, so no test sees another's files.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Synchronized because sensor threads log concurrently; tests later search m_log for
            // event text.
            Console.SetOut(TextWriter.Synchronized(m_log));
            HighSpeedSensorManaged.ConnectedIPAddresses.Clear();
            HighSpeedSensorManaged.TicksPerProfile = 4;
            HighSpeedSensorManaged.Surface = HighSpeedSensorManaged.DefaultSurface;
        }

        public void Dispose()
        {
            // m_manager is null when Start never ran, and DeInit is called only when a sensor
            // array exists.
            if (m_manager?.m_sensors != null)
            {
                m_manager.DeInit();
            }
            Console.SetOut(m_out);
            string dir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = m_previous_dir;
            // An IOException during deletion is swallowed, leaving the folder behind.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private static string Group(string name, string pairs)
        {
            // Turns "K=V;K=V" into Setting elements and drops empty pieces, so Group("General",
            // ";ScanBuffers=40") yields one Setting with Key ScanBuffers and Value 40.
            return "<Group Name=\"" + name + "\">" + string.Concat(pairs.Split(';').Where(p => p != "")
                .Select(p => "<Setting Key=\"" + p.Split('=')[0] + "\" Value=\"" + p.Split('=')[1] + "\"/>")) + "</Group>";
        }

        private static string Settings(string general = "", string locations = AllSensors, string sensor = "", string extra = "")
        {
            // The caller's pairs come before the appended ScanBuffers=40, and
            // SettingsStore.GetString returns the first match in file order, so a caller's
            // ScanBuffers=5 wins. A null locations leaves out the SensorLocation group.
            return "<Settings>" + Group("General", general + ";ScanBuffers=40") + (locations == null ? "" : Group("SensorLocation", locations))
                + string.Concat(new[] { "Bottom", "Top", "Radial" }.Select(l => Group(l + "_Sensor_Settings", sensor + ";ExposureTime=0.0001;NumOfTracks=19")))
                + extra + "</Settings>";
        }

        /// <summary>
        /// T picks the sensor class that the factory creates. Positions default to three dummies
        /// and the result defaults to an empty ScanResult. The return value is the setup outcome,
        /// awaited synchronously.
        /// </summary>
        private bool Start<T>(string settings_xml, ISensorPosition[] positions = null, ScanResult result = null) where T : ISensor
        {
            File.WriteAllText("settings.xml", settings_xml);
            var settings = new BytewiseSettingsTemplateImp("settings.xml");
            m_manager = new SensorManager(settings,
                (x, y, columns, encoder, registration, index, a, b) => { lock (m_profiles) { m_profiles.Add(new[] { index, encoder, columns, x[0], y[0] }); } },
                (index, code) => { lock (m_errors) { m_errors.Add(index + ":" + code); } },
                set => { lock (m_scans) { m_scans.Add(set); } },
                ok => { lock (m_collections) { m_collections.Add(ok); } },
                positions ?? new ISensorPosition[] { new DummySensorEncoderPos(), new DummySensorEncoderPos(), new DummySensorEncoderPos() },
                new SensorFactory<T>(settings, result ?? new ScanResult(), 100),
                true);
            return m_manager.AsyncGetSensors().Result;
        }

        /// <summary>
        /// Polls every 10 ms until the deadline, then checks once more so that a condition met at
        /// the deadline still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        private ScanDataSet Scan()
        {
            m_manager.StartScan(4000);
            // Stops waiting either on a scan set or on a failed collection, so a fault fails the
            // asserts below instead of timing out.
            Assert.True(WaitFor(() => m_scans.Count == 1 || m_collections.Contains(false)));
            // Lets any late callbacks arrive before asserting exactly one successful collection
            // and one set.
            Thread.Sleep(200);
            Assert.Equal(new[] { true }, m_collections);
            Assert.Single(m_scans);
            return m_scans[0];
        }

        /// <summary>
        /// 19 tracks of 10000 from -90000, flipped: track t holds x band (19 - t) / 2 of the surface,
        /// and column k encoder count 4k.
        /// </summary>
        private static void AssertSurface(ScanData scan)
        {
            Assert.Equal(1000, scan.Columns);
            Assert.Equal(19, scan.Rows);
            float* data = scan.GetDataArray();
            for (int t = 0; t < 19; t++)
            {
                for (int k = 0; k < 1000; k++)
                {
                    // For example, t = 0 gives 19 / 2 = 9 and 9 % 2 = 1, so the value is 152000,
                    // plus 5000 for k < 100 (counts below 400); t = 2 gives 8 % 2 = 0, so the
                    // value is 150000.
                    Assert.Equal(150000 + (19 - t) / 2 % 2 * 2000 + (k < 100 ? 5000 : 0), data[t * 1000 + k]);
                }
            }
        }

        [Fact]
        public void SetsUpSensorsFromBothKeyForms()
        {
            Assert.True(Start<BytewiseSensor>(Settings()));
            Assert.Equal(3, m_manager.ConnectedSensors);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal("127.0.0.1" + i, m_manager.m_sensors[i].GetIP());
                Assert.Equal(i, (int)m_manager.m_sensors[i].GetSensorLocationIndex);
                // 0.0001 comes from the ExposureTime that Settings appends to every sensor group.
                Assert.Equal(0.0001, m_manager.m_sensors[i].GetExposureTime());
            }
        }

        [Fact]
        public void ScansATireLinedUpByEncoder()
        {
            // Written before Start so that setup reads it; in the six-value matrix form these
            // values exchange x and y, yet the radial scan must still match the same surface.
            File.WriteAllText("Registration_Radial.txt", "0,1,1,0,0,0");
            Assert.True(Start<BytewiseSensor>(Settings()));
            foreach (var sensor in m_manager.m_sensors)
            {
                sensor.UpdateRegistrationAfterMovement();
            }
            // The scan starts mid-revolution, so its encoder values wrap.
            Thread.Sleep(150);
            var set = Scan();
            for (int i = 0; i < 3; i++)
            {
                AssertSurface(set.GetScanData(i));
            }
        }

        [Fact]
        public void TracksFollowTheFractionalSpacing()
        {
            // With height equal to x, each cell holds the mean x of the points that fall in its
            // track, which the loop recomputes.
            HighSpeedSensorManaged.Surface = (encoder, x) => x;
            Assert.True(Start<BytewiseSensor>(Settings("", "Bottom_IP=127.0.0.10", "NumOfTracks=200")));
            var scan = Scan().GetScanData(0);
            double spacing = scan.GetTrackSpacing();
            var xs = Enumerable.Range(0, 1024).Select(i => -100000 + (int)(200000L * i / 1023)).ToArray();
            for (int t = 0; t < 199; t++)
            {
                // Track t covers the band starting at Y1 + spacing * (199 - t), so track 0 is the
                // highest band; precision 0 compares the values rounded to whole numbers.
                double low = scan.Y1 + spacing * (199 - t);
                Assert.Equal(xs.Where(x => x >= low && x < low + spacing).Average(), scan.GetDataArray()[t * 1000 + 500], 0);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AReverseScanFromAPositiveCountTakesOneRevolution(bool unregistered)
        {
            // A staircase over the revolution: each column holds the step of its own encoder count,
            // and a column interpolated between steps shows.
            HighSpeedSensorManaged.Surface = (count, x) => (count % 4000 + 4000) % 4000 / 400 * 1000;
            string settings = Settings("", "Bottom_IP=127.0.0.10", "ExposureTime=0.002");
            Assert.True(unregistered ? Start<UnregisteredSensor>(settings) : Start<BytewiseSensor>(settings));
            // Asks for a live profile and returns the encoder of the latest one recorded, or -1
            // before any arrives.
            Func<int> encoder = () =>
            {
                m_manager.SendNextRealtime();
                lock (m_profiles) { return m_profiles.Count == 0 ? -1 : m_profiles[m_profiles.Count - 1][1]; }
            };
            // The tire turns forward past count 1200, then back, so the scan starts at a positive count.
            Assert.True(WaitFor(() => encoder() >= 1200));
            int turned = encoder();
            HighSpeedSensorManaged.TicksPerProfile = -4;
            Assert.True(WaitFor(() => encoder() < turned));
            float* data = Scan().GetScanData(0).GetDataArray();
            for (int t = 0; t < 19; t++)
            {
                // Sorted, each track must hold each step 0, 1000, … 9000 exactly 100 times, so any
                // column given a value between two steps fails.
                Assert.Equal(Enumerable.Range(0, 1000).Select(k => (float)(k / 100 * 1000)), Enumerable.Range(0, 1000).Select(k => data[t * 1000 + k]).OrderBy(v => v));
            }
        }

        [Fact]
        public void SendsOneLiveProfilePerSensor()
        {
            Assert.True(Start<BytewiseSensor>(Settings()));
            m_manager.SendNextRealtime();
            // One live profile is expected from each of the three sensors.
            Assert.True(WaitFor(() => m_profiles.Count == 3));
            Thread.Sleep(100);
            Assert.Equal(new[] { 0, 1, 2 }, m_profiles.Select(p => p[0]).OrderBy(i => i));
            foreach (var p in m_profiles)
            {
                // Skip(2) leaves the column count, x[0] and y[0]: 1024 points, first x -100000,
                // and the default height at that profile's encoder.
                Assert.Equal(new[] { 1024, -100000, HighSpeedSensorManaged.DefaultSurface(p[1], -100000) }, p.Skip(2));
            }
        }

        [Fact]
        public void SimulatedSensorsReplayTheStoredScan()
        {
            var result = new ScanResult { m_scan_set = new ScanDataSet(3) };
            for (int i = 0; i < 3; i++)
            {
                // Stored with 1000 columns, 5 tracks and sensor position i, which picks the slot
                // in the set; values c + i * 10000 differ between sensors.
                var stored = new ScanData(1000, 5, 0, 360, -90000, 90000, i, i, Matrix.Identity);
                for (int c = 0; c < 5000; c++)
                {
                    stored.GetDataArray()[c] = c + i * 10000;
                }
                result.m_scan_set.SetScanData(stored);
            }
            // SimulateData makes the factory build replaying sensors, and a null locations omits
            // the SensorLocation group.
            Assert.True(Start<BytewiseSensor>(Settings("SimulateData=true", null), null, result));
            Assert.True(WaitFor(() =>
            {
                m_manager.SendNextRealtime();
                // 999 is the stored value at index 999 of sensor 0's grid.
                lock (m_profiles) { return m_profiles.Any(p => p[0] == 0 && p[4] == 999); }
            }));
            var set = Scan();
            for (int i = 0; i < 3; i++)
            {
                for (int c = 0; c < 5000; c++)
                {
                    Assert.Equal(result.m_scan_set.GetScanData(i).GetDataArray()[c], set.GetScanData(i).GetDataArray()[c]);
                }
            }
        }

        [Fact]
        public void UnregisteredSensorUpdatesCalibrationAndScans()
        {
            // Radial only, with serial 77 given through the extra SensorCamera group; the test
            // expects a calibration file named after that serial.
            Assert.True(Start<UnregisteredSensor>(Settings("TreadMode=1", "Radial_IP=127.0.0.12", "", Group("SensorCamera", "127.0.0.12_Serial=77"))));
            var calibration = File.ReadAllLines("Fast6CameraCalibration77.txt");
            Assert.Contains("FarCalibrationRange 312000", calibration);
            Assert.Contains("IVPUseCenterOfGravity True", calibration);
            AssertSurface(Scan().GetScanData(2));
            // Exactly one encoder dump file is expected for slot 2.
            Assert.Single(Directory.GetFiles(".", "scan_2_encoder_dump_*.txt"));
        }

        [Fact]
        public void FieldOfViewComesFromTheCalibration()
        {
            // Negative ranges; the expected corners are positive, with near 100000 at the bottom
            // and far 300000 at the top, and half-widths y / 2 of 50000 and 150000.
            File.WriteAllText("Fast6CameraCalibration11.txt", "NearCalibrationRange -100000\nFarCalibrationRange -300000\n");
            Assert.True(Start<BytewiseSensor>(Settings("", "Top_IP=127.0.0.11")));
            var fov = m_manager.m_sensors[1].GetFOV();
            Assert.Equal(new System.Windows.Point(-150000, 300000), fov.TopLeft);
            Assert.Equal(new System.Windows.Point(150000, 300000), fov.TopRight);
            Assert.Equal(new System.Windows.Point(-50000, 100000), fov.BottomLeft);
            Assert.Equal(new System.Windows.Point(50000, 100000), fov.BottomRight);
        }

        [Fact]
        public void RegistrationIsReadAndMovedByTheEncoders()
        {
            // Scale 2 with offset (10, 20); after movement with encoder position (5, 7) the offset
            // is expected to be (15, 27).
            File.WriteAllText("Registration_Bottom.txt", "2,0,0,2,10,20");
            Assert.True(Start<BytewiseSensor>(Settings("", "Bottom_IP=127.0.0.10"), new ISensorPosition[] { new Position { X = 5, Y = 7 } }));
            var sensor = m_manager.m_sensors[0];
            Assert.Equal(new Matrix(2, 0, 0, 2, 10, 20), sensor.Registration);
            sensor.UpdateRegistrationAfterMovement();
            Assert.Equal(new Matrix(2, 0, 0, 2, 15, 27), sensor.RegistrationMotorMatrix);
        }

        [Fact]
        public void ExposureTimeSetsTheDriverPace()
        {
            Assert.True(Start<BytewiseSensor>(Settings("", "Bottom_IP=127.0.0.10")));
            var sensor = m_manager.m_sensors[0];
            sensor.SetExposureTime(0.003);
            Assert.Equal(0.003, sensor.GetExposureTime());
            var stamp = sensor.GetProfileTimeStamp();
            Assert.True(WaitFor(() => sensor.GetProfileTimeStamp() != stamp));
            stamp = sensor.GetProfileTimeStamp();
            Assert.True(WaitFor(() => sensor.GetProfileTimeStamp() != stamp));
            // The test expects consecutive profile timestamps at this exposure to be 250 to 2000
            // ms apart.
            Assert.InRange((sensor.GetProfileTimeStamp() - stamp).TotalMilliseconds, 250, 2000);
        }

        [Fact]
        public void WatchdogReportsAStoppedSensorWhichThenRestarts()
        {
            // A 300 ms watchdog; stopping the sensor must produce error 03 for index 0 and a
            // Connection Lost log line.
            Assert.True(Start<BytewiseSensor>(Settings("SensorDisconnectTimeout=300", "Bottom_IP=127.0.0.10")));
            var sensor = m_manager.m_sensors[0];
            sensor.StopSensor();
            Assert.True(WaitFor(() => m_errors.Contains("0:03")));
            Assert.Contains("Sensor_0 Connection Lost", m_log.ToString());
            var stamp = sensor.GetProfileTimeStamp();
            sensor.RestartSensor();
            Assert.True(WaitFor(() => sensor.GetProfileTimeStamp() != stamp));
            // After DeInit, the timestamp must stay still for 100 ms, showing the stream has
            // ended.
            m_manager.DeInit();
            stamp = sensor.GetProfileTimeStamp();
            Thread.Sleep(100);
            Assert.Equal(stamp, sensor.GetProfileTimeStamp());
        }

        [Fact]
        public void CancelHandsBackTheProfilesCollectedSoFar()
        {
            // Cancelling a registered scan must still hand back a set within a second, with a
            // successful collection and no errors.
            Assert.True(Start<BytewiseSensor>(Settings("", "Bottom_IP=127.0.0.10", "ExposureTime=0.002")));
            var start = DateTime.Now;
            m_manager.StartScan(4000);
            Thread.Sleep(500);
            m_manager.CancelScan();
            Assert.True(WaitFor(() => m_scans.Count == 1, 1000));
            Assert.True((DateTime.Now - start).TotalMilliseconds < 2000);
            Assert.Equal(new[] { true }, m_collections);
            Assert.Empty(m_errors);
        }

        [Fact]
        public void CancelReportsTheUnregisteredScanCancelled()
        {
            // The unregistered sensor instead reports a failed collection and error 06 on cancel.
            Assert.True(Start<UnregisteredSensor>(Settings("", "Bottom_IP=127.0.0.10", "ExposureTime=0.002")));
            m_manager.StartScan(4000);
            Thread.Sleep(500);
            m_manager.CancelScan();
            Assert.True(WaitFor(() => m_collections.Count == 1 && m_errors.Count == 1));
            Assert.Equal(new[] { false }, m_collections);
            Assert.Equal(new[] { "0:06" }, m_errors);
        }

        [Theory]
        [InlineData("BottomIP=127.0.0.10", 3, null)]
        [InlineData("127.0.0.10_Location=bottom", 3, null)]
        [InlineData("Bottom_IP=127.0.0.10;Top_IP=127.0.0.11", 1, "1:04")]
        [InlineData(null, 3, null)]
        public void SetupFails(string locations, int positions, string error)
        {
            Assert.False(Start<BytewiseSensor>(Settings("", locations), Enumerable.Repeat<ISensorPosition>(new DummySensorEncoderPos(), positions).ToArray()));
            Assert.Equal(error == null ? new string[0] : new[] { error }, m_errors);
        }

        [Fact]
        public void DiscoverySetsUpOnlyTheKnownAddresses()
        {
            HighSpeedSensorManaged.ConnectedIPAddresses.AddRange(new[] { "192.168.0.10", "192.168.0.11", "192.168.0.12", "127.0.0.5" });
            Assert.True(Start<BytewiseSensor>(Settings("", null)));
            Assert.Equal(3, m_manager.ConnectedSensors);
            Assert.Equal(new[] { "192.168.0.10", "192.168.0.11", "192.168.0.12" }, m_manager.m_sensors.Select(s => s.GetIP()));
        }

        [Theory]
        [InlineData("", 0, "08", "SENSOR_STATIC_ENCODER")]
        [InlineData("ScanTimeOut=50", 4, "05", "SENSOR_TIMEOUT_ERROR")]
        public void ScanFaultsAreReported(string general, int ticks_per_profile, string code, string status)
        {
            HighSpeedSensorManaged.TicksPerProfile = ticks_per_profile;
            Assert.True(Start<BytewiseSensor>(Settings(general, "Bottom_IP=127.0.0.10")));
            AssertScanFault(code, status);
        }

        [Fact]
        public void BufferOverrunIsReportedAndTheNextScanThatFitsSucceeds()
        {
            // Five buffers overrides the appended 40, and a 4000-tick scan at 4 ticks per profile
            // is 1000 profiles, which must overrun them.
            Assert.True(Start<BytewiseSensor>(Settings("ScanBuffers=5", "Bottom_IP=127.0.0.10")));
            AssertScanFault("09", "SENSOR_SCAN_BUFFER_EXCEEDED");
            m_collections.Clear();
            m_errors.Clear();
            // At 20 ticks a revolution is 200 profiles, and the next scan must fit yet still yield
            // 1000 columns.
            HighSpeedSensorManaged.TicksPerProfile = 20;
            Assert.Equal(1000, Scan().GetScanData(0).Columns);
            Assert.Empty(m_errors);
        }

        private void AssertScanFault(string code, string status)
        {
            m_manager.StartScan(4000);
            Assert.True(WaitFor(() => m_collections.Count == 1 && m_errors.Count == 1));
            Assert.Equal(new[] { false }, m_collections);
            Assert.Equal(new[] { "0:" + code }, m_errors);
            Assert.True(m_manager.ErrorOccurred);
            // The status name reaches m_log through the event manager's log output.
            Assert.Contains(status, m_log.ToString());
            Assert.Empty(m_scans);
            // The sensor goes on streaming after the fault.
            var stamp = m_manager.m_sensors[0].GetProfileTimeStamp();
            Assert.True(WaitFor(() => m_manager.m_sensors[0].GetProfileTimeStamp() != stamp));
        }
    }
}
