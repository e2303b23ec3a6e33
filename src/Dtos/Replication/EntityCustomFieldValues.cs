/*
 * Static holder of two replication shapes for an entity's custom field values: Synced lists each
 * value with its field, and Deleted lists only the IDs of removed values.
 */
using OneOf;
using System.Runtime.Serialization;

namespace dalrimex.Core.Dtos.Replication;

[KnownType(typeof(Synced))]
[KnownType(typeof(Deleted))]
[KnownType(typeof(SyncedValueDto))]
[KnownType(typeof(string))]
[KnownType(typeof(List<Guid>))]
public static class EntityCustomFieldValues
{
    public abstract record Synced
    {
        public Guid Id { get; set; }
        public List<SyncedValueDto> CustomFieldValues { get; set; } = [];
    }
    public sealed record SyncedValueDto
    {
        public Guid CustomFieldValueId { get; set; }
        public Guid FieldId { get; set; }
        /// <summary>
        /// Holds either text or a list of Guids, never both.
        /// </summary>
        public OneOf<string, List<Guid>> CustomFieldValue { get; set; }
    }

    public abstract record Deleted
    {
        public Guid Id { get; set; }
        public List<Guid> CustomFieldValueIds { get; set; } = [];
    }
}
