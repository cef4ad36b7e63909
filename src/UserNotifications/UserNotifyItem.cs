using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Weltenex.Saas.UserNotifications;

/// <summary>
/// One notification addressed to one user, stored in the tenant that receives it.
/// </summary>
public class UserNotifyItem : FullAuditedEntity<Guid>, IMultiTenant
{
    /// <summary>
    /// Parameterless constructor kept for EntityFramework materialisation.
    /// </summary>
    public UserNotifyItem()
    {
        /* Constructor is needed for EntityFramework. Do not need to
         * user it from the application code.
         */
    }

    /// <summary>
    /// Use this constructor when the caller picks the key itself.
    /// </summary>
    public UserNotifyItem(Guid id)
    {
        Id = id;
    }

    /// <summary>
    /// 租户ID
    /// </summary>
    public virtual Guid? TenantId { get; set; }
    /// <summary>
    /// 发送的指定的用户ID
    /// </summary>
    public virtual Guid TargetUserId { get; set; }
    /// <summary>
    /// 租户ID
    /// </summary>
    public virtual Guid? CreationTenantId { get; set; }
    /// <summary>
    /// 附加数据
    /// </summary>
    public virtual string? NotificationData { get; set; }
    /// <summary>
    /// 附加数据类型
    /// </summary>
    public virtual string? DataType { get; set; }
    /// <summary>
    /// 状态
    /// </summary>
    public virtual string? Status { get; set; }
    /// <summary>
    /// 消息类型 普通、链接、富文本类型
    /// </summary>
    public virtual string? MsgType { get; set; }
    /// <summary>
    /// 标题
    /// </summary>
    public virtual string? Title { get; set; }
    /// <summary>
    /// 链接URL
    /// </summary>
    public virtual string? LinkUrl { get; set; }
    /// <summary>
    /// 标记
    /// </summary>
    public virtual string? Tag { get; set; }
    /// <summary>
    /// 内容
    /// </summary>
    public virtual string? Content { get; set; }
}
