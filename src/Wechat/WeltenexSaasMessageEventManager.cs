/*
 * Replaces the registered ISaasMessageEventManager with fixed replies to incoming WeChat messages.
 * Location, scan-push, subscribe and unsubscribe events all get the same text reply, meaning
 * "event received successfully", built by DefaultResponseMessage. A text message gets a reply
 * meaning "cannot process this message:" followed by the text that was received.
 */
using Senparc.NeuChar.Entities;
using Senparc.Weixin.MP.Entities;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Services;

namespace Weltenex.Saas.Wechat
{
    [Dependency(ReplaceServices = true)]
    [ExposeServices(typeof(Weltenex.Saas.MessageHandlers.ISaasMessageEventManager))]
    public class WeltenexSaasMessageEventManager : DomainService, Weltenex.Saas.MessageHandlers.ISaasMessageEventManager
    {
        public IResponseMessageBase DefaultResponseMessage(IRequestMessageBase requestMessage)
        {
            // CreateFromRequestMessage builds a text reply addressed back to the sender of the
            // request.
            var responseMessage = ResponseMessageBase.CreateFromRequestMessage<ResponseMessageText>(requestMessage, null);
            responseMessage.Content = "事件接收成功";
            return responseMessage;
        }

        public Task<IResponseMessageBase> OnEvent_LocationRequestAsync(RequestMessageEvent_Location requestMessage)
        {
            return Task.FromResult(DefaultResponseMessage(requestMessage));
        }

        public Task<IResponseMessageBase> OnEvent_ScancodePushRequestAsync(RequestMessageEvent_Scancode_Push requestMessage)
        {
            return Task.FromResult(DefaultResponseMessage(requestMessage));
        }

        public Task<IResponseMessageBase> OnEvent_SubscribeRequestAsync(RequestMessageEvent_Subscribe requestMessage)
        {
            return Task.FromResult(DefaultResponseMessage(requestMessage));
        }

        public Task<IResponseMessageBase> OnEvent_UnsubscribeRequestAsync(RequestMessageEvent_Unsubscribe requestMessage)
        {
            return Task.FromResult(DefaultResponseMessage(requestMessage));
        }

        public async Task<IResponseMessageBase> OnTextRequestAsync(RequestMessageText requestMessage)
        {
            var responseMessage = ResponseMessageBase.CreateFromRequestMessage<ResponseMessageText>(requestMessage, null);
            // The user's own text is echoed back after the fixed prefix.
            responseMessage.Content = "无法处理此信息:" + requestMessage.Content;
            return responseMessage;
        }
    }
}
