/*
 * Holds a CORS allow-any-origin flag and an origin list, empty by default.
 */
namespace dalrimex.Core.Configuration;

internal record CorsConfiguration
{
    public bool CorsAllowAnyOrigin { get; set; }
    
    public string[] CorsAllowOrigins { get; set; } = [];
}
