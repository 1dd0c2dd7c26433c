namespace CallCenter.Shared.DTOs;

/// <summary>Outcome of a command that returns no data.</summary>
public class OperationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
