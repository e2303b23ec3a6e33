/*
 * Exposes custom field values keyed by Guid, each either text or a Guid list.
 */
using dalrimex.Core.Dtos;
using OneOf;
using System;
using System.Collections.Generic;

namespace dalrimex.Core.Interfaces.CustomField;
public interface ICustomFieldValues
{
    public IDictionary<Guid, OneOf<string, List<Guid>>> CustomFieldValues { get; }
}
