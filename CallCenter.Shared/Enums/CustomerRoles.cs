namespace CallCenter.Shared.Enums;

public record CustomerRole(int Id, string Description);

/// <summary>Roles of a customer's users. Only operators (3) dial; team leaders (2) and operators see the operator dashboard.</summary>
public static class CustomerRoles
{
    public static readonly CustomerRole CompanyAdmin = new(1, "Firma Yoneticisi");
    public static readonly CustomerRole TeamLeader = new(2, "Takim Lideri");
    public static readonly CustomerRole Operator = new(3, "Operator");

    public static readonly IReadOnlyList<CustomerRole> All = [CompanyAdmin, TeamLeader, Operator];

    public static CustomerRole? GetById(int id) => All.FirstOrDefault(r => r.Id == id);
}
