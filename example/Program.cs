/*
 * Boots the ABP application on the EF Core module and makes sure the database schema exists. It
 * then opens one unit of work, creates a folder record and a file record inside that folder
 * through the file manager, and completes the unit of work. Last, it prints the folder and the
 * file's storage key, bucket and upload policy fields.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Uow;
using Weltenex.Saas.Data;
using Weltenex.Saas.EntityFrameworkCore;
using Weltenex.Saas.TenantOssFiles;

// appsettings.json, the SQLite file and the object store's folder all sit beside the program.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

using var application = await AbpApplicationFactory.CreateAsync<SaasEntityFrameworkCoreModule>();
await application.InitializeAsync();
var services = application.ServiceProvider;

// This runs before the unit of work below because the tables must exist before any record is
// written.
await services.GetRequiredService<ISaasDbSchemaMigrator>().MigrateAsync();

var fileManager = services.GetRequiredService<ITenantOssFileManager>();
using (var unitOfWork = services.GetRequiredService<IUnitOfWorkManager>().Begin())
{
    var folder = await fileManager.CreateDicAsync(new TenantOssFileDo { Name = "Documents" });
    // The folder must be created first, since its Id becomes this file's Path.
    var file = await fileManager.CreateAsync(new TenantOssFileDo { Name = "report.pdf", Suffix = "pdf", Size = 2048, Path = folder.Id.ToString() });
    await unitOfWork.CompleteAsync();

    Console.WriteLine($"Folder: {folder.Name} ({folder.Id})");
    Console.WriteLine($"OssKey: {file.OssKey}");
    Console.WriteLine($"Bucket: {file.OssBucket} ({file.OssBucketType})");
    Console.WriteLine($"Policy: {file.PolicyRequest.Policy}");
    Console.WriteLine($"Signature: {file.PolicyRequest.Signature}");
    Console.WriteLine($"Callback: {file.PolicyRequest.Callback}");
}

await application.ShutdownAsync();
