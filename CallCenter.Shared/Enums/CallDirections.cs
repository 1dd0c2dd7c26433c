/*
 * Defines the two call directions, inbound (1) and outbound (2), with icon and CSS classes;
 * GetById returns null for any other id.
 */
namespace CallCenter.Shared.Enums;

public record CallDirection(int Id, string SystemName, string Icon, string CssClass);

public static class CallDirections
{
    public static readonly CallDirection Inbound = new(1, "Inbound", "bi-telephone-inbound-fill", "text-success");
    public static readonly CallDirection Outbound = new(2, "Outbound", "bi-telephone-outbound-fill", "text-primary");

    public static readonly IReadOnlyList<CallDirection> All = [Inbound, Outbound];

    public static CallDirection? GetById(int id) => All.FirstOrDefault(d => d.Id == id);
}
