using System;

namespace Weltenex.Saas.TenantOssFiles;

/// <summary>
/// The body that storage posts back once a file is uploaded.
/// </summary>
public class OssCallBackModel
{
    public Guid? TenantId { get; set; }
    public Guid FileId { get; set; }
}
