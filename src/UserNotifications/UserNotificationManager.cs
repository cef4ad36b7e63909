/*
 * Stores a user notification under its target tenant, then announces it on the distributed event
 * bus. Each public entry point runs the same path. It maps the request to an entity and records
 * the sender's tenant. It then switches to the target tenant to insert and save the entity, and
 * fills placeholders in its link URL. Finally it publishes a default event and a WeChat event
 * through the outbox once the unit of work completes.
 */
using Microsoft.AspNetCore.Identity;
using Weltenex.Saas.Settings;
using Weltenex.Saas.Share;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Settings;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Weltenex.Saas.UserNotifications;

public class UserNotificationManager: DomainService, IUserNotificationManager
{
    protected IRepository<UserNotifyItem, Guid> _repository =>
        LazyServiceProvider.LazyGetRequiredService<IRepository<UserNotifyItem, Guid>>();

    private ILookupNormalizer _lookupNormalizer => LazyServiceProvider.LazyGetRequiredService<ILookupNormalizer>();
    private IDistributedEventBus _distributedEventBus => LazyServiceProvider.LazyGetRequiredService<IDistributedEventBus>();
    protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
    protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<UnitOfWorkManager>();
    protected IUnitOfWork UnitOfWork => UnitOfWorkManager.Current;


    /// <summary>
    /// 发送用户通知
    /// </summary>
    /// <param name="notificationDo"></param>
    /// <returns></returns>
    public virtual async Task SendUserNotificationAsync(SendUserNotificationDo notificationDo)
    {
        await SendNotificationToUserAsync(notificationDo);
    }

    public virtual async Task SendUserNotificationAsyncAwait(SendUserNotificationDo notificationDo)
    {
        await SendNotificationToUserAsync(notificationDo);
    }

    public virtual void SendUserNotification(SendUserNotificationDo notificationDo)
    {
        // Blocks the calling thread until the shared async path finishes.
        SendNotificationToUserAsync(notificationDo).GetAwaiter().GetResult();
    }

    protected virtual async Task SendNotificationToUserAsync(SendUserNotificationDo notificationDo)
    {
        var entity = ObjectMapper.Map<SendUserNotificationDo, UserNotifyItem>(notificationDo);

        // Read before the tenant switch, so this is the sending tenant; a null value means the
        // host.
        entity.CreationTenantId = CurrentTenant.Id;
        // Inside this scope CurrentTenant.Id is the target tenant, null for the host, and the
        // original tenant returns on dispose.
        using (CurrentTenant.Change(notificationDo.TargetTenantId))
        {
            entity.TenantId = CurrentTenant.Id;
            await _repository.InsertAsync(entity, autoSave: true);
            // Runs after the insert, so the Id substituted into the link is the saved one. The
            // events below are mapped afterwards and carry the replaced URL.
            NotificationReplaceUrl(entity);
        }
        await SentNotificationEventsAsync(entity);
    }

    /// <summary>
    /// 替换解析URL
    /// </summary>
    /// <param name="entity"></param>
    protected virtual void NotificationReplaceUrl(UserNotifyItem entity)
    {
        // Supplies the Id, DataType and MsgType values for the helper to substitute into LinkUrl.
        var replaces = new Dictionary<string, string> { { "Id", entity.Id.ToString() }, { "DataType", entity.DataType }, { "MsgType", entity.MsgType } };

        entity.LinkUrl = WeltenexStringReplaceHelp.WeltenexReplace(entity.LinkUrl, replaces);
    }

    protected virtual async Task SentNotificationEventsAsync(UserNotifyItem entity)
    {
        var defaultNotificationEto = ObjectMapper.Map<UserNotifyItem, SendDefaultNotificationEto>(entity);
        // Sent only when the surrounding unit of work completes, through the outbox, so a
        // rolled-back send publishes nothing. Both events are mapped from the same entity, with
        // TargetTenantId set to the target tenant.
        await _distributedEventBus.PublishAsync(defaultNotificationEto, onUnitOfWorkComplete: true, useOutbox: true);

        var wechatNotificationEto = ObjectMapper.Map<UserNotifyItem, SendWechatNotificationEto>(entity);
        await _distributedEventBus.PublishAsync(wechatNotificationEto, onUnitOfWorkComplete: true, useOutbox: true);
    }
}
