/*
 * Checks that each entry point of the user notification manager stores the notification in the
 * target tenant rather than the sender's. The saved record's id and data fields fill the
 * placeholders in the link. The default and Wechat events are published only once the unit of work
 * completes. RecordingNotificationHandler collects those events so the test can check their order
 * and fields.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Weltenex.Saas.Share;
using Weltenex.Saas.UserNotifications;
using Xunit;

namespace Weltenex.Saas.Tests;

/// <summary>
/// It is a singleton, so the instance the test resolves owns the same Events list that the event
/// bus writes to.
/// </summary>
public class RecordingNotificationHandler : IDistributedEventHandler<SendDefaultNotificationEto>, IDistributedEventHandler<SendWechatNotificationEto>, ISingletonDependency
{
    public List<SendUserNotificationDo> Events { get; } = new();

    public Task HandleEventAsync(SendDefaultNotificationEto eventData) => Record(eventData);

    public Task HandleEventAsync(SendWechatNotificationEto eventData) => Record(eventData);

    /// <summary>
    /// Both event types pass through this one method, so each is a SendUserNotificationDo and the
    /// asserts read its fields directly.
    /// </summary>
    private Task Record(SendUserNotificationDo eventData)
    {
        Events.Add(eventData);
        return Task.CompletedTask;
    }
}

public sealed class UserNotificationManagerTests : IDisposable
{
    private readonly SaasTestApplication _app = new();

    public void Dispose() => _app.Dispose();

    private async Task<UserNotifyItem?> StoredAsync(Guid? tenantId, Guid userId)
    {
        using (_app.Get<ICurrentTenant>().Change(tenantId))
        {
            return await _app.Get<IRepository<UserNotifyItem, Guid>>().FindAsync(n => n.TargetUserId == userId);
        }
    }

    [Theory]
    [InlineData(nameof(IUserNotificationManager.SendUserNotification), false)]
    [InlineData(nameof(IUserNotificationManager.SendUserNotificationAsync), false)]
    [InlineData(nameof(IUserNotificationManager.SendUserNotificationAsyncAwait), false)]
    [InlineData(nameof(IUserNotificationManager.SendUserNotificationAsyncAwait), true)]
    public async Task Notification_is_stored_in_the_target_tenant_and_both_events_go_out_when_the_unit_of_work_completes(string entryPoint, bool toHost)
    {
        // Only the awaiting entry point is also run with a host target, where the target tenant id
        // is null.
        Guid? senderId = Guid.NewGuid(), targetId = toHost ? null : Guid.NewGuid();
        var userId = Guid.NewGuid();
        var events = _app.Get<RecordingNotificationHandler>().Events;
        // The placeholders become the saved id, "Order" and "Link", giving
        // "/n/{id}?t=Order&m=Link".
        var notification = new SendUserNotificationDo { TargetTenantId = targetId, TargetUserId = userId, Title = "Shipped", DataType = "Order", MsgType = "Link", LinkUrl = "/n/{Id}?t={DataType}&m={MsgType}" };

        using (_app.Get<ICurrentTenant>().Change(senderId))
        {
            await _app.InUnitOfWorkAsync(async () =>
            {
                // Calls the method by name through reflection; a void method's Invoke result is
                // null, so a completed task is awaited instead.
                await ((Task?)typeof(IUserNotificationManager).GetMethod(entryPoint)!.Invoke(_app.Get<IUserNotificationManager>(), new object[] { notification }) ?? Task.CompletedTask);
                // No event has arrived yet inside the unit of work, which shows publishing waits
                // for completion.
                Assert.Empty(events);
            });
        }

        Assert.Null(await StoredAsync(senderId, userId));
        var stored = (await StoredAsync(targetId, userId))!;
        // CreationTenantId keeps the sender's tenant even though the row lives in the target
        // tenant.
        Assert.Equal((senderId, "Shipped", $"/n/{stored.Id}?t=Order&m=Link"), (stored.CreationTenantId, stored.Title, stored.LinkUrl));
        Assert.NotEqual(default, stored.CreationTime);
        // The default event comes first, then the Wechat event.
        Assert.Collection(events, e => Assert.IsType<SendDefaultNotificationEto>(e), e => Assert.IsType<SendWechatNotificationEto>(e));
        Assert.All(events, e => Assert.Equal((targetId, userId, "Shipped", stored.LinkUrl), (e.TargetTenantId, e.TargetUserId, e.Title, e.LinkUrl)));
    }
}
