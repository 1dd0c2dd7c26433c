/*
 * Pairs an audio device's index with its name.
 */
namespace CallCenter.Windows.Models;

public class AudioDeviceInfo
{
    public int DeviceIndex { get; set; }
    public string DeviceName { get; set; } = string.Empty;
}
