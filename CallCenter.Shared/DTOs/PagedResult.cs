/*
 * Holds one page of Items with a separate TotalCount.
 */
namespace CallCenter.Shared.DTOs;

public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
}
