// Replacement for the ScanDataLib library, which is not in this repository: the height grid of a
// scan, the data set of all sensors' scans and the program's shared scan result.
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace ScanDataLib
{
    /// <summary>
    /// A grid of Rows tracks by Columns profiles in unmanaged memory, track-major: track t, column c
    /// is at t * Columns + c. float.MaxValue marks a cell with no sample.
    /// </summary>
    public unsafe class ScanData : IDisposable
    {
        private float* m_data;
        private double m_x1;
        private double m_x2;
        private double m_y2;
        private int m_serial_number;
        private Matrix m_transform;

        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public double Y1 { get; private set; }
        public int SensorPosition { get; private set; }

        public ScanData(int columns, int rows, double x1, double x2, double y1, double y2, int serial_number, int sensor_position, Matrix transform)
        {
            Columns = columns;
            Rows = rows;
            m_x1 = x1;
            m_x2 = x2;
            Y1 = y1;
            m_y2 = y2;
            m_serial_number = serial_number;
            SensorPosition = sensor_position;
            m_transform = transform;
            m_data = (float*)Marshal.AllocHGlobal(sizeof(float) * columns * rows);
        }

        public float* GetDataArray()
        {
            return m_data;
        }

        public double GetTrackSpacing()
        {
            return (m_y2 - Y1) / (Rows - 1);
        }

        private ScanData NewLike(int columns)
        {
            return new ScanData(columns, Rows, m_x1, m_x2, Y1, m_y2, m_serial_number, SensorPosition, m_transform);
        }

        public ScanData Clone()
        {
            var copy = NewLike(Columns);
            Buffer.MemoryCopy(m_data, copy.m_data, sizeof(float) * Columns * Rows, sizeof(float) * Columns * Rows);
            return copy;
        }

        /// <summary>
        /// A new scan of length columns: profile c goes to column (encoder_data[c] - encoder_data[0])
        /// modulo length, several in one cell give their mean, and a column no profile reached is
        /// interpolated per track between the nearest reached columns around the revolution.
        /// </summary>
        public ScanData FillScanUsingEncoder(int[] encoder_data, int length)
        {
            var result = NewLike(length);
            var sums = new double[length * Rows];
            var counts = new int[length * Rows];
            var reached = new bool[length];
            int profiles = Math.Min(Columns, encoder_data.Length);
            for (int c = 0; c < profiles; c++)
            {
                int column = ((encoder_data[c] - encoder_data[0]) % length + length) % length;
                reached[column] = true;
                for (int t = 0; t < Rows; t++)
                {
                    float value = m_data[t * Columns + c];
                    if (value != float.MaxValue)
                    {
                        sums[t * length + column] += value;
                        counts[t * length + column]++;
                    }
                }
            }
            float* data = result.m_data;
            for (int i = 0; i < length * Rows; i++)
            {
                data[i] = counts[i] > 0 ? (float)(sums[i] / counts[i]) : float.MaxValue;
            }
            if (Array.IndexOf(reached, true) < 0)
            {
                return result;
            }
            for (int column = 0; column < length; column++)
            {
                if (reached[column])
                {
                    continue;
                }
                int before = 1, after = 1;
                while (!reached[(column - before + length) % length]) { before++; }
                while (!reached[(column + after) % length]) { after++; }
                for (int t = 0; t < Rows; t++)
                {
                    float a = data[t * length + (column - before + length) % length];
                    float b = data[t * length + (column + after) % length];
                    data[t * length + column] = (a == float.MaxValue || b == float.MaxValue) ? float.MaxValue : (float)(a + (b - a) * before / (before + after));
                }
            }
            return result;
        }

        public void Dispose()
        {
            if (m_data != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_data);
                m_data = null;
            }
        }
    }

    /// <summary>
    /// One scan slot per sensor position.
    /// </summary>
    public unsafe class ScanDataSet
    {
        private ScanData[] m_scans;

        public ScanDataSet(int count)
        {
            m_scans = new ScanData[count];
        }

        public void SetScanData(ScanData scan)
        {
            m_scans[scan.SensorPosition] = scan;
        }

        public ScanData GetScanData(int index)
        {
            return m_scans[index];
        }

        /// <summary>
        /// Rotates each scan's columns by its own start encoder value, so that column k of every
        /// scan is encoder position k.
        /// </summary>
        public void SyncronizeScanData(int[] start_encoder_values, int encoder_ticks_per_rev)
        {
            foreach (var scan in m_scans)
            {
                if (scan == null || scan.Columns == 0)
                {
                    continue;
                }
                int columns = scan.Columns;
                int shift = (start_encoder_values[scan.SensorPosition] % columns + columns) % columns;
                float* data = scan.GetDataArray();
                var row = new float[columns];
                for (int t = 0; t < scan.Rows; t++)
                {
                    for (int c = 0; c < columns; c++)
                    {
                        row[(c + shift) % columns] = data[t * columns + c];
                    }
                    for (int c = 0; c < columns; c++)
                    {
                        data[t * columns + c] = row[c];
                    }
                }
            }
        }
    }

    /// <summary>
    /// The program's shared scan result, which the simulated sensors replay.
    /// </summary>
    public class ScanResult
    {
        public ScanDataSet m_scan_set;
    }
}
