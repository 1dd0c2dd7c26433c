// Stand-in back end: each customer's recording settings (seed key "recordingTargets") and the
// folder where uploaded recordings are kept.
namespace CallCenter.Server;

public class StubRecordingTargets
{
    public int CustomerId { get; set; }
    public bool AutoRecordCalls { get; set; }
    public bool UploadToPlatform { get; set; }
    public bool UploadToCustomerStorage { get; set; }
    /// <summary>The customer's storage, served as api/storage/{folder}.</summary>
    public string? CustomerStorageFolder { get; set; }
}

public partial class StubState
{
    public List<StubRecordingTargets> RecordingTargets { get; set; } = new();

    /// <summary>The Stub:DataFolder setting, relative to the content root; "data" when unset.</summary>
    public static string DataFolder(IConfiguration configuration, IWebHostEnvironment environment) =>
        Path.GetFullPath(Path.Combine(environment.ContentRootPath, configuration["Stub:DataFolder"] ?? "data"));

    /// <summary>True while the user holds a live token.</summary>
    public bool IsSignedIn(int userId)
    {
        lock (Lock) return _tokens.ContainsValue(userId);
    }
}
