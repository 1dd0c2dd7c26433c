using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.LocalData;

/// <summary>The one class that reads and writes the local database (issue 6).</summary>
public interface ILocalRepository
{
    Task SaveSipAccountAsync(LocalSipAccount account);
}
