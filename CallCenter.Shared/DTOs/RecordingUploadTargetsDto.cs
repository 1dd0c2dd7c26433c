namespace CallCenter.Shared.DTOs;

public class RecordingUploadTargetsDto
{
    public bool AutoRecordCalls { get; set; }
    public bool UploadToPlatform { get; set; }
    public bool UploadToCustomerStorage { get; set; }
    /// <summary>Where customer storage takes recording files (multipart POST, part "file").</summary>
    public string? CustomerStorageUrl { get; set; }
}
