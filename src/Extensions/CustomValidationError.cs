/*
 * Holds one validation failure: its code, a readable message and extra string data.
 */
namespace dalrimex.Core.Extensions;

public class CustomValidationError
{
    public string ErrorCode { get; set; } = string.Empty;

    public string TechnicalMessage { get; set; } = string.Empty;

    public string[] Data { get; set; } = Array.Empty<string>();
}
