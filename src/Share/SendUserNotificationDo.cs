using System;

namespace Weltenex.Saas.Share;

/// <summary>
/// A notification to send to one user of the target tenant (null: the host).
/// </summary>
public class SendUserNotificationDo
{
    public Guid? TargetTenantId { get; set; }
    public Guid TargetUserId { get; set; }
    public string? NotificationData { get; set; }
    public string? DataType { get; set; }
    public string? Status { get; set; }
    public string? MsgType { get; set; }
    public string? Title { get; set; }
    public string? LinkUrl { get; set; }
    public string? Tag { get; set; }
    public string? Content { get; set; }
}
