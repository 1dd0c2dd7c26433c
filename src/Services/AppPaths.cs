namespace CallCenter.Windows.Services;

/// <summary>Where the app keeps its files: the user's local app data, as the Dialer's SIP cache.</summary>
public static class AppPaths
{
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallCenter", "Data");
}
