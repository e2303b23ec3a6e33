/*
 * Holds identity server URL, HTTPS metadata requirement and API name settings; strings default
 * empty.
 */
namespace dalrimex.Core.Configuration;

internal record ApiConfiguration
{
    public string IdentityServerBaseUrl { get; set; } = string.Empty;

    public bool RequireHttpsMetadata { get; set; }

    public string OidcApiName { get; set; } = string.Empty;
}
