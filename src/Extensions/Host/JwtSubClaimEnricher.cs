/*
 * Serilog enricher that adds the current request user's identifier, from TryGetIdentityUserId, as
 * a SubClaim property; events outside a request or without an identifier are untouched, and an
 * existing SubClaim is kept.
 */
using Microsoft.AspNetCore.Http;
using Serilog.Core;
using Serilog.Events;

namespace dalrimex.Core.Extensions.Host;

public sealed class JwtSubClaimEnricher(IHttpContextAccessor httpContextAccessor) : ILogEventEnricher
{
    private const string SubClaim = "SubClaim";

    public void Enrich(
        LogEvent logEvent,
        ILogEventPropertyFactory propertyFactory)
    {
        var httpContext = httpContextAccessor.HttpContext;

        var subClaim = httpContext?.User.TryGetIdentityUserId();
        if (subClaim.HasValue)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(SubClaim, subClaim));
        }
    }
}
