/*
 * Builds an ISensor from an IP address, a position source and an index.
 */
using ManagedCalibration;
using ScanDataLib;
using System.Windows;

namespace TeldeRa
{
    public interface ISensorFactory
    {
        ISensor GetSensor(string ip_address, ISensorPosition position, int index);
    }
}
