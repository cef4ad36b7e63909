// Stand-in for Volo.Abp.Uow (not served here): a unit of work holds one DbContext per connection string and
// saves them all when it completes. [UnitOfWork] is a marker only: without interceptors, callers open one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class UnitOfWorkAttribute : Attribute
{
}

public interface IUnitOfWork : IDisposable
{
    Task SaveChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves, then runs the handlers given to OnCompleted.
    /// </summary>
    Task CompleteAsync(CancellationToken cancellationToken = default);

    void OnCompleted(Func<Task> handler);

    DbContext GetOrAddDbContext(string connectionString, Func<DbContext> factory);
}

public class UnitOfWork : IUnitOfWork
{
    private readonly Dictionary<string, DbContext> _dbContexts = new();
    private readonly List<Func<Task>> _completedHandlers = new();
    private readonly Action _disposed;

    public UnitOfWork(Action disposed)
    {
        _disposed = disposed;
    }

    public DbContext GetOrAddDbContext(string connectionString, Func<DbContext> factory)
    {
        return _dbContexts.TryGetValue(connectionString, out var dbContext) ? dbContext : _dbContexts[connectionString] = factory();
    }

    public void OnCompleted(Func<Task> handler)
    {
        _completedHandlers.Add(handler);
    }

    public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        foreach (var dbContext in _dbContexts.Values.ToList())
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        await SaveChangesAsync(cancellationToken);
        foreach (var handler in _completedHandlers)
        {
            await handler();
        }
    }

    /// <summary>
    /// Without CompleteAsync, unsaved changes and held-back events are dropped.
    /// </summary>
    public void Dispose()
    {
        foreach (var dbContext in _dbContexts.Values)
        {
            dbContext.Dispose();
        }
        _disposed();
    }
}

public interface IUnitOfWorkManager
{
    IUnitOfWork? Current { get; }

    /// <summary>
    /// Opens a new unit of work, current until it is disposed.
    /// </summary>
    IUnitOfWork Begin();
}

public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
{
    private readonly AsyncLocal<IUnitOfWork?> _current = new();

    public IUnitOfWork? Current => _current.Value;

    public IUnitOfWork Begin()
    {
        var outer = _current.Value;
        return _current.Value = new UnitOfWork(() => _current.Value = outer);
    }
}
