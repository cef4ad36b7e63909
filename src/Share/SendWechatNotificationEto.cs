namespace Weltenex.Saas.Share;

/// <summary>
/// A stored notification, for delivery through WeChat.
/// </summary>
public class SendWechatNotificationEto : SendUserNotificationDo
{
}
