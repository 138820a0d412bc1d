using ScanDataLib;
using System;

namespace TeldeRa
{
    /// <summary>
    /// Sent to alert scanner complete max profiles in representaion mode collected.
    /// </summary>
    public delegate void DataCollectionComplete(bool successful);
    /// <summary>
    /// This is the per-sensor form. SensorManager combines these into one DataCollectionComplete.
    /// </summary>
    public delegate void DataCollectonCompleteCallback(bool successful);

    /// <summary>
    /// Delegate for scan complete callback when all sensors done scanning
    /// </summary>
    /// <param name="out_scan">output dataset of consisting of data from all sensors and encoder counts</param>
    public delegate void ScanComplete(ScanDataSet out_scan);


    /// <summary>
    /// Callback to get completed data set from individual sensors.
    /// Created from the interpolation of the encoder data and the FreefillScan.
    /// </summary>
    /// <param name="complete_data"> Scan Data for a particular sensor location. </param>
    /// <param name="encoder_data"> Scan Data of the encoder values recorded while collecting the datablocks. </param>
    public delegate void ScanCompleteCallback(ScanData complete_data, int[] encoder_data);
}
