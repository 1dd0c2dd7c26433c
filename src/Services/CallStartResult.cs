namespace CallCenter.Windows.Services;

/// <summary>A started call: its local uid and, when the server took it, the server's id.</summary>
public record CallStartResult(Guid Uid, int? BackendCallId);
