using System;
using Saas.Aliyun.Oss.Dtos;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Weltenex.Saas.TenantOssFiles;

/// <summary>
/// A file or folder record owned by a tenant; folders have no storage object behind them.
/// </summary>
public class TenantOssFile : FullAuditedEntity<Guid>, IMultiTenant
{
    public TenantOssFile()
    {
        
    }
    
    /// <summary>
    /// Use when the caller picks the key, since the OssKey is built from the Id.
    /// </summary>
    public TenantOssFile(Guid id) : base(id)
    {

    }
    /// <summary>
    /// 分区名称
    /// </summary>
    public virtual string Partition { get; set; }
    /// <summary>
    /// 租户ID
    /// </summary>
    public virtual Guid? TenantId { get; set; }
    /// <summary>
    /// Oss桶类型
    /// </summary>
    public virtual string OssBucketType { get; set; }
    /// <summary>
    /// OssKey，作为Oss上传的唯一key
    /// </summary>
    public virtual string OssKey { get; set; }
    /// <summary>
    /// Oss桶名称
    /// </summary>
    public virtual string OssBucket { get; set; }
    /// <summary>
    /// 文件名
    /// </summary>
    public virtual string Name { get; set; }
    /// <summary>
    /// 文件的字节大小
    /// </summary>
    public virtual long Size { get; set; }
    /// <summary>
    /// 文件路径，不包含文件名称（Path前最好加上存储桶名称 若为根目记录则设为tinyId没有斜杠/）
    /// </summary>
    public virtual string Path { get; set; }
    /// <summary>
    /// 文件全路径，包括名称（加上存储桶名称）
    /// </summary>
    public virtual string FullPath { get; set; }
    /// <summary>
    /// 文件后缀，也就是类型
    /// </summary>
    public virtual string Suffix { get; set; }
    /// <summary>
    /// 是否文件夹
    /// </summary>
    public virtual bool IsDir { get; set; }
    /// <summary>
    /// 恢复到原始目录的过期的时间
    /// </summary>
    public virtual DateTime RecoverExpTime { get; set; }
    /// <summary>
    /// 用户权限(参考：PermissionConstants) 类似：Permissions{1111}
    /// </summary>
    public virtual string Permissions { get; set; }
}
