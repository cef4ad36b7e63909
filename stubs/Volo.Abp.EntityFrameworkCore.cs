// Stand-in for Volo.Abp.EntityFrameworkCore (not served here), on EF Core with SQLite: the base DbContext with
// the soft-delete and multi-tenant filters, a context per connection string in the unit of work, and repositories.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Uow;

namespace Volo.Abp.EntityFrameworkCore
{
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options) { }

        public ICurrentTenant CurrentTenant { get; set; } = null!;
        public IDataFilter DataFilter { get; set; } = null!;

        // Read by the query filters each time a query runs.
        protected bool IsSoftDeleteFilterEnabled => DataFilter.IsEnabled<ISoftDelete>();
        protected bool IsMultiTenantFilterEnabled => DataFilter.IsEnabled<IMultiTenant>();
        protected Guid? CurrentTenantId => CurrentTenant.Id;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var configureFilters = typeof(AbpDbContext<TDbContext>).GetMethod(nameof(ConfigureFilters), BindingFlags.NonPublic | BindingFlags.Instance)!;
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Select(t => t.ClrType).ToList())
            {
                configureFilters.MakeGenericMethod(entityType).Invoke(this, new object[] { modelBuilder });
            }
        }

        protected void ConfigureFilters<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                modelBuilder.Entity<TEntity>().HasQueryFilter(nameof(ISoftDelete), e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted"));
            }
            if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)))
            {
                modelBuilder.Entity<TEntity>().HasQueryFilter(nameof(IMultiTenant), e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, "TenantId") == CurrentTenantId);
            }
        }

        /// <summary>
        /// This stub sets only the audit times, and it overwrites CreationTime even when one is
        /// already set. ABP keeps an existing CreationTime and also fills the creator, modifier and
        /// deleter ids.
        /// </summary>
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                if (entry.State == EntityState.Added)
                {
                    SetNow(entry, "CreationTime");
                }
                else if (entry.State == EntityState.Modified)
                {
                    SetNow(entry, "LastModificationTime");
                }
                else if (entry.State == EntityState.Deleted && entry.Entity is ISoftDelete)
                {
                    entry.State = EntityState.Modified;
                    entry.Property(nameof(ISoftDelete.IsDeleted)).CurrentValue = true;
                    SetNow(entry, "DeletionTime");
                }
            }
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        private static void SetNow(EntityEntry entry, string propertyName)
        {
            if (entry.Metadata.FindProperty(propertyName) != null)
            {
                entry.Property(propertyName).CurrentValue = DateTime.Now;
            }
        }
    }

    public delegate DbContext AbpDbContextCreator(IServiceProvider serviceProvider, string connectionString);

    public interface IDbContextProvider
    {
        /// <summary>
        /// The current unit of work's context for the current tenant's database.
        /// </summary>
        Task<DbContext> GetDbContextAsync();
    }

    public class UnitOfWorkDbContextProvider : IDbContextProvider, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ICurrentTenant _currentTenant;
        private readonly IConfiguration _configuration;

        public UnitOfWorkDbContextProvider(IServiceProvider serviceProvider, IUnitOfWorkManager unitOfWorkManager, ICurrentTenant currentTenant, IConfiguration configuration)
        {
            _serviceProvider = serviceProvider;
            _unitOfWorkManager = unitOfWorkManager;
            _currentTenant = currentTenant;
            _configuration = configuration;
        }

        public async Task<DbContext> GetDbContextAsync()
        {
            var unitOfWork = _unitOfWorkManager.Current ?? throw new AbpException("A DbContext is only made inside a unit of work.");
            var connectionString = await GetConnectionStringAsync();
            return unitOfWork.GetOrAddDbContext(connectionString, () => _serviceProvider.GetRequiredService<AbpDbContextCreator>()(_serviceProvider, connectionString));
        }

        /// <summary>
        /// The current tenant's own "Default" connection string, read on the host side, else ConnectionStrings:Default.
        /// </summary>
        protected virtual async Task<string> GetConnectionStringAsync()
        {
            var tenantId = _currentTenant.Id;
            var defaultConnectionString = _configuration.GetConnectionString("Default")!;
            if (tenantId == null)
            {
                return defaultConnectionString;
            }

            using (_currentTenant.Change(null))
            {
                var tenant = await _serviceProvider.GetRequiredService<ITenantRepository>().FindAsync(t => t.Id == tenantId);
                return tenant?.ConnectionStrings.FirstOrDefault(c => c.Name == "Default")?.Value ?? defaultConnectionString;
            }
        }
    }

    public class EfCoreRepository<TEntity, TKey> : IRepository<TEntity, TKey> where TEntity : Entity<TKey>
    {
        public EfCoreRepository(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        protected IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// Runs in the open unit of work, or else in one of its own that completes at once.
        /// </summary>
        protected async Task<T> RunAsync<T>(Func<DbContext, Task<T>> action, bool autoSave = false)
        {
            var unitOfWorkManager = ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
            using var ownUnitOfWork = unitOfWorkManager.Current == null ? unitOfWorkManager.Begin() : null;
            var dbContext = await ServiceProvider.GetRequiredService<IDbContextProvider>().GetDbContextAsync();
            var result = await action(dbContext);
            if (autoSave)
            {
                await dbContext.SaveChangesAsync();
            }
            if (ownUnitOfWork != null)
            {
                await ownUnitOfWork.CompleteAsync();
            }
            return result;
        }

        public Task<TEntity> GetAsync(TKey id)
        {
            return GetAsync(e => e.Id!.Equals(id));
        }

        public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await FindAsync(predicate) ?? throw new EntityNotFoundException(typeof(TEntity));
        }

        // Predicates run in memory over the filtered rows, so they keep their .NET meaning (SQLite keeps Guids
        // upper-case, while Guid.ToString() is lower-case).
        public Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return RunAsync(db => Task.FromResult(db.Set<TEntity>().AsEnumerable().SingleOrDefault(predicate.Compile())));
        }

        public Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return RunAsync(db => Task.FromResult(db.Set<TEntity>().AsEnumerable().FirstOrDefault(predicate.Compile())));
        }

        public Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
        {
            return RunAsync(async db =>
            {
                await db.AddAsync(entity);
                return entity;
            }, autoSave);
        }

        public Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
        {
            return RunAsync(async db =>
            {
                if (entity.GetType() == typeof(TEntity))
                {
                    db.Update(entity);
                }
                else
                {
                    // An instance of a subclass (such as a Do object) is copied onto the stored entity.
                    db.Entry(await GetAsync(entity.Id)).CurrentValues.SetValues(entity);
                }
                return entity;
            }, autoSave);
        }

        public Task DeleteAsync(TEntity entity, bool autoSave = false)
        {
            return RunAsync(db => Task.FromResult(db.Remove(entity)), autoSave);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the app's context on SQLite, made per connection string, and a repository for each of its DbSets.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services) where TDbContext : AbpDbContext<TDbContext>
        {
            services.AddSingleton<AbpDbContextCreator>((serviceProvider, connectionString) =>
            {
                // The provider is fixed to SQLite in this stub. ABP takes the provider from the
                // AbpDbContextOptions configured by the module.
                var options = new DbContextOptionsBuilder<TDbContext>().UseSqlite(connectionString).Options;
                var dbContext = ActivatorUtilities.CreateInstance<TDbContext>(serviceProvider, options);
                dbContext.CurrentTenant = serviceProvider.GetRequiredService<ICurrentTenant>();
                dbContext.DataFilter = serviceProvider.GetRequiredService<IDataFilter>();
                return dbContext;
            });

            // This stub registers a repository for every DbSet without being asked. ABP adds
            // default repositories only when AddDefaultRepositories is called in the options.
            foreach (var property in typeof(TDbContext).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
            {
                var entityType = property.PropertyType.GenericTypeArguments[0];
                var keyType = entityType.GetProperty("Id")!.PropertyType;
                services.AddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType), typeof(EfCoreRepository<,>).MakeGenericType(entityType, keyType));
            }
            return services;
        }
    }
}
