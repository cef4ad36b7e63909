/*
 * Migrates and seeds the database of one tenant. DbMigrator loads the tenant by id and switches
 * the ambient tenant to it. Inside that scope it runs every registered schema migrator when the
 * tenant has its own connection strings. It then seeds data, still inside the same scope.
 * SeedDataAsync builds the seed context from the tenant's id and passes it to the data seeder,
 * which hands it to the seed contributors.
 */
using Weltenex.Saas.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace Weltenex.Saas
{
    public class MireRoDbMigratorManagement : IMireRoDbMigratorManagement, ITransientDependency
    {
        private readonly ITenantRepository tenantRepository;
        private readonly IEnumerable<ISaasDbSchemaMigrator> dbSchemaMigrators;
        private readonly IDataSeeder dataSeeder;
        private readonly IServiceProvider serviceProvider;
        private readonly ICurrentTenant currentTenant;

        /// <summary>
        /// Starts as the no-op logger set in the constructor; the property setter lets a container
        /// or caller swap in a real logger.
        /// </summary>
        public ILogger<SaasDbMigrationService> Logger { get; set; }

        public MireRoDbMigratorManagement(ITenantRepository tenantRepository,
                                          IEnumerable<ISaasDbSchemaMigrator> dbSchemaMigrators,
                                          IDataSeeder dataSeeder,
                                          IServiceProvider serviceProvider,
                                          ICurrentTenant _currentTenant)
        {
            this.tenantRepository = tenantRepository;
            this.dbSchemaMigrators = dbSchemaMigrators;
            this.dataSeeder = dataSeeder;
            this.serviceProvider = serviceProvider;
            currentTenant= _currentTenant;

            Logger = NullLogger<SaasDbMigrationService>.Instance;
        }

        public async Task DbMigrator(Guid tenantId)
        {
            // ABP's GetAsync throws when no tenant has this id, so an unknown id stops before any
            // migration or seeding.
            var tenant = await tenantRepository.GetAsync(tenantId);
            // Change returns a scope that restores the previous tenant when disposed; migrators
            // and seeders resolve connection strings and data filters from this ambient tenant.
            using (currentTenant.Change(tenantId))
            {
                // A tenant with no connection strings of its own uses the host database, which is
                // already migrated, so it is only seeded.
                if (tenant.ConnectionStrings.Any())
                {
                    var tenantConnectionStrings = tenant.ConnectionStrings
                        .Select(x => x.Value)
                        .ToList();

                    // Each migrator runs in enumeration order under the tenant scope, so it
                    // targets the tenant's own database rather than the host's.
                    foreach (var migrator in dbSchemaMigrators)
                    {
                        await migrator.MigrateAsync();
                    }
                }

                // Runs inside the using block so seed contributors see this tenant as current,
                // whether or not migration ran.
                await SeedDataAsync(tenant);
            }

        }

        /// <summary>
        /// A null tenant gives a context with a null tenant id, which ABP treats as a host-side
        /// seed.
        /// </summary>
        private async Task SeedDataAsync(Tenant? tenant = null)
        {
            // The admin credentials go to the seed contributors as context properties; the password
            // comes from the "Saas:AdminPassword" setting.
            await dataSeeder.SeedAsync(new DataSeedContext(tenant?.Id)
                .WithProperty("AdminEmail", "admin@abp.io")
                .WithProperty("AdminPassword", serviceProvider.GetRequiredService<IConfiguration>()["Saas:AdminPassword"])
            );
        }
    }
}
