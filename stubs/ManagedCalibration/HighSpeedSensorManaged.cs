// Stand-in for the laser sensor driver (ManagedCalibration), which needs the sensor hardware: one
// sensor that streams profiles of a turning tire from a background thread. It opens no network
// connection; its address is only a name.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ManagedCalibration
{
    public delegate void XYBufferCallback(HighSpeedXYBufferManagedCallback buffer, HighSpeedSensorManaged sensor);

    public unsafe class HighSpeedSensorManaged
    {
        /// <summary>
        /// The addresses of the sensors on the stand-in's network; empty unless a test sets it.
        /// </summary>
        public static List<string> ConnectedIPAddresses = new List<string>();
        public static int TicksPerProfile = 4;
        public static int TicksPerRevolution = 4000;
        /// <summary>
        /// Height y of the tire at an encoder count and lateral position x.
        /// </summary>
        public static Func<int, int, int> Surface = DefaultSurface;

        private const int m_points = 1024;
        private string m_ip;
        private XYBufferCallback m_callback;
        private int m_itime = 800;
        private int m_profiles = 100;
        private int m_encoder;
        private List<HighSpeedXYBufferManagedCallback> m_queue = new List<HighSpeedXYBufferManagedCallback>();
        private Thread m_thread;
        private volatile bool m_running;

        public HighSpeedSensorManaged(string ip_address, XYBufferCallback callback)
        {
            m_ip = ip_address;
            m_callback = callback;
        }

        /// <summary>
        /// 150000, plus 2000 on every other 20000-wide band across x, plus 5000 below encoder count 400.
        /// </summary>
        public static int DefaultSurface(int encoder, int x)
        {
            return 150000 + ((x + 100000) / 20000 % 2) * 2000 + (encoder < 400 ? 5000 : 0);
        }

        public static void ShowDebugConsole()
        {
        }

        public static void InitializeGigESensorLib(string address)
        {
        }

        public static string[] GetConnectedIPAddresses(bool reset)
        {
            return ConnectedIPAddresses.ToArray();
        }

        public static string[] GetConnectedIPAddressesGigE(bool reset)
        {
            return ConnectedIPAddresses.ToArray();
        }

        public void InitSensor()
        {
        }

        public int GetSerialNumber()
        {
            return int.Parse(m_ip.Substring(m_ip.LastIndexOf('.') + 1));
        }

        public void SetITime(int microseconds)
        {
            m_itime = microseconds;
        }

        public void SetITimeImmediate(int microseconds)
        {
            m_itime = microseconds;
        }

        public void SetProfilesReturned(int profiles)
        {
            m_profiles = profiles;
        }

        public void SetDataMode(int mode) { }
        public void SetSerialNumber(int serial) { }
        public void SetUseIntensity(bool use) { }
        public void SetUseRangels(bool use) { }
        public void SetResetOnEnable(bool reset) { }
        public void SetMaxPacketSize(int size) { }

        public HighSpeedXYBufferManagedCallback AllocateXYBufferCallback()
        {
            return new HighSpeedXYBufferManagedCallback(1536, m_profiles, true, false, (int)HighSpeedXYBufferManagedCallback.DataModeValue.ExtendedRange);
        }

        public void FreeXYBufferCallback(HighSpeedXYBufferManagedCallback buffer)
        {
            buffer.Free();
        }

        /// <summary>
        /// Queues a buffer for filling, unless it is queued already.
        /// </summary>
        public void AddXYBufferCallback(HighSpeedXYBufferManagedCallback buffer)
        {
            lock (m_queue)
            {
                if (!m_queue.Contains(buffer))
                {
                    m_queue.Add(buffer);
                }
            }
        }

        public void CancelXYBuffers()
        {
            lock (m_queue)
            {
                m_queue.Clear();
            }
        }

        public void CancelFixedBuffersExRange()
        {
            CancelXYBuffers();
        }

        public void Run()
        {
            if (m_thread == null || !m_thread.IsAlive)
            {
                m_running = true;
                m_thread = new Thread(Stream) { IsBackground = true };
                m_thread.Start();
            }
        }

        public void Stop()
        {
            m_running = false;
            if (m_thread != null && m_thread != Thread.CurrentThread)
            {
                m_thread.Join();
            }
        }

        public void DeInitSensor()
        {
            Stop();
        }

        public void Disconnect()
        {
            Stop();
        }

        public FastCameraCalibrationManaged GetCalibration()
        {
            return new FastCameraCalibrationManaged("Fast6CameraCalibration" + GetSerialNumber() + ".txt");
        }

        /// <summary>
        /// Fills the oldest queued buffer, one profile a row, hands it to the callback and waits the
        /// integration time of its profiles.
        /// </summary>
        private void Stream()
        {
            while (m_running)
            {
                HighSpeedXYBufferManagedCallback buffer = null;
                lock (m_queue)
                {
                    if (m_queue.Count > 0)
                    {
                        buffer = m_queue[0];
                        m_queue.RemoveAt(0);
                    }
                }
                if (buffer == null)
                {
                    Thread.Sleep(1);
                    continue;
                }
                var surface = Surface;
                for (int p = 0; p < buffer.rows(); p++)
                {
                    buffer.position()[p] = m_encoder;
                    buffer.columns()[p] = m_points;
                    int* xs = buffer.x(p);
                    int* ys = buffer.y(p);
                    for (int i = 0; i < m_points; i++)
                    {
                        xs[i] = -100000 + (int)(200000L * i / (m_points - 1));
                        ys[i] = surface(m_encoder, xs[i]);
                    }
                    m_encoder = (m_encoder + TicksPerProfile) % TicksPerRevolution;
                }
                m_callback(buffer, this);
                Thread.Sleep(m_itime * buffer.rows() / 1000);
            }
        }
    }
}
