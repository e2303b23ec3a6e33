/*
 * Request payload holding a list of identifiers of generic type T.
 */
namespace dalrimex.Core.Dtos.Requests;

public record PatchOrderDto<T>(IList<T> Ids);
