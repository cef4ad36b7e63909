namespace Weltenex.Saas.Share;

/// <summary>
/// A stored notification, for the default delivery.
/// </summary>
public class SendDefaultNotificationEto : SendUserNotificationDo
{
}
