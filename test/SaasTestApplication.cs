/*
 * Starts the whole SaaS application for one test, with configuration in memory and SQLite host and
 * tenant databases plus the object store in a fresh temporary folder. The constructor builds and
 * initializes the ABP application on SaasTestModule, then migrates the host schema before any test
 * code runs. Tests resolve services from the root provider with Get and run work needing a unit of
 * work through InUnitOfWorkAsync; Dispose shuts the application down and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;
using Weltenex.Saas.Data;
using Weltenex.Saas.EntityFrameworkCore;

namespace Weltenex.Saas.Tests;

/// <summary>
/// The application as the example builds it, on SQLite and an object store in a temporary folder, with its host schema.
/// </summary>
public sealed class SaasTestApplication : IDisposable
{
    private readonly IAbpApplicationWithInternalServiceProvider _application;

    public SaasTestApplication()
    {
        // Folder is set by its initializer before this body runs, so the directory exists before
        // the host database and object store are placed in it.
        Directory.CreateDirectory(Folder);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = ConnectionString("host"),
            ["Oss:Folder"] = Path.Combine(Folder, "oss"),
            ["Oss:Secret"] = "test-secret",
            ["Oss:Clients:Default:Bucket"] = "private-files",
            ["Oss:Clients:Default:BucketType"] = "private",
            ["Oss:Clients:public-read:Bucket"] = "public-files",
            ["Oss:Clients:public-read:BucketType"] = "public-read",
            ["Saas:AdminPassword"] = "test-admin-password",
            ["Abp:Telemetry:IsEnabled"] = "false"
        }).Build();
        // ReplaceConfiguration makes the in-memory values above the configuration that the modules
        // read.
        _application = AbpApplicationFactory.Create<SaasTestModule>(options => options.Services.ReplaceConfiguration(configuration));
        _application.Initialize();
        Get<ISaasDbSchemaMigrator>().MigrateAsync().GetAwaiter().GetResult();
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "saas-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Pooling=False lets a disposed connection release its file at once, so Dispose can delete the
    /// folder; for example ConnectionString("own") points at own.db inside Folder.
    /// </summary>
    public string ConnectionString(string database) => $"Data Source={Path.Combine(Folder, database + ".db")};Pooling=False";

    public T Get<T>() where T : notnull => _application.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Runs the call in a unit of work, as an application service does.
    /// </summary>
    public async Task<T> InUnitOfWorkAsync<T>(Func<Task<T>> call)
    {
        // If call throws, CompleteAsync is skipped and disposing the unit of work drops its
        // unsaved changes.
        using var unitOfWork = Get<IUnitOfWorkManager>().Begin();
        var result = await call();
        await unitOfWork.CompleteAsync();
        return result;
    }

    /// <summary>
    /// The dummy result 0 lets the non-generic overload reuse the generic one.
    /// </summary>
    public Task InUnitOfWorkAsync(Func<Task> call) => InUnitOfWorkAsync(async () => { await call(); return 0; });

    public void Dispose()
    {
        _application.Shutdown();
        _application.Dispose();
        Directory.Delete(Folder, true);
    }
}

[DependsOn(typeof(SaasEntityFrameworkCoreModule))]
public class SaasTestModule : AbpModule
{
}

public class RecordingDataSeedContributor : IDataSeedContributor, ISingletonDependency
{
    /// <summary>
    /// Holds the seed contexts in the order they arrived, for tests to compare.
    /// </summary>
    public List<DataSeedContext> Contexts { get; } = new();

    public Task SeedAsync(DataSeedContext context)
    {
        Contexts.Add(context);
        return Task.CompletedTask;
    }
}
