using MediatR;

namespace dalrimex.CQRS.Base.Query;

/// <summary>
/// Base record of the MediatR queries.
/// </summary>
public abstract record QueryBase<TResponse> : IRequest<TResponse>;
