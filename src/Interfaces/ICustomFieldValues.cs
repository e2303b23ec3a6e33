/*
 * Exposes custom field values keyed by Guid, each holding either a string or a list of Guids.
 */
using OneOf;

namespace dalrimex.Core.Interfaces;

public interface ICustomFieldValues
{
    IDictionary<Guid, OneOf<string, List<Guid>>> CustomFieldValues { get; }
}
