using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Weltenex.Saas.EntityFrameworkCore;

[DependsOn(typeof(SaasDomainModule))]
public class SaasEntityFrameworkCoreModule : AbpModule
{
    /// <summary>
    /// SaasDbContext on SQLite: the current tenant's own "Default" connection string, else ConnectionStrings:Default.
    /// </summary>
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<SaasDbContext>();
    }
}
