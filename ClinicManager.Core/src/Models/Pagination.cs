using System.Collections.Generic;
using System.Linq;

namespace ClinicManager.Core.Models;

/// <summary>
/// Request for paginated data
/// </summary>
public class PaginationRequest
{
    /// <summary>
    /// Defaults mirror PaginationRequest.Default; a fresh instance without setters already means
    /// page 1 of 20.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 20;

    /// <summary>
    /// Current page number (1-based)
    /// </summary>
    public int Page
    {
        get => _page;
        // Zero or negative pages clamp to 1, so Skip is never negative.
        set => _page = Math.Max(1, value);
    }

    /// <summary>
    /// Number of items per page
    /// </summary>
    public int PageSize
    {
        get => _pageSize;
        // Page size is forced into 1..100: 0 becomes 1 and 500 becomes 100, which caps rows
        // fetched per query and keeps TotalPages free of division by zero.
        set => _pageSize = Math.Clamp(value, 1, 100);
    }

    /// <summary>
    /// Number of items to skip
    /// </summary>
    public int Skip => (Page - 1) * PageSize;

    /// <summary>
    /// Sort field (optional)
    /// </summary>
    public string? SortBy { get; set; }

    /// <summary>
    /// True for descending sort
    /// </summary>
    public bool SortDescending { get; set; }

    /// <summary>
    /// Search query (optional)
    /// </summary>
    public string? SearchQuery { get; set; }

    /// <summary>
    /// Create a pagination request for default values
    /// </summary>
    public static PaginationRequest Default => new() { Page = 1, PageSize = 20 };

    /// <summary>
    /// Create pagination request for large lists
    /// </summary>
    public static PaginationRequest LargePage => new() { Page = 1, PageSize = 50 };

    /// <summary>
    /// Create pagination request for very large lists
    /// </summary>
    public static PaginationRequest FullPage => new() { Page = 1, PageSize = 100 };
}

/// <summary>
/// Paginated result model
/// </summary>
/// <typeparam name="T">Item type</typeparam>
public class PagedResult<T>
{
    /// <summary>
    /// List of items on the current page. Initialized to an empty list.
    /// </summary>
    public List<T> Items { get; set; } = new();

    /// <summary>
    /// Current page number (1-based)
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Number of items on the page
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// Total number of items
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Total number of pages
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);

    /// <summary>
    /// Whether there is a previous page
    /// </summary>
    public bool HasPreviousPage => Page > 1;

    /// <summary>
    /// Whether there is a next page
    /// </summary>
    public bool HasNextPage => Page < TotalPages;

    /// <summary>
    /// Empty result
    /// </summary>
    public static PagedResult<T> Empty(int page = 1, int pageSize = 20)
    {
        // Empty keeps the requested page and size, so a caller can still show "page 3 of 0"
        // consistently; TotalPages is 0, so HasNextPage is false.
        return new PagedResult<T>
        {
            Items = new List<T>(),
            Page = page,
            PageSize = pageSize,
            TotalCount = 0
        };
    }

    /// <summary>
    /// Create a paginated result
    /// </summary>
    public static PagedResult<T> Create(List<T> items, int page, int pageSize, int totalCount)
    {
        // Items is stored as given, not copied; later changes to the list show through the result.
        // PageSize is not clamped here, and 0 would make TotalPages divide by zero.
        return new PagedResult<T>
        {
            Items = items,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount
        };
    }

    /// <summary>
    /// Map item type
    /// </summary>
    public PagedResult<TTarget> Map<TTarget>(Func<T, TTarget> mapper)
    {
        // The mapper runs eagerly here, once per item; paging metadata is carried over unchanged.
        var mappedItems = Items.Select(mapper).ToList();
        return new PagedResult<TTarget>
        {
            Items = mappedItems,
            Page = Page,
            PageSize = PageSize,
            TotalCount = TotalCount
        };
    }
}

/// <summary>
/// Result of a paginated API with full metadata
/// </summary>
public class PagedApiResponse<T>
{
    /// <summary>
    /// List of data
    /// </summary>
    public List<T> Data { get; set; } = new();

    /// <summary>
    /// Pagination info
    /// </summary>
    public PaginationMeta Pagination { get; set; } = new();
}

/// <summary>
/// Pagination metadata
/// </summary>
public class PaginationMeta
{
    /// <summary>
    /// Plain transfer shape with no derived values; whoever fills it must compute TotalPages,
    /// HasPrevious and HasNext to match PagedResult.
    /// </summary>
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    public bool HasPrevious { get; set; }
    public bool HasNext { get; set; }
}

/// <summary>
/// Helper methods for applying pagination to EF queries
/// </summary>
public static class PaginationExtensions
{
    /// <summary>
    /// Apply pagination to IQueryable - simple version
    /// </summary>
    public static IQueryable<T> ApplyPagination<T>(this IQueryable<T> query, PaginationRequest request)
    {
        // Skip/Take on an unordered query gives no stable page order; apply ApplySort before this.
        return query.Skip(request.Skip).Take(request.PageSize);
    }

    /// <summary>
    /// Apply pagination to IEnumerable
    /// </summary>
    public static IEnumerable<T> ApplyPagination<T>(this IEnumerable<T> source, PaginationRequest request)
    {
        // Deferred: the source is enumerated only when the result is iterated.
        return source.Skip(request.Skip).Take(request.PageSize);
    }

    /// <summary>
    /// Convert to PagedResult while applying count
    /// Recommended for EF - to avoid double query
    /// </summary>
    public static PagedResult<T> ToPagedResult<T>(
        this IEnumerable<T> source, 
        PaginationRequest request,
        int totalCount)
    {
        // The count is supplied by the caller rather than taken from source, because source is
        // already the paged slice; counting it would return at most PageSize.
        return PagedResult<T>.Create(source.ToList(), request.Page, request.PageSize, totalCount);
    }

    /// <summary>
    /// Apply sorting based on the request
    /// </summary>
    public static IQueryable<T> ApplySort<T, TKey>(
        this IQueryable<T> query, 
        PaginationRequest request,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultSort,
        Dictionary<string, Func<IQueryable<T>, bool, IOrderedQueryable<T>>>? sortMappings = null)
    {
        // With no mappings, SortBy is ignored and the default order is always used.
        if (string.IsNullOrEmpty(request.SortBy) || sortMappings == null)
        {
            return defaultSort(query);
        }

        // Lookup uses lower-cased SortBy, so mapping keys must be lower-case or they never match.
        // An unknown field falls back to the default order instead of failing.
        if (sortMappings.TryGetValue(request.SortBy.ToLower(), out var sortFunc))
        {
            return sortFunc(query, request.SortDescending);
        }

        return defaultSort(query);
    }
}
