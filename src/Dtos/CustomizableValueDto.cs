using OneOf;
using System;
using System.Collections.Generic;

namespace dalrimex.Core.Dtos;

/// <summary>
/// A custom field value, text or a list of IDs, with an optional override in CustomizedValue used
/// when IsCustomized is set.
/// </summary>
public class CustomizableValueDto : IEquatable<CustomizableValueDto>
{

    public bool IsCustomized { get; set; } = false;
    public OneOf<string, List<Guid>> Value { get; set; } = default!;
    public OneOf<string, List<Guid>> CustomizedValue { get; set; } = default!;

    public virtual bool Equals(CustomizableValueDto? other)
    {
        if (other == null)
        {
            return false;
        }

        //BasicFieldType is in the 1st case
        if (Value.IsT0)
        {
            return EqualsFieldBasic(other);
        }
        //ListFieldTypes is in the 2nd case
        else
        {
            return EqualFieldList(other);
        }
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as CustomizableValueDto);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(IsCustomized, HashValue(Value), HashValue(CustomizedValue));
    }

    // A list hashes by its count and distinct ids, not by order, as Equals compares it.
    private static int HashValue(OneOf<string, List<Guid>> value)
        => value.Match(text => text?.GetHashCode() ?? 0, ids => ids.Distinct().Aggregate(ids.Count, (hash, id) => hash ^ id.GetHashCode()));

    private bool EqualsFieldBasic(CustomizableValueDto other)
    {
        return other.Value.IsT0 &&
               IsCustomized == other.IsCustomized &&
               Value.AsT0 == other.Value.AsT0 &&
               SameValue(CustomizedValue, other.CustomizedValue);
    }

    private bool EqualFieldList(CustomizableValueDto other)
    {
        if (!other.Value.IsT1)
        {
            return false;
        }

        return IsCustomized == other.IsCustomized &&
               SameValue(Value, other.Value) &&
               SameValue(CustomizedValue, other.CustomizedValue);
    }

    // Text compares as text, a list as the same ids in any order; a text and a list differ.
    private static bool SameValue(OneOf<string, List<Guid>> value, OneOf<string, List<Guid>> other)
        => value.Match(
            text => other.IsT0 && text == other.AsT0,
            ids => other.IsT1 && ids.Count == other.AsT1.Count && ids.TrueForAll(other.AsT1.Contains));
}
