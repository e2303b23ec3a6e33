/*
 * Holds the Swagger document title and version, both empty by default.
 */
namespace dalrimex.Core.Configuration;

internal class SwaggerConfiguration
{
    public string Title { get; set; } = string.Empty;
    
    public string Version { get; set; } = string.Empty;
}
