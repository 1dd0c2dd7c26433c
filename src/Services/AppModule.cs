namespace CallCenter.Windows.Services;

/// <summary>Modules a customer's user may be granted; the values are the server's module ids.</summary>
public enum AppModule
{
    Dialer = 2,
    SipSettings = 3,
    LocalReports = 4
}
