// Stand-in for the laser sensor driver (ManagedCalibration), which needs the sensor hardware: one
// buffer of profiles in unmanaged, zeroed memory.
using System;
using System.Runtime.InteropServices;

namespace ManagedCalibration
{
    public unsafe class HighSpeedXYBufferManagedCallback
    {
        public enum DataModeValue
        {
            ExtendedRange = 1001
        }

        private int m_columns;
        private int m_profiles;
        private int* m_memory;

        public HighSpeedXYBufferManagedCallback(int columns, int profiles, bool use_intensity, bool use_rangels, int data_mode)
        {
            m_columns = columns;
            m_profiles = profiles;
            long count = (long)profiles * (2 + 2 * columns);
            m_memory = (int*)Marshal.AllocHGlobal(new IntPtr(count * sizeof(int)));
            for (long i = 0; i < count; i++)
            {
                m_memory[i] = 0;
            }
        }

        public int rows()
        {
            return m_profiles;
        }

        public int getProfiles()
        {
            return m_profiles;
        }

        /// <summary>
        /// One encoder count per profile.
        /// </summary>
        public int* position()
        {
            return m_memory;
        }

        /// <summary>
        /// The number of points of each profile.
        /// </summary>
        public int* columns()
        {
            return m_memory + m_profiles;
        }

        public int* x(int profile)
        {
            return m_memory + 2 * m_profiles + (long)profile * m_columns;
        }

        public int* y(int profile)
        {
            return m_memory + 2 * m_profiles + (long)(m_profiles + profile) * m_columns;
        }

        internal void Free()
        {
            if (m_memory != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_memory);
                m_memory = null;
            }
        }
    }
}
