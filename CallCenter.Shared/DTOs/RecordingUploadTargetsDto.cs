namespace CallCenter.Shared.DTOs;

public class RecordingUploadTargetsDto
{
    public bool AutoRecordCalls { get; set; }
    public bool UploadToPlatform { get; set; }
    public bool UploadToCustomerStorage { get; set; }
}
