namespace CallCenter.Shared.DTOs;

/// <summary>The signed-in agent's IVR for incoming SIP calls.</summary>
public class IvrSettingsDto
{
    public bool IsEnabled { get; set; }

    /// <summary>How long a call rings before the IVR answers it.</summary>
    public int DelaySeconds { get; set; }

    /// <summary>How long the IVR waits for the caller's digit.</summary>
    public int DtmfTimeoutSeconds { get; set; }

    public List<IvrOptionDto> Options { get; set; } = new();
}
