/*
 * Extends the stored file entity with upload-only data: the signed POST policy, its expiry, and
 * the partition that selects the storage client, which is Private by default.
 */
using Saas.Aliyun.Oss.Dtos;
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Weltenex.Saas.TenantOssFiles;

public class TenantOssFileDo: TenantOssFile
{
    public virtual PolicyTokenDto PolicyRequest { get; set; }

    public DateTime PolicyExpireDate { get; set; }

    public virtual PartitionType PartitionType { get; set; } = PartitionType.Private;

}
