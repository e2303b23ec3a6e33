/*
 * Writes a pagination result as three response headers for page size, page number and total count.
 * Append adds to any existing value, so calling it twice repeats each value.
 */
using dalrimex.Sieve.Models;
using Microsoft.AspNetCore.Http;

namespace dalrimex.Core.Extensions;

public static class HeaderDictionaryExtensions
{
    public static void AddPagination(this IHeaderDictionary headers, PaginationResponse pagination)
    {
        headers.Append("Pagination-PageSize", pagination.PageSize.ToString());
        headers.Append("Pagination-PageNumber", pagination.PageNumber.ToString());
        headers.Append("Pagination-TotalCount", pagination.TotalCount.ToString());
    }
}
