/*
 * Declares three ways to send one user notification: one synchronous call and two asynchronous
 * ones.
 */
using System.Threading.Tasks;
using Weltenex.Saas.Share;

namespace Weltenex.Saas.UserNotifications;

public interface IUserNotificationManager
{
    void SendUserNotification(SendUserNotificationDo notificationDo);
    Task SendUserNotificationAsync(SendUserNotificationDo notificationDo);
    Task SendUserNotificationAsyncAwait(SendUserNotificationDo notificationDo);
}
