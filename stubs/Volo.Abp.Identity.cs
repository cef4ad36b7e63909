// Stand-in for Volo.Abp.Identity.Domain and its EF Core mapping (not served here): users with their external
// logins, kept in the app's DbContext.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpIdentityDomainModule : AbpModule
{
}

public class IdentityUser : Entity<Guid>, IMultiTenant
{
    protected IdentityUser() { }

    public IdentityUser(Guid id, Guid? tenantId = null) : base(id)
    {
        TenantId = tenantId;
    }

    public virtual Guid? TenantId { get; protected set; }

    public virtual bool IsExternal { get; set; }

    public virtual ICollection<IdentityUserLogin> Logins { get; protected set; } = new List<IdentityUserLogin>();
}

public class IdentityUserLogin
{
    public virtual string LoginProvider { get; set; } = null!;

    public virtual string ProviderKey { get; set; } = null!;
}

public interface IIdentityUserRepository : IRepository<IdentityUser, Guid>
{
    Task EnsureCollectionLoadedAsync<TProperty>(IdentityUser user, Expression<Func<IdentityUser, IEnumerable<TProperty>>> propertyExpression);
}

public class EfCoreIdentityUserRepository : EfCoreRepository<IdentityUser, Guid>, IIdentityUserRepository, ITransientDependency
{
    public EfCoreIdentityUserRepository(IServiceProvider serviceProvider) : base(serviceProvider) { }

    /// <summary>
    /// The logins are owned by the user and always read with it, so there is nothing left to load.
    /// </summary>
    public Task EnsureCollectionLoadedAsync<TProperty>(IdentityUser user, Expression<Func<IdentityUser, IEnumerable<TProperty>>> propertyExpression)
    {
        return Task.CompletedTask;
    }
}

public static class IdentityModelBuilderExtensions
{
    public static void ConfigureIdentity(this ModelBuilder builder)
    {
        builder.Entity<IdentityUser>(b => b.OwnsMany(u => u.Logins, l => l.HasKey("IdentityUserId", nameof(IdentityUserLogin.LoginProvider))));
    }
}
