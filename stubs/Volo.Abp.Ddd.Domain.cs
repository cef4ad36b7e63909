// Stand-in for Volo.Abp.Ddd.Domain (not served here): entities, repositories and domain services, and the
// module that wires this folder's stand-ins into the container (there is no Autofac, so no property injection).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Services;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Reflection;
using Volo.Abp.Uow;

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        protected Entity() { }

        protected Entity(TKey id)
        {
            Id = id;
        }

        public virtual TKey Id { get; protected set; } = default!;
    }

    public class EntityNotFoundException : AbpException
    {
        public EntityNotFoundException(Type entityType) : base($"No {entityType.Name} entity matches.") { }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    /// <summary>
    /// The repository fills the times on insert, update and delete; a delete only marks the entity deleted.
    /// </summary>
    public abstract class FullAuditedEntity<TKey> : Entity<TKey>, ISoftDelete
    {
        protected FullAuditedEntity() { }

        protected FullAuditedEntity(TKey id) : base(id) { }

        public virtual DateTime CreationTime { get; set; }
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual bool IsDeleted { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : Entities.Entity<TKey>
    {
        Task<TEntity> GetAsync(TKey id);
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);
        Task DeleteAsync(TEntity entity, bool autoSave = false);
    }
}

namespace Volo.Abp.Domain.Services
{
    public abstract class DomainService : ITransientDependency
    {
        /// <summary>
        /// Set by the container when it builds the service (see DomainServiceConventionalRegistrar).
        /// </summary>
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = null!;

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
    }
}

namespace Volo.Abp.Domain
{
    /// <summary>
    /// Registers as ABP does, but builds domain services through a factory that sets their LazyServiceProvider.
    /// </summary>
    public class DomainServiceConventionalRegistrar : DefaultConventionalRegistrar
    {
        protected override ServiceDescriptor CreateServiceDescriptor(Type implementationType, object? serviceKey, Type exposingServiceType,
            List<ServiceIdentifier> allExposingServiceTypes, ServiceLifetime lifeTime)
        {
            var descriptor = base.CreateServiceDescriptor(implementationType, serviceKey, exposingServiceType, allExposingServiceTypes, lifeTime);
            if (serviceKey != null || descriptor.ImplementationType == null || !typeof(DomainService).IsAssignableFrom(implementationType))
            {
                return descriptor;
            }

            return ServiceDescriptor.Describe(exposingServiceType, serviceProvider =>
            {
                var service = (DomainService)ActivatorUtilities.CreateInstance(serviceProvider, implementationType);
                service.LazyServiceProvider = serviceProvider.GetRequiredService<IAbpLazyServiceProvider>();
                return service;
            }, lifeTime);
        }
    }

    public class AbpDddDomainModule : AbpModule
    {
        public override void PreConfigureServices(ServiceConfigurationContext context)
        {
            var registrars = context.Services.GetConventionalRegistrars();
            registrars[registrars.FindIndex(r => r is DefaultConventionalRegistrar)] = new DomainServiceConventionalRegistrar();

            // Handlers are exposed as their class only, so the event bus is told which classes handle events.
            var handlers = new List<Type>();
            context.Services.OnExposing(exposing =>
            {
                if (ReflectionHelper.IsAssignableToGenericType(exposing.ImplementationType, typeof(IDistributedEventHandler<>)))
                {
                    handlers.Add(exposing.ImplementationType);
                }
            });
            context.Services.Configure<AbpDistributedEventBusOptions>(options => options.Handlers.AddRange(handlers));
        }

        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddDistributedMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            // The open unit of work; with none open, one that is not current and so has nothing to save.
            context.Services.AddTransient<IUnitOfWork>(serviceProvider =>
                serviceProvider.GetRequiredService<IUnitOfWorkManager>().Current ?? new UnitOfWork(() => { }));
        }
    }
}
