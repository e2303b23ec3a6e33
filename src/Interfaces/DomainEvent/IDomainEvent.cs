/*
 * MediatR notification that carries the time at which the domain event was triggered.
 */
using System;
using MediatR;

namespace dalrimex.Core.Interfaces.DomainEvent;

public interface IDomainEvent : INotification
{
    DateTime TriggeredOn { get; }
}
