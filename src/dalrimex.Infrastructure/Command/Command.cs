using MediatR;

namespace dalrimex.Infrastructure.Command;

/// <summary>
/// A MediatR request that changes an object; ObjectVersion is the version of the object it acts on.
/// </summary>
public interface ICommand<out TResponse> : IRequest<TResponse>
{
    uint ObjectVersion { get; }
}

public abstract record Command<T> : ICommand<T>
{
    public uint ObjectVersion { get; set; }
}
