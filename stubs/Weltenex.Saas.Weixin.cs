// Stand-in for the maker's WeChat module (SaasWeixinModule; not available here): the contracts that this domain
// implements or calls, and a template-message sender that logs and keeps what it is handed, as WeChat's
// servers can't be reached.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Senparc.NeuChar.Entities;
using Senparc.Weixin.MP.Entities;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Weltenex.Saas.Wechat;

namespace Weltenex.Saas.Wechat
{
    public class SaasWeixinModule : AbpModule
    {
    }

    public class MsgTemplateCacheItem
    {
        public string TemplateId { get; set; } = null!;
        public string TemplateType { get; set; } = null!;
        public string? LinkMiniProgram { get; set; }
    }

    /// <summary>
    /// Published when a user of a WeChat app is known by its OpenId, and by its UnionId where there is one.
    /// </summary>
    public class WxAppOpenidLinkUnionidEto
    {
        public Guid UseId { get; set; }
        public string AppId { get; set; } = null!;
        public string OpenId { get; set; } = null!;
        public string? UnionId { get; set; }
    }
}

namespace Weltenex.Saas.Mp
{
    public class WechatPlatformOpenIds
    {
        public Guid UseId { get; set; }
        public string AppId { get; set; } = null!;
        public string OpenId { get; set; } = null!;
        public string? UnionId { get; set; }
    }

    public interface IUserProviderKeyService
    {
        Task<WechatPlatformOpenIds?> GetProviderUserKeyAsync(string appId, Guid userId, Guid? tenantId = null);
    }

    public interface IWechatMpMessageTemplate
    {
        Task<string> GetMpMsgTemplateIdAsync(string templateType);
        Task<MsgTemplateCacheItem?> GetMpMsgTemplateAsync(string templateType);
    }
}

namespace Weltenex.Saas.MessageHandlers
{
    /// <summary>
    /// Called by the WeChat module for the callbacks it receives.
    /// </summary>
    public interface ISaasMessageEventManager
    {
        Task<IResponseMessageBase> OnTextRequestAsync(RequestMessageText requestMessage);
        Task<IResponseMessageBase> OnEvent_LocationRequestAsync(RequestMessageEvent_Location requestMessage);
        Task<IResponseMessageBase> OnEvent_ScancodePushRequestAsync(RequestMessageEvent_Scancode_Push requestMessage);
        Task<IResponseMessageBase> OnEvent_SubscribeRequestAsync(RequestMessageEvent_Subscribe requestMessage);
        Task<IResponseMessageBase> OnEvent_UnsubscribeRequestAsync(RequestMessageEvent_Unsubscribe requestMessage);
    }
}

namespace Weltenex.Saas.TemplateMessage
{
    public interface IWechatSendMessageService
    {
        Task SendTemplateMessageAsync(string? openId, string? templateId, string url, object data);
    }

    public record SentTemplateMessage(string? OpenId, string? TemplateId, string Url, object Data);

    public class WechatSendMessageService : IWechatSendMessageService, ISingletonDependency
    {
        private readonly ILogger<WechatSendMessageService> _logger;

        public WechatSendMessageService(ILogger<WechatSendMessageService> logger)
        {
            _logger = logger;
        }

        public List<SentTemplateMessage> SentMessages { get; } = new();

        public Task SendTemplateMessageAsync(string? openId, string? templateId, string url, object data)
        {
            _logger.LogInformation("Template message {TemplateId} to {OpenId}: {Url}", templateId, openId, url);
            SentMessages.Add(new SentTemplateMessage(openId, templateId, url, data));
            return Task.CompletedTask;
        }
    }
}
