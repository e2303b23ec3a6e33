/*
 * Holds one property's name together with its original and current values, both stored as nullable
 * strings.
 */
namespace dalrimex.Core.Audit;

public sealed class AuditEntryChanges {
    public required string PropertyName { get; set; }
    public string? OriginalValue { get; set; }
    public string? CurrentValue { get; set; }
}
