using CallCenter.Shared.DTOs;
using CallCenter.Windows.Models;

namespace CallCenter.Windows.Services;

/// <summary>The SIP user agent: registration, calls on several lines, media settings and recording.</summary>
public interface ISipService : IAsyncDisposable
{
    event Func<string, string, Task>? OnIncomingCall;
    event Func<Task>? OnCallEnded;
    event Func<Task>? OnRegistered;
    event Func<string, Task>? OnRegistrationFailed;
    event Func<Task>? OnCallAnswered;
    event Func<string, Task>? OnCallFailed;
    /// <summary>
    /// Passes a line index, the same kind ActiveLineIndex and SwitchLineAsync use.
    /// </summary>
    event Func<int, Task>? OnLineChanged;
    event Func<bool, Task>? OnMuteChanged;
    event Func<string, Task>? OnDtmfReceived;

    bool IsRegistered { get; }
    bool IsInCall { get; }
    bool IsOnHold { get; }
    bool IsMuted { get; }
    bool IsRecording { get; }
    bool IsDndEnabled { get; }
    bool IsAutoAnswerEnabled { get; }
    bool IsSrtpEnabled { get; }
    int ActiveLineIndex { get; }
    int VoicemailCount { get; }
    float MicrophoneVolume { get; }
    float SpeakerVolume { get; }
    string? RingtonePath { get; }
    string? StunServer { get; }
    string? LastRecordingPath { get; }

    Task InitializeAsync(SipConnectionInfoDto info);
    Task ResetConnectionAsync();
    /// <summary>
    /// Calls, hold, unhold and transfer report their outcome as a bool; TransferDialog forwards
    /// BlindTransferAsync's result through OnTransferred.
    /// </summary>
    Task<bool> MakeCallAsync(string number);
    Task AnswerCallAsync();
    Task HangupAsync();
    Task<bool> HoldAsync();
    Task<bool> UnholdAsync();
    Task SendDtmfAsync(string digit);
    Task<bool> BlindTransferAsync(string target);
    Task<List<LineInfo>> GetLinesAsync();
    Task SwitchLineAsync(int lineIndex);
    Task DialVoicemailAsync();
    Task MuteAsync();
    Task UnmuteAsync();
    void SetDnd(bool enabled);
    void SetAutoAnswer(bool enabled);

    Task<List<AudioDeviceInfo>> GetAudioInputDevicesAsync();
    Task<List<AudioDeviceInfo>> GetAudioOutputDevicesAsync();
    Task SetAudioInputDeviceAsync(int deviceIndex);
    Task SetAudioOutputDeviceAsync(int deviceIndex);
    void SetMicrophoneVolume(float volume);
    void SetSpeakerVolume(float volume);
    void SetEchoGuard(bool enabled);
    void SetRingtone(string? path);
    List<CodecInfo> GetAvailableCodecs();
    void SetEnabledCodecs(List<string> codecNames);
    void SetSrtp(bool enabled);
    void SetStunServer(string? server);
    void SetEncryptionKey(string key);

    /// <summary>
    /// path, callUid and phoneNumber are all optional; StopRecordingAsync reports the outcome.
    /// </summary>
    Task StartRecordingAsync(string? path, Guid? callUid, string? phoneNumber);
    Task<bool> StopRecordingAsync();
}
