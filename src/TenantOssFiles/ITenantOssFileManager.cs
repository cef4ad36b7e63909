/*
 * Declares the file-store operations. It covers creating file and folder records, updating, moving
 * and deleting them, marking a file ready, building expiring download URLs (bucket type "private"
 * by default), and summing the tenant's file sizes.
 */
using System;
using System.Threading.Tasks;

namespace Weltenex.Saas.TenantOssFiles;

public interface ITenantOssFileManager
{
    Task<TenantOssFileDo> CreateAsync(TenantOssFileDo entityDo);
    Task<TenantOssFileDo> CreateDicAsync(TenantOssFileDo entityDo);
    Task<TenantOssFileDo> UpdateAsync(TenantOssFileDo entityDo);
    Task<TenantOssFileDo> MoveAsync(Guid id, string path);
    Task DeleteAsync(Guid id);
    Task FileReadyAsync(Guid id);
    string BuildDownUrl(string ossKey, DateTime expireDate, string ossBucketType = "private");
    Task<string> BuildDownUrlAsync(string ossKey, DateTime expireDate, string ossBucketType = "private");
    long GetSumTenantFilesSize();
}
