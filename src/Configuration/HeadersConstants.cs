/*
 * Names of the HTTP headers carrying the pagination page size, page number and total count.
 */
namespace dalrimex.Core.Configuration;

public static class HeadersConstants
{
    public const string PaginationPageSize = "Pagination-PageSize";
    public const string PaginationPageNumber = "Pagination-PageNumber";
    public const string PaginationTotalCount = "Pagination-TotalCount";
}
