/*
 * Tests the tenant file manager, with each test running against its own SaasTestApplication, which
 * is disposed afterwards. Helpers switch the current tenant and run each manager call in its own
 * unit of work, so the change is saved before the repository reads the record back. Upload plays
 * the client's part by writing object bytes under the app folder, keyed by bucket and key. The
 * delete and size-sum tests rely on those files. Each test checks the stored record's key, bucket,
 * path or deleted state, and the policy the manager returns.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Weltenex.Saas.TenantOssFiles;
using Xunit;

namespace Weltenex.Saas.Tests;

public sealed class TenantOssFileManagerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so no test shares an app or stored records
    /// with another.
    /// </summary>
    private readonly SaasTestApplication _app = new();

    public void Dispose() => _app.Dispose();

    private ITenantOssFileManager Files => _app.Get<ITenantOssFileManager>();

    /// <summary>
    /// The returned scope restores the previous tenant when disposed, so each using block bounds
    /// the tenant it sets.
    /// </summary>
    private IDisposable ChangeTenant(Guid? tenantId) => _app.Get<ICurrentTenant>().Change(tenantId);

    /// <summary>
    /// Creates a file record named "a.txt" of size 3, saved when its unit of work completes.
    /// </summary>
    private Task<TenantOssFileDo> CreateAsync() => _app.InUnitOfWorkAsync(() => Files.CreateAsync(new TenantOssFileDo { Name = "a.txt", Size = 3 }));

    private Task<TenantOssFileDo> CreateDicAsync() => _app.InUnitOfWorkAsync(() => Files.CreateDicAsync(new TenantOssFileDo { Name = "docs" }));

    /// <summary>
    /// GetAsync throws EntityNotFoundException for a missing or deleted record, which the delete
    /// test relies on.
    /// </summary>
    private Task<TenantOssFile> StoredAsync(Guid id) => _app.Get<IRepository<TenantOssFile, Guid>>().GetAsync(id);

    /// <summary>
    /// The client's upload: the object's bytes under its key in the bucket's folder.
    /// </summary>
    private string Upload(TenantOssFile file, int size)
    {
        // Keys hold slashes, for example "Host/{id}", so the object lands in nested folders that
        // the next line creates.
        var path = Path.Combine(_app.Folder, "oss", file.OssBucket, file.OssKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The bytes are all zero because only the length matters: the size-sum test adds up these
        // lengths.
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Create_saves_key_and_bucket_and_returns_a_policy_calling_back_with_tenant_and_file(bool forTenant)
    {
        // A null tenant id means the host side.
        Guid? tenantId = forTenant ? Guid.NewGuid() : null;
        using (ChangeTenant(tenantId))
        {
            var file = await CreateAsync();

            var stored = await StoredAsync(file.Id);
            Assert.Equal(tenantId, stored.TenantId);
            // Host keys are "Host/{fileId}" and tenant keys are "Tenant/{tenantId}/{fileId}".
            Assert.Equal(forTenant ? $"Tenant/{tenantId}/{file.Id}" : $"Host/{file.Id}", stored.OssKey);
            Assert.Equal(("private-files", "private"), (stored.OssBucket, stored.OssBucketType));
            // The callback is Base64 over UTF-8 JSON, and its callbackBody field is itself JSON
            // for OssCallBackModel, so both layers are decoded before the ids are compared.
            var callback = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(file.PolicyRequest.Callback)));
            var body = JsonConvert.DeserializeObject<OssCallBackModel>(callback["callbackBody"]!.ToString())!;
            Assert.Equal((tenantId, file.Id), (body.TenantId, body.FileId));
        }
    }

    [Fact]
    public async Task CreateDic_saves_a_folder_without_policy_or_object()
    {
        var folder = await CreateDicAsync();

        Assert.True((await StoredAsync(folder.Id)).IsDir);
        Assert.Null(folder.PolicyRequest);
        // Not even the oss folder exists, so creating a folder writes no object.
        Assert.False(Directory.Exists(Path.Combine(_app.Folder, "oss")));
    }

    [Fact]
    public async Task Update_rebuilds_the_key_and_saves_the_bucket_of_the_new_partition()
    {
        var file = await CreateAsync();
        // The changed key is discarded, because Update rebuilds the key from the file id and
        // tenant.
        file.OssKey = "elsewhere";
        file.PartitionType = PartitionType.PublicRead;

        var updated = await _app.InUnitOfWorkAsync(() => Files.UpdateAsync(file));

        var stored = await StoredAsync(file.Id);
        Assert.Equal($"Host/{file.Id}", stored.OssKey);
        Assert.Equal(("public-files", "public-read"), (stored.OssBucket, stored.OssBucketType));
        // The returned policy points at the rebuilt key, not at the key the caller passed in.
        Assert.Equal(stored.OssKey, updated.PolicyRequest.Key);
    }

    [Fact]
    public async Task Move_saves_the_new_path_and_refuses_a_folder()
    {
        var file = await CreateAsync();
        var folder = await CreateDicAsync();

        await _app.InUnitOfWorkAsync(() => Files.MoveAsync(file.Id, "docs/2026"));

        Assert.Equal("docs/2026", (await StoredAsync(file.Id)).Path);
        // ThrowsAsync needs the exact type, so the refusal is a plain Exception and the message
        // text is compared exactly.
        var refused = await Assert.ThrowsAsync<Exception>(() => _app.InUnitOfWorkAsync(() => Files.MoveAsync(folder.Id, "docs")));
        Assert.Equal("不可移动文件夹！", refused.Message);
    }

    [Fact]
    public async Task Delete_removes_a_files_object_and_hides_the_records_of_file_and_folder()
    {
        var file = await CreateAsync();
        var folder = await CreateDicAsync();
        // Uploads the object first so there is a real file for Delete to remove.
        var objectPath = Upload(file, 3);

        await _app.InUnitOfWorkAsync(() => Files.DeleteAsync(file.Id));
        await _app.InUnitOfWorkAsync(() => Files.DeleteAsync(folder.Id));

        Assert.False(File.Exists(objectPath));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => StoredAsync(file.Id));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => StoredAsync(folder.Id));
    }

    [Fact]
    public async Task FileReady_leaves_a_live_record_restores_a_deleted_one_and_fails_for_an_unknown_id()
    {
        var file = await CreateAsync();

        await _app.InUnitOfWorkAsync(() => Files.FileReadyAsync(file.Id));
        // FileReady on a live record saves no change, so LastModificationTime stays null.
        Assert.Null((await StoredAsync(file.Id)).LastModificationTime);

        await _app.InUnitOfWorkAsync(() => Files.DeleteAsync(file.Id));
        await _app.InUnitOfWorkAsync(() => Files.FileReadyAsync(file.Id));
        // The record is found again after Delete, so deleting only hides it and FileReady brings
        // it back.
        Assert.False((await StoredAsync(file.Id)).IsDeleted);

        var unknown = await Assert.ThrowsAsync<Exception>(() => _app.InUnitOfWorkAsync(() => Files.FileReadyAsync(Guid.NewGuid())));
        Assert.Equal("无此文件数据!", unknown.Message);
    }

    [Fact]
    public async Task BuildDownUrl_signs_the_key_until_the_expiry_with_the_client_of_the_bucket_type()
    {
        // A fixed UTC expiry makes the Expires query value predictable for both asserts.
        var expiry = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Without a bucket type the private bucket is signed; passing "public-read" signs against
        // the public bucket instead.
        Assert.Contains("/private-files/Host/a?Expires=1798761600&Signature=", Files.BuildDownUrl("Host/a", expiry));
        Assert.Contains("/public-files/Host/a?Expires=1798761600&Signature=", await Files.BuildDownUrlAsync("Host/a", expiry, "public-read"));
    }

    [Fact]
    public async Task Sum_of_file_sizes_counts_only_the_current_tenants_objects()
    {
        var tenantId = Guid.NewGuid();
        // Host object of 5 bytes; the tenant gets 7 + 11 = 18; another tenant gets 13, which
        // neither sum includes.
        Upload(await CreateAsync(), 5);
        using (ChangeTenant(tenantId))
        {
            Upload(await CreateAsync(), 7);
            Upload(await CreateAsync(), 11);
        }
        using (ChangeTenant(Guid.NewGuid()))
        {
            Upload(await CreateAsync(), 13);
        }

        using (ChangeTenant(tenantId))
        {
            Assert.Equal(18, Files.GetSumTenantFilesSize());
        }
        // Back on the host, only the 5-byte host object counts, so tenant objects are not added to
        // the host sum.
        Assert.Equal(5, Files.GetSumTenantFilesSize());
    }
}
