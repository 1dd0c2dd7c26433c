using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.LocalData;

public class LocalRepository : ILocalRepository
{
    public Task SaveSipAccountAsync(LocalSipAccount account) => throw new NotImplementedException("issue 6");
}
