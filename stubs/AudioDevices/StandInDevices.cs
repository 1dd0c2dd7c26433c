// Stand-in for the sound devices: the names of the microphones and speakers this machine
// pretends to have.
namespace NAudio.Wave;

internal static class StandInDevices
{
    public static readonly string[] Microphones = ["Test mikrofonu (ton)", "Kulaklik mikrofonu (ton)"];
    public static readonly string[] Speakers = ["Test hoparloru", "Kulaklik"];
}
