/*
 * Maps Guids to values that each carry a base and a customized form.
 */
using dalrimex.Core.Dtos;
using System;
using System.Collections.Generic;

namespace dalrimex.Core.Interfaces.CustomField;
public interface ICustomizableFieldValues
{
    public IDictionary<Guid, CustomizableValueDto> CustomFieldValues { get; }

}
