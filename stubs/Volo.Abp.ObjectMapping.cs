// Stand-in for Volo.Abp.ObjectMapping and Volo.Abp.AutoMapper (not served here): IObjectMapper hands on to
// AutoMapper with the profiles of the assemblies given to AbpAutoMapperOptions.
using System.Collections.Generic;
using System.Reflection;
using AutoMapper;
using Microsoft.Extensions.Options;
using Volo.Abp.AutoMapper;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Assembly> Assemblies { get; } = new();

        public void AddMaps<TModule>()
        {
            Assemblies.Add(typeof(TModule).Assembly);
        }
    }

    public static class AbpAutoMapperExpressionExtensions
    {
        /// <summary>
        /// Leaves the audit fields to the repository.
        /// </summary>
        public static IMappingExpression<TSource, TDestination> IgnoreFullAuditedObjectProperties<TSource, TDestination>(this IMappingExpression<TSource, TDestination> mappingExpression)
        {
            // Ignores only these four fields, unlike ABP's extension, which also ignores
            // CreatorId, LastModifierId and DeleterId.
            foreach (var name in new[] { "CreationTime", "LastModificationTime", "IsDeleted", "DeletionTime" })
            {
                mappingExpression.ForMember(name, options => options.Ignore());
            }
            return mappingExpression;
        }
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);

        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    public class AutoMapperObjectMapper : IObjectMapper, ISingletonDependency
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IOptions<AbpAutoMapperOptions> options)
        {
            _mapper = new MapperConfiguration(configuration => configuration.AddMaps(options.Value.Assemblies)).CreateMapper();
        }

        public TDestination Map<TSource, TDestination>(TSource source)
        {
            return _mapper.Map<TSource, TDestination>(source);
        }

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            return _mapper.Map(source, destination);
        }
    }
}
