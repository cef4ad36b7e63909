/*
 * Tests the Wechat features: template rows and their cache, a host-side template lookup made from
 * a tenant, and sending a template message to a tenant user's OpenId. It also covers how link
 * events save UnionIds, how provider keys are resolved, and how message callbacks reply. A tenant
 * user reaches an OpenId through a "platform_user" login holding a host user's id, and that host
 * user carries the OpenId in a "wechat" login or a link row. The helpers save users and links
 * immediately so the services under test can read them.
 */
using System;
using System.Threading.Tasks;
using Senparc.Weixin.MP.Entities;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Weltenex.Saas.MessageHandlers;
using Weltenex.Saas.Mp;
using Weltenex.Saas.TemplateMessage;
using Weltenex.Saas.Wechat;
using Xunit;

namespace Weltenex.Saas.Tests;

/// <summary>
/// Being a record, it is compared by value when the sent message is checked. Its type name is the
/// template type stored for the send test.
/// </summary>
public record OrderShipped(string Number);

public sealed class WechatTests : IDisposable
{
    private readonly SaasTestApplication _app = new();

    public void Dispose() => _app.Dispose();

    private IWechatMsgManager Messages => _app.Get<IWechatMsgManager>();

    private IDisposable ChangeTenant(Guid? tenantId) => _app.Get<ICurrentTenant>().Change(tenantId);

    private async Task<IdentityUser> InsertUserAsync(Guid? tenantId, bool isExternal, string? loginProvider = null, string? providerKey = null)
    {
        // IsExternal marks users whose link row is looked up by their own id.
        var user = new IdentityUser(Guid.NewGuid(), tenantId) { IsExternal = isExternal };
        // A provider key must come with a login provider; users without a login get no provider
        // key.
        if (loginProvider != null) user.Logins.Add(new IdentityUserLogin { LoginProvider = loginProvider, ProviderKey = providerKey! });
        return await _app.Get<IIdentityUserRepository>().InsertAsync(user, autoSave: true);
    }

    private Task InsertLinkAsync(Guid userId, string openId) =>
        _app.Get<IRepository<WechatMpOpenidLinkUnionid, long>>().InsertAsync(new WechatMpOpenidLinkUnionid { UseId = userId, AppId = "app", OpenId = openId }, autoSave: true);

    [Fact]
    public async Task Template_rows_and_their_cache_entries_follow_create_update_and_delete()
    {
        var templates = _app.Get<IWechatMpMessageTemplate>();
        var template = await _app.InUnitOfWorkAsync(() => Messages.CreateAsync(new WechatMsgTemplate { TemplateType = "Shipped", TemplateId = "t-1", LinkMiniProgram = "pages/order" }));
        // Reading through the template service right after create shows its cache already holds
        // the new row.
        Assert.Equal("pages/order", (await templates.GetMpMsgTemplateAsync("Shipped"))!.LinkMiniProgram);

        template.TemplateId = "t-2";
        await _app.InUnitOfWorkAsync(() => Messages.UpdateAsync(template));
        Assert.Equal("t-2", (await _app.Get<IRepository<WechatMsgTemplate, int>>().GetAsync(template.Id)).TemplateId);
        // The cached id follows the update as well as the stored row.
        Assert.Equal("t-2", await templates.GetMpMsgTemplateIdAsync("Shipped"));

        await _app.InUnitOfWorkAsync(() => Messages.DeleteAsync(template.Id));
        // After delete, the cache no longer returns the template.
        Assert.Null(await templates.GetMpMsgTemplateAsync("Shipped"));
    }

    [Fact]
    public async Task Mp_template_is_read_and_cached_from_the_host_side_and_null_for_an_unknown_type()
    {
        var rows = _app.Get<IRepository<WechatMsgTemplate, int>>();
        var row = await rows.InsertAsync(new WechatMsgTemplate { TemplateType = "Paid", TemplateId = "t-9" }, autoSave: true);
        using (ChangeTenant(Guid.NewGuid()))
        {
            // A row saved on the host side is found from inside a tenant.
            Assert.Equal("t-9", await _app.Get<IWechatMpMessageTemplate>().GetMpMsgTemplateIdAsync("Paid"));
            // Deleting through the repository bypasses the manager, so the next read can only
            // succeed from the cache.
            await rows.DeleteAsync(row, autoSave: true);
            Assert.Equal("t-9", await _app.Get<IWechatMpMessageTemplate>().GetMpMsgTemplateIdAsync("Paid"));
            // An unknown template type gives null rather than throwing.
            Assert.Null(await _app.Get<IWechatMpMessageTemplate>().GetMpMsgTemplateIdAsync("Unknown"));
        }
    }

    [Fact]
    public async Task Template_message_goes_to_the_wechat_OpenId_of_the_platform_user_with_the_host_template_and_fails_without_one()
    {
        var tenantId = Guid.NewGuid();
        var hostUser = await InsertUserAsync(null, false, "wechat", "open-1");
        // The tenant user's platform_user login stores the host user's id; the host user's wechat
        // login stores "open-1".
        var tenantUser = await InsertUserAsync(tenantId, false, "platform_user", hostUser.Id.ToString());
        await _app.Get<IRepository<WechatMsgTemplate, int>>().InsertAsync(new WechatMsgTemplate { TemplateType = nameof(OrderShipped), TemplateId = "t-1" }, autoSave: true);
        var data = new OrderShipped("A-1");

        using (ChangeTenant(tenantId))
        {
            await Messages.SendTemplateMsgAsync(tenantUser.Id, "https://shop/orders/A-1", data);
            // A string has no template row, so sending it throws EntityNotFoundException;
            // Assert.Single below proves that the failed call sent nothing.
            await Assert.ThrowsAsync<EntityNotFoundException>(() => Messages.SendTemplateMsgAsync(tenantUser.Id, "https://shop", "no template"));
        }

        Assert.Equal(new SentTemplateMessage("open-1", "t-1", "https://shop/orders/A-1", data), Assert.Single(_app.Get<WechatSendMessageService>().SentMessages));
    }

    [Fact]
    public async Task Link_events_insert_a_link_then_update_its_UnionId_but_never_with_a_blank_one()
    {
        var userId = Guid.NewGuid();
        // Each publish carries the same user, app and OpenId, so later events update the link the
        // first one inserted.
        Task PublishAsync(string? unionId) => _app.Get<IDistributedEventBus>().PublishAsync(new WxAppOpenidLinkUnionidEto { UseId = userId, AppId = "app", OpenId = "open", UnionId = unionId });
        async Task<string?> UnionIdAsync() => (await _app.Get<IRepository<WechatMpOpenidLinkUnionid, long>>().GetAsync(l => l.UseId == userId)).UnionId;

        await PublishAsync("u-1");
        Assert.Equal("u-1", await UnionIdAsync());
        await PublishAsync("u-2");
        Assert.Equal("u-2", await UnionIdAsync());
        // A whitespace UnionId keeps the stored "u-2".
        await PublishAsync(" ");
        Assert.Equal("u-2", await UnionIdAsync());
    }

    [Fact]
    public async Task Provider_key_is_found_by_external_id_or_platform_user_login_and_null_otherwise()
    {
        var tenantId = Guid.NewGuid();
        var hostUser = await InsertUserAsync(null, false);
        var external = await InsertUserAsync(tenantId, true);
        var local = await InsertUserAsync(tenantId, false, "platform_user", hostUser.Id.ToString());
        var withoutLogin = await InsertUserAsync(tenantId, false);
        await InsertLinkAsync(external.Id, "open-e");
        await InsertLinkAsync(hostUser.Id, "open-h");
        var keys = _app.Get<IUserProviderKeyService>();

        // An external user is found through its own link row.
        Assert.Equal("open-e", (await keys.GetProviderUserKeyAsync("app", external.Id, tenantId))!.OpenId);
        // A local user is resolved through its platform_user login to the host user's link.
        Assert.Equal("open-h", (await keys.GetProviderUserKeyAsync("app", local.Id, tenantId))!.OpenId);
        // A local user with no login gets null, as does an app id with no link.
        Assert.Null(await keys.GetProviderUserKeyAsync("app", withoutLogin.Id, tenantId));
        Assert.Null(await keys.GetProviderUserKeyAsync("other-app", external.Id, tenantId));
    }

    [Fact]
    public async Task Callbacks_get_replies_addressed_back_to_the_sender()
    {
        var handler = _app.Get<ISaasMessageEventManager>();
        var text = (ResponseMessageText)await handler.OnTextRequestAsync(new RequestMessageText { FromUserName = "user", ToUserName = "app", Content = "hi" });
        // A text reply repeats the content after a fixed prefix and swaps sender and receiver.
        Assert.Equal(("无法处理此信息:hi", "user", "app"), (text.Content, text.ToUserName, text.FromUserName));

        var events = new[]
        {
            await handler.OnEvent_LocationRequestAsync(new RequestMessageEvent_Location { FromUserName = "user", ToUserName = "app" }),
            await handler.OnEvent_ScancodePushRequestAsync(new RequestMessageEvent_Scancode_Push { FromUserName = "user", ToUserName = "app" }),
            await handler.OnEvent_SubscribeRequestAsync(new RequestMessageEvent_Subscribe { FromUserName = "user", ToUserName = "app" }),
            await handler.OnEvent_UnsubscribeRequestAsync(new RequestMessageEvent_Unsubscribe { FromUserName = "user", ToUserName = "app" })
        };
        // Each event reply has the same fixed text, addressed back to the sender.
        Assert.All(events, reply => Assert.Equal(("事件接收成功", "user", "app"), (((ResponseMessageText)reply).Content, reply.ToUserName, reply.FromUserName)));
    }
}
