using Microsoft.AspNetCore.Cors.Infrastructure;

namespace dalrimex.Core.Extensions
{
    public static class CorsPolicyBuilderExtensions
    {
        /// <summary>
        /// Allow exposing all pagination headers
        /// </summary>
        /// <param name="builder">policy builder</param>
        /// <returns>the same policy builder</returns>
        public static CorsPolicyBuilder WithExposedPaginationHeaders(this CorsPolicyBuilder builder)
        {
            // Browsers hide non-simple response headers from scripts unless CORS exposes them, so
            // these paging headers must be listed for clients to read them.
            builder.WithExposedHeaders(
                "Pagination-PageSize",
                "Pagination-PageNumber",
                "Pagination-TotalCount");

            return builder;
        }
    }
}
