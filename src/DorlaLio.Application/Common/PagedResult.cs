/*
 * Carries a page of items together with TotalCount, Page and PageSize, all stored exactly as
 * passed, without checks.
 */
namespace DorlaLio.Application.Common;

public class PagedResult<T>
{
    public IEnumerable<T> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }

    /// <summary>
    /// Leaves Items as an empty collection and every number at zero.
    /// </summary>
    public PagedResult()
    {
    }

    public PagedResult(IEnumerable<T> items, int totalCount, int page, int pageSize)
    {
        Items = items;
        TotalCount = totalCount;
        Page = page;
        PageSize = pageSize;
    }
}
