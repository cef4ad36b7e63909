// Stand-in for Volo.Abp.Data (not served here): data filters, data seeding and extra properties.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Data;

public interface IDataFilter
{
    /// <summary>
    /// Switches the filter off until the result is disposed.
    /// </summary>
    IDisposable Disable<TFilter>() where TFilter : class;

    bool IsEnabled<TFilter>() where TFilter : class;
}

public class DataFilter : IDataFilter, ISingletonDependency
{
    private readonly ConcurrentDictionary<Type, AsyncLocal<bool?>> _states = new();

    public IDisposable Disable<TFilter>() where TFilter : class
    {
        var state = _states.GetOrAdd(typeof(TFilter), _ => new AsyncLocal<bool?>());
        var previous = state.Value;
        state.Value = false;
        return new DisposeAction(() => state.Value = previous);
    }

    public bool IsEnabled<TFilter>() where TFilter : class
    {
        // A filter that was never disabled counts as enabled in this stub. ABP also consults the
        // default states in AbpDataFilterOptions, which this stub ignores.
        return !_states.TryGetValue(typeof(TFilter), out var state) || state.Value != false;
    }
}

public class DataSeedContext
{
    public DataSeedContext(Guid? tenantId = null)
    {
        TenantId = tenantId;
    }

    public Guid? TenantId { get; }

    public Dictionary<string, object?> Properties { get; } = new();

    public DataSeedContext WithProperty(string name, object? value)
    {
        Properties[name] = value;
        return this;
    }
}

public interface IDataSeedContributor
{
    Task SeedAsync(DataSeedContext context);
}

public interface IDataSeeder
{
    /// <summary>
    /// Runs every registered IDataSeedContributor.
    /// </summary>
    Task SeedAsync(DataSeedContext context);
}

public class DataSeeder : IDataSeeder, ITransientDependency
{
    private readonly IEnumerable<IDataSeedContributor> _contributors;

    public DataSeeder(IEnumerable<IDataSeedContributor> contributors)
    {
        _contributors = contributors;
    }

    public async Task SeedAsync(DataSeedContext context)
    {
        foreach (var contributor in _contributors)
        {
            await contributor.SeedAsync(context);
        }
    }
}

public class ExtraPropertyDictionary : Dictionary<string, object?>
{
}

public interface IHasExtraProperties
{
    ExtraPropertyDictionary ExtraProperties { get; }
}

public static class HasExtraPropertiesExtensions
{
    public static TSource SetProperty<TSource>(this TSource source, string name, object? value) where TSource : IHasExtraProperties
    {
        source.ExtraProperties[name] = value;
        return source;
    }

    /// <summary>
    /// The default of TProperty when the property was never set.
    /// </summary>
    public static TProperty? GetProperty<TProperty>(this IHasExtraProperties source, string name)
    {
        // Convert.ChangeType throws here for nullable targets and for a Guid held as text. ABP
        // unwraps nullable types and converts Guids from strings.
        return source.ExtraProperties.TryGetValue(name, out var value) && value != null
            ? (TProperty)Convert.ChangeType(value, typeof(TProperty))
            : default;
    }
}
