using System.Threading.Tasks;

namespace Weltenex.Saas.Data;

public interface ISaasDbSchemaMigrator
{
    /// <summary>
    /// Brings the current tenant's database schema up to date.
    /// </summary>
    Task MigrateAsync();
}
