// Stand-in for the laser sensor driver (ManagedCalibration), which needs the sensor hardware: a
// sensor's calibration, kept as "Key Value" lines in a text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ManagedCalibration
{
    public class FastCameraCalibrationManaged
    {
        private Dictionary<string, string> m_values = new Dictionary<string, string>
        {
            { "NearCalibrationRange", "188000" },
            { "FarCalibrationRange", "312000" },
            { "IVPUseCenterOfGravity", "False" },
            { "ADBits", "5" },
            { "RowLimitFirst", "0" },
            { "RowLimitLast", "511" },
        };

        public FastCameraCalibrationManaged(string file)
        {
            if (File.Exists(file))
            {
                foreach (var line in File.ReadAllLines(file).Where(l => l.Contains(' ')))
                {
                    m_values[line.Substring(0, line.IndexOf(' '))] = line.Substring(line.IndexOf(' ') + 1).Trim();
                }
            }
        }

        public void WriteToFile(string file)
        {
            File.WriteAllLines(file, m_values.Select(v => v.Key + " " + v.Value));
        }

        private int Get(string key)
        {
            return int.Parse(m_values[key]);
        }

        public void SetIVPUseCenterOfGravity(bool use)
        {
            m_values["IVPUseCenterOfGravity"] = use.ToString();
        }

        public void SetADBits(int bits)
        {
            m_values["ADBits"] = bits.ToString();
        }

        public void SetRowLimits(int first, int last)
        {
            m_values["RowLimitFirst"] = first.ToString();
            m_values["RowLimitLast"] = last.ToString();
        }

        public void SetFarCalibrationRange(int range)
        {
            m_values["FarCalibrationRange"] = range.ToString();
        }

        public void SetNearCalibrationRange(int range)
        {
            m_values["NearCalibrationRange"] = range.ToString();
        }

        public void GetYRange(out int min, out int max)
        {
            min = Get("NearCalibrationRange");
            max = Get("FarCalibrationRange");
        }

        public void MakePositive()
        {
            SetNearCalibrationRange(Math.Abs(Get("NearCalibrationRange")));
            SetFarCalibrationRange(Math.Abs(Get("FarCalibrationRange")));
        }

        /// <summary>
        /// The Y seen at an imager column: from the near range at column 0 to the far range at 4088.
        /// </summary>
        public double CalcY(int col, int row)
        {
            int near = Get("NearCalibrationRange");
            return near + (Get("FarCalibrationRange") - near) * (double)col / 4088;
        }

        /// <summary>
        /// The field widens with range: -y/2 to y/2.
        /// </summary>
        public void GetXRangeAtY(int y, out int low, out int high)
        {
            low = -y / 2;
            high = y / 2;
        }
    }
}
