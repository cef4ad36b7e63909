// Stand-in for Volo.Abp.EventBus (not served here): the distributed event bus delivers in-process to every
// handler in the container, each in its own unit of work. There is no outbox.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus.Distributed;

public interface IDistributedEventHandler<in TEvent>
{
    Task HandleEventAsync(TEvent eventData);
}

public interface IDistributedEventBus
{
    /// <summary>
    /// With onUnitOfWorkComplete and an open unit of work, the event goes out when that unit completes.
    /// </summary>
    Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;
}

public class AbpDistributedEventBusOptions
{
    public List<Type> Handlers { get; } = new();
}

public class LocalDistributedEventBus : IDistributedEventBus, ISingletonDependency
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly AbpDistributedEventBusOptions _options;

    public LocalDistributedEventBus(IServiceProvider serviceProvider, IUnitOfWorkManager unitOfWorkManager, IOptions<AbpDistributedEventBusOptions> options)
    {
        _serviceProvider = serviceProvider;
        _unitOfWorkManager = unitOfWorkManager;
        _options = options.Value;
    }

    public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class
    {
        var unitOfWork = _unitOfWorkManager.Current;
        if (onUnitOfWorkComplete && unitOfWork != null)
        {
            unitOfWork.OnCompleted(() => TriggerHandlersAsync(eventData));
            return Task.CompletedTask;
        }
        return TriggerHandlersAsync(eventData);
    }

    protected virtual async Task TriggerHandlersAsync<TEvent>(TEvent eventData)
    {
        foreach (var handlerType in _options.Handlers.Where(typeof(IDistributedEventHandler<TEvent>).IsAssignableFrom))
        {
            using var scope = _serviceProvider.CreateScope();
            using var unitOfWork = _unitOfWorkManager.Begin();
            await ((IDistributedEventHandler<TEvent>)scope.ServiceProvider.GetRequiredService(handlerType)).HandleEventAsync(eventData);
            await unitOfWork.CompleteAsync();
        }
    }
}
