// Stand-in for Volo.Abp.TenantManagement.Domain and its EF Core mapping (not served here): tenants with their
// connection strings and extra properties, kept in the app's DbContext.
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Volo.Abp.TenantManagement;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpTenantManagementDomainModule : AbpModule
{
}

/// <summary>
/// ABP's Tenant is a full-audited aggregate root with a normalized name and methods such as
/// SetConnectionString; this stub is a plain entity with neither.
/// </summary>
public class Tenant : Entity<Guid>, IHasExtraProperties
{
    protected Tenant() { }

    public Tenant(Guid id, string name) : base(id)
    {
        Name = name;
    }

    public virtual string Name { get; protected set; } = null!;

    public virtual List<TenantConnectionString> ConnectionStrings { get; protected set; } = new();

    public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
}

public class TenantConnectionString
{
    public TenantConnectionString(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public virtual string Name { get; protected set; }

    public virtual string Value { get; protected set; }
}

public interface ITenantRepository : IRepository<Tenant, Guid>
{
}

public class EfCoreTenantRepository : EfCoreRepository<Tenant, Guid>, ITenantRepository, ITransientDependency
{
    public EfCoreTenantRepository(IServiceProvider serviceProvider) : base(serviceProvider) { }
}

public static class TenantManagementModelBuilderExtensions
{
    /// <summary>
    /// Connection strings are owned by the tenant; extra properties are one JSON column.
    /// </summary>
    public static void ConfigureTenantManagement(this ModelBuilder builder)
    {
        builder.Entity<Tenant>(b =>
        {
            b.OwnsMany(t => t.ConnectionStrings, c => c.HasKey("TenantId", nameof(TenantConnectionString.Name)));
            b.Property(t => t.ExtraProperties).HasConversion(
                properties => JsonConvert.SerializeObject(properties),
                json => JsonConvert.DeserializeObject<ExtraPropertyDictionary>(json)!);
        });
    }
}
