namespace CallCenter.Windows.Models;

/// <summary>
/// Idle is the zero value, so a default LineState reads as Idle.
/// </summary>
public enum LineState
{
    Idle,
    Ringing,
    Connecting,
    Connected,
    OnHold,
    TransferPending
}
