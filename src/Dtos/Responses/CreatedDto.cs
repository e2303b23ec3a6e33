/*
 * Response payload holding the GUID identifier of a created item.
 */
namespace dalrimex.Core.Dtos.Responses;

public record CreatedDto(Guid Id);
