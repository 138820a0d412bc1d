/*
 * Sets the sensors up from the settings file named by the first argument, prints one live profile
 * from each sensor, then scans and prints a summary of each sensor's height grid. The
 * SensorManager gets four callbacks: live profiles and errors are printed, a finished scan set is
 * stored in result, and a failed data collection is printed. A ManualResetEventSlim joins the
 * callbacks to Main, which waits on it after starting the scan. Setup must succeed before the
 * sensors are listed, and DeInit runs only on the path that got past setup.
 */
using System;
using System.Threading;
using BytewiseSetting;
using ScanDataLib;
using TeldeRa;

namespace ScanExample
{
    /// <summary>
    /// Does the part of the program above the library: sets the sensors up from a settings file,
    /// shows one live profile from each and scans the tire.
    /// Usage: ScanExample.exe settings.xml [encoder ticks]
    /// </summary>
    public static unsafe class Program
    {
        public static int Main(string[] args)
        {
            var settings = new BytewiseSettingsTemplateImp(args[0]);
            // The optional second argument overrides the tick count; without it the General
            // setting is used, or 4000 when the key is missing.
            int ticks = args.Length > 1 ? int.Parse(args[1]) : settings.EncoderTicksPerRev;
            ScanDataSet result = null;
            var done = new ManualResetEventSlim();
            var manager = new SensorManager(settings,
                (x, y, columns, encoder, registration, index, ticks_ratio, seconds_per_rev) =>
                    Console.WriteLine("Live profile from sensor {0}: {1} points at encoder {2}, first point ({3}, {4})", index, columns, encoder, x[0], y[0]),
                (index, code) => Console.WriteLine("Sensor {0} error {1}", index, code),
                set =>
                {
                    // The scan set arrives on a callback thread, so it is stored before the event
                    // is set and Main reads it only after waking.
                    result = set;
                    done.Set();
                },
                successful =>
                {
                    Console.WriteLine("Data collection complete: {0}", successful);
                    // A successful collection does not release the wait, because the scan-set
                    // callback does that once the set is ready; only a failure releases it here.
                    if (!successful)
                    {
                        done.Set();
                    }
                },
                new ISensorPosition[] { new DummySensorEncoderPos(), new DummySensorEncoderPos(), new DummySensorEncoderPos() },
                new SensorFactory<BytewiseSensor>(settings, new ScanResult(), 100),
                true);

            // Result blocks until the setup task finishes; on false the program exits with code 1
            // before any scan.
            if (!manager.AsyncGetSensors().Result)
            {
                Console.WriteLine("The sensors could not be set up.");
                return 1;
            }
            // Slots can hold null, and those are skipped.
            foreach (var sensor in manager.m_sensors)
            {
                if (sensor != null)
                {
                    Console.WriteLine("Sensor {0} set up at {1}", sensor.GetSensorLocationIndex, sensor.GetIP());
                    sensor.UpdateRegistrationAfterMovement();
                }
            }
            manager.SendNextRealtime();
            // Gives the live-profile callbacks half a second to print before the scan starts.
            Thread.Sleep(500);

            manager.StartScan(ticks);
            // The wait is bounded by ScanTimeOut plus 5000 ms; if neither callback fires, result
            // stays null and the loop below prints nothing.
            done.Wait(settings.ScanTimeOut + 5000);
            for (int i = 0; result != null && i < manager.m_sensors.Length; i++)
            {
                ScanData scan = result.GetScanData(i);
                if (scan == null)
                {
                    continue;
                }
                float* data = scan.GetDataArray();
                int filled = 0;
                for (int c = 0; c < scan.Columns * scan.Rows; c++)
                {
                    // Cells holding float.MaxValue are counted as empty.
                    if (data[c] != float.MaxValue)
                    {
                        filled++;
                    }
                }
                // The grid is track-major, so with 19 tracks of 1000 columns, 19 / 2 = 9 and
                // middle = 9000, the first cell of track 9; middle + 500 is column 500 of that
                // track.
                int middle = scan.Rows / 2 * scan.Columns;
                Console.WriteLine("Sensor {0}: {1} columns x {2} tracks, {3} cells filled; middle track height {4} at column 0, {5} at column {6}",
                    i, scan.Columns, scan.Rows, filled, data[middle], data[middle + scan.Columns / 2], scan.Columns / 2);
            }
            manager.DeInit();
            return 0;
        }
    }
}
