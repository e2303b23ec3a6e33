namespace dalrimex.Sieve.Models;

/// <summary>
/// Paging details of a list answer.
/// </summary>
public class PaginationResponse
{
    public int PageSize { get; set; }
    public int PageNumber { get; set; }
    public int TotalCount { get; set; }
}
