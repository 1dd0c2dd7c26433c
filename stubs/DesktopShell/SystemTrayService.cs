// Stand-in for the desktop shell: the app's window and tray icon do not exist when it runs as a
// Blazor Server host in a browser, so there is nothing to bring to the front.
namespace CallCenter.Windows.Services;

public class SystemTrayService
{
    /// <summary>On the desktop this raises the app window; the browser host has no window to raise.</summary>
    public void BringToFront()
    {
    }
}
