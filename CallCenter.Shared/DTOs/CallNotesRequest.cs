/*
 * Carries a call's notes; Notes may be null.
 */
namespace CallCenter.Shared.DTOs;

public class CallNotesRequest
{
    public string? Notes { get; set; }
}
