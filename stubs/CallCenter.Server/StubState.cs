// Stand-in back end: its whole state, in memory, seeded from seed.json. Every answer is computed
// from this state; callers take Lock around anything they read and change together.
using System.Text.Json;

namespace CallCenter.Server;

public partial class StubState
{
    public const string UserItem = "stub.user";
    public const string TokenItem = "stub.token";

    public object Lock { get; } = new();

    /// <summary>While true, every api/ route answers 503 (control endpoint).</summary>
    public bool Offline { get; set; }

    public List<StubCustomer> Customers { get; set; } = new();
    public List<StubUser> Users { get; set; } = new();
    public List<StubSipAccount> SipAccounts { get; set; } = new();
    public List<StubSipLine> SipLines { get; set; } = new();
    public List<StubContact> Contacts { get; set; } = new();
    public List<StubCall> Calls { get; set; } = new();

    /// <summary>Live tokens and the user each belongs to.</summary>
    private readonly Dictionary<string, int> _tokens = new();

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public static StubState Load(string seedPath) =>
        JsonSerializer.Deserialize<StubState>(File.ReadAllText(seedPath), JsonOptions) ?? new StubState();

    public StubUser? UserForToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Lock)
            return _tokens.TryGetValue(token, out var userId) ? Users.FirstOrDefault(u => u.Id == userId) : null;
    }

    public string IssueToken(StubUser user)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        lock (Lock) _tokens[token] = user.Id;
        return token;
    }

    public void RevokeToken(string token)
    {
        lock (Lock) _tokens.Remove(token);
    }

    /// <summary>Revokes every live token of a user and returns them.</summary>
    public List<string> RevokeTokensOf(int userId)
    {
        lock (Lock)
        {
            var tokens = _tokens.Where(t => t.Value == userId).Select(t => t.Key).ToList();
            foreach (var token in tokens) _tokens.Remove(token);
            return tokens;
        }
    }

    public int NextId<T>(IEnumerable<T> items, Func<T, int> id) => items.Select(id).DefaultIfEmpty(0).Max() + 1;
}

public static class StubHttpContextExtensions
{
    public static StubUser User(this HttpContext context) => (StubUser)context.Items[StubState.UserItem]!;
    public static string Token(this HttpContext context) => (string)context.Items[StubState.TokenItem]!;
}
