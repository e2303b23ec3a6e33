/*
 * Lets cross-origin browser scripts read the three pagination response headers by exposing them on
 * a CORS policy.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;

namespace dalrimex.Core.Extensions.Host;

public static class CorsPolicyBuilderExtensions
{
    public static CorsPolicyBuilder WithExposedPaginationHeaders(this CorsPolicyBuilder builder)
    {
        builder.WithExposedHeaders("Pagination-PageSize", "Pagination-PageNumber", "Pagination-TotalCount");
        return builder;
    }
}
