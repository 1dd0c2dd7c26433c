namespace CallCenter.Windows.LocalData.Entities;

/// <summary>An address-book change the server could not be reached for, sent later by the background sync.</summary>
public class LocalContactChange
{
    public int Id { get; set; }
    /// <summary>HTTP method and API path of the change, e.g. PUT api/contacts/3.</summary>
    public string Method { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    /// <summary>The contact as JSON; null for a delete.</summary>
    public string? ContactJson { get; set; }
}
