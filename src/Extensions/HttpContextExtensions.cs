/*
 * Reads the caller's id as a Guid from the standard name-identifier claim. GetIdentityUserId
 * throws when the claim is missing or not a Guid. TryGetIdentityUserId returns null in both cases.
 */
using System.Security.Claims;

namespace dalrimex.Core.Extensions;

public static class HttpContextExtensions
{
    private const string IdentityUserIdClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

    public static Guid GetIdentityUserId(this ClaimsPrincipal principal)
    {
        return Guid.Parse(principal.Claims.First(c => c.Type == IdentityUserIdClaimType).Value);
    }

    public static Guid? TryGetIdentityUserId(this ClaimsPrincipal principal)
    {
        return Guid.TryParse(principal.Claims.FirstOrDefault(x => x.Type == IdentityUserIdClaimType)?.Value, out var result)
            ? result
            : null;
    }
}
