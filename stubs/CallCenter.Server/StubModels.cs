// Stand-in back end: the records of its in-memory state, as seed.json holds them.
namespace CallCenter.Server;

/// <summary>
/// Plain records with settable properties and defaults, which StubState keeps in lists that its
/// Load fills from JSON; they refer to one another only by integer ids, such as CustomerId on
/// users, accounts, contacts and calls, and SipAccountId and an optional AssignedUserId on lines.
/// </summary>
public class StubCustomer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class StubUser
{
    public int Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public int CustomerRoleId { get; set; }
    public bool IsAdmin { get; set; }
    public List<int> ModuleIds { get; set; } = new();
    public bool MustChangePassword { get; set; }
}

public class StubSipAccount
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 5060;
    public string? Domain { get; set; }
    public string Transport { get; set; } = "UDP";
    public string? WsUri { get; set; }
    public bool UseSrtp { get; set; }
    public string? StunServer { get; set; }
    public string? TurnServer { get; set; }
    public string? TurnUsername { get; set; }
    public string? TurnPassword { get; set; }
    public string? PreferredCodecs { get; set; }
    public int JitterBufferMinMs { get; set; }
    public int JitterBufferMaxMs { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public string? OutboundDialPrefix { get; set; }
    public bool UseChannelRoutingPrefix { get; set; }
    public string? VoicemailNumber { get; set; }
}

public class StubSipLine
{
    public int Id { get; set; }
    public int SipAccountId { get; set; }
    public int ChannelNumber { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public int? AssignedUserId { get; set; }
    public int VoicemailCount { get; set; }
}

public class StubContact
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Company { get; set; }
    public string? Email { get; set; }
    public bool IsFavorite { get; set; }
}

public class StubCall
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? AgentUserId { get; set; }
    public string? CallerNumber { get; set; }
    public string? CalleeNumber { get; set; }
    public int DirectionId { get; set; }
    public int StatusId { get; set; }
    public string? QueueName { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? AnsweredAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int DurationSeconds { get; set; }
    public string? Notes { get; set; }
    public int CallbackStatusId { get; set; }
    public string? CallbackNote { get; set; }
    public int? CallbackAgentUserId { get; set; }
    public int? SipCallId { get; set; }
}
