// Stand-in for Volo.Abp.MultiTenancy (not served here): the current tenant, changed for a scope.
using System;
using System.Threading;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy;

public interface IMultiTenant
{
    Guid? TenantId { get; }
}

public class AbpMultiTenancyOptions
{
    public bool IsEnabled { get; set; }
}

public interface ICurrentTenant
{
    /// <summary>
    /// Null on the host side.
    /// </summary>
    Guid? Id { get; }

    /// <summary>
    /// Makes the tenant current until the result is disposed.
    /// </summary>
    IDisposable Change(Guid? id);
}

public class CurrentTenant : ICurrentTenant, ISingletonDependency
{
    private readonly AsyncLocal<Guid?> _id = new();

    public Guid? Id => _id.Value;

    public IDisposable Change(Guid? id)
    {
        var parentId = _id.Value;
        _id.Value = id;
        return new DisposeAction(() => _id.Value = parentId);
    }
}
