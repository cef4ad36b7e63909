// Stand-in for the Senparc WeChat SDK (Senparc.NeuChar and Senparc.Weixin.MP, not served here): the request
// and reply message types that the callback handlers use.
using Senparc.NeuChar.Entities;

namespace Senparc.NeuChar.Entities
{
    public interface IRequestMessageBase
    {
        string FromUserName { get; set; }
        string ToUserName { get; set; }
    }

    public interface IResponseMessageBase
    {
        string FromUserName { get; set; }
        string ToUserName { get; set; }
    }
}

namespace Senparc.Weixin.MP.Entities
{
    public class RequestMessageBase : IRequestMessageBase
    {
        public string FromUserName { get; set; } = "";
        public string ToUserName { get; set; } = "";
    }

    public class RequestMessageText : RequestMessageBase
    {
        public string Content { get; set; } = "";
    }

    public class RequestMessageEvent_Location : RequestMessageBase { }
    public class RequestMessageEvent_Scancode_Push : RequestMessageBase { }
    public class RequestMessageEvent_Subscribe : RequestMessageBase { }
    public class RequestMessageEvent_Unsubscribe : RequestMessageBase { }

    public class ResponseMessageBase : IResponseMessageBase
    {
        public string FromUserName { get; set; } = "";
        public string ToUserName { get; set; } = "";

        /// <summary>
        /// A reply addressed back to the sender of the request.
        /// </summary>
        public static T CreateFromRequestMessage<T>(IRequestMessageBase requestMessage, object? options) where T : ResponseMessageBase, new()
        {
            return new T { ToUserName = requestMessage.FromUserName, FromUserName = requestMessage.ToUserName };
        }
    }

    public class ResponseMessageText : ResponseMessageBase
    {
        public string Content { get; set; } = "";
    }
}
