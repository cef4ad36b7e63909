using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Uow;
using Weltenex.Saas.Data;

namespace Weltenex.Saas.EntityFrameworkCore;

public class EntityFrameworkCoreSaasDbSchemaMigrator : ISaasDbSchemaMigrator, ITransientDependency
{
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IDbContextProvider _dbContextProvider;

    public EntityFrameworkCoreSaasDbSchemaMigrator(IUnitOfWorkManager unitOfWorkManager, IDbContextProvider dbContextProvider)
    {
        _unitOfWorkManager = unitOfWorkManager;
        _dbContextProvider = dbContextProvider;
    }

    /// <summary>
    /// Creates the schema in the current tenant's database when it has none; there are no migration files.
    /// </summary>
    public async Task MigrateAsync()
    {
        using var unitOfWork = _unitOfWorkManager.Begin();
        var dbContext = await _dbContextProvider.GetDbContextAsync();
        await dbContext.Database.EnsureCreatedAsync();
    }
}
