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
        // Hashes the lists by reference, so lists equal in content may still hash differently.
        return (IsCustomized, Value, CustomizedValue).GetHashCode();
    }

    private bool EqualsFieldBasic(CustomizableValueDto other)
    {
        // Assumes CustomizedValue holds text too; AsT0 throws if it holds a list.
        return other.Value.IsT0 &&
               IsCustomized == other.IsCustomized &&
               Value.AsT0 == other.Value.AsT0 &&
               CustomizedValue.AsT0 == other.CustomizedValue.AsT0;
    }

    private bool EqualFieldList(CustomizableValueDto other)
    {
        if (!other.Value.IsT1)
        {
            return false;
        }

        var v = Value.AsT1;
        var cv = CustomizedValue.AsT1;
        var otherV = other.Value.AsT1;
        var otherCv = other.CustomizedValue.AsT1;
        return IsCustomized == other.IsCustomized &&
               v.Count == otherV.Count &&
               v.TrueForAll(otherV.Contains) &&
               cv.Count == otherCv.Count &&
               cv.TrueForAll(otherCv.Contains);
    }
}
