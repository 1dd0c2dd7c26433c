// Stand-in for the sound devices: what NAudio.WinMM tells of a microphone.
namespace NAudio.Wave;

public readonly record struct WaveInCapabilities(string ProductName);
