// Stand-in for the sound devices: what NAudio.WinMM tells of a speaker.
namespace NAudio.Wave;

public readonly record struct WaveOutCapabilities(string ProductName);
