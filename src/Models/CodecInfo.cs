/*
 * A codec's name, sample rate, payload type and enabled flag.
 */
namespace CallCenter.Windows.Models;

public class CodecInfo
{
    public string Name { get; set; } = string.Empty;
    public int SampleRate { get; set; }
    public int PayloadType { get; set; }
    public bool IsEnabled { get; set; }
}
