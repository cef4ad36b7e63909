/*
 * Starts the application and checks that the domain's own interfaces resolve to its
 * implementations next to the language, multi-tenancy and email settings, that the tenant migrator
 * creates a separate database and seeds each tenant, and that a tenancy name survives a save. Each
 * test builds and disposes its own SaasTestApplication, so none shares a database or folder with
 * another.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Volo.Abp.Emailing;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Weltenex.Saas.MessageHandlers;
using Weltenex.Saas.Mp;
using Weltenex.Saas.TenantManagement;
using Weltenex.Saas.TenantOssFiles;
using Weltenex.Saas.UserNotifications;
using Weltenex.Saas.Wechat;
using Xunit;

namespace Weltenex.Saas.Tests;

public class StartTests
{
    [Fact]
    public void Start_resolves_own_services_with_languages_multi_tenancy_and_null_email_sender()
    {
        using var app = new SaasTestApplication();

        Assert.IsType<TenantOssFileManager>(app.Get<ITenantOssFileManager>());
        Assert.IsType<UserNotificationManager>(app.Get<IUserNotificationManager>());
        Assert.IsType<WechatMsgManager>(app.Get<IWechatMsgManager>());
        Assert.IsType<UserProviderKeyService>(app.Get<IUserProviderKeyService>());
        Assert.IsType<WechatMpMessageTemplate>(app.Get<IWechatMpMessageTemplate>());
        Assert.IsType<WeltenexSaasMessageEventManager>(app.Get<ISaasMessageEventManager>());
        Assert.IsType<MireRoDbMigratorManagement>(app.Get<IMireRoDbMigratorManagement>());
        // Only the count of configured languages is checked, not which ones.
        Assert.Equal(18, app.Get<IOptions<AbpLocalizationOptions>>().Value.Languages.Count);
        Assert.True(app.Get<IOptions<AbpMultiTenancyOptions>>().Value.IsEnabled);
        Assert.IsType<NullEmailSender>(app.Get<IEmailSender>());
    }

    [Fact]
    public async Task DbMigrator_creates_a_tenant_database_and_seeds_tenants_with_and_without_one()
    {
        using var app = new SaasTestApplication();
        var tenants = app.Get<ITenantRepository>();
        var ownDatabase = new Tenant(Guid.NewGuid(), "own");
        // Only this tenant gets a Default connection string; the shared tenant has none.
        ownDatabase.ConnectionStrings.Add(new TenantConnectionString("Default", app.ConnectionString("own")));
        var sharedDatabase = new Tenant(Guid.NewGuid(), "shared");
        await tenants.InsertAsync(ownDatabase, autoSave: true);
        await tenants.InsertAsync(sharedDatabase, autoSave: true);

        // The calls run one after the other, which fixes the order the seed contexts are recorded
        // in below.
        await app.Get<IMireRoDbMigratorManagement>().DbMigrator(ownDatabase.Id);
        await app.Get<IMireRoDbMigratorManagement>().DbMigrator(sharedDatabase.Id);

        using (var connection = new SqliteConnection(app.ConnectionString("own")))
        {
            connection.Open();
            // sqlite_master lists the tables in the tenant's own file, and SQLite returns count(*)
            // as a 64-bit integer, hence 1L.
            using var command = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE name = 'TenantOssFiles'", connection);
            Assert.Equal(1L, command.ExecuteScalar());
        }
        var seeded = app.Get<RecordingDataSeedContributor>().Contexts;
        // Both tenants are seeded, with or without a database of their own, and each context
        // carries that tenant's id.
        Assert.Equal(new Guid?[] { ownDatabase.Id, sharedDatabase.Id }, seeded.Select(c => c.TenantId));
        Assert.Equal("admin@abp.io", seeded[0].Properties["AdminEmail"]);
        // The password comes from the Saas:AdminPassword value that SaasTestApplication puts in
        // configuration.
        Assert.Equal("test-admin-password", seeded[0].Properties["AdminPassword"]);
    }

    [Fact]
    public async Task Tenancy_name_is_saved_and_read_back_and_null_when_never_set()
    {
        using var app = new SaasTestApplication();
        var named = new Tenant(Guid.NewGuid(), "named");
        // The first tenant gets a tenancy name before it is inserted; the second never gets one.
        named.SetTenancyName("Weltenex GmbH");
        var unnamed = new Tenant(Guid.NewGuid(), "unnamed");
        await app.Get<ITenantRepository>().InsertAsync(named, autoSave: true);
        await app.Get<ITenantRepository>().InsertAsync(unnamed, autoSave: true);

        // The reads run in a unit of work, as an application service would, and check the value
        // after the save.
        await app.InUnitOfWorkAsync(async () =>
        {
            Assert.Equal("Weltenex GmbH", (await app.Get<ITenantRepository>().GetAsync(named.Id)).GetTenancyName());
            Assert.Null((await app.Get<ITenantRepository>().GetAsync(unnamed.Id)).GetTenancyName());
        });
    }
}
