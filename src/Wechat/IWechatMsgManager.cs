/*
 * Declares creating, updating and deleting WeChat message templates (by int Id), and sending a
 * template message to a user.
 */
using System;
using System.Threading.Tasks;

namespace Weltenex.Saas.Wechat
{
    public interface IWechatMsgManager
    {
        Task<WechatMsgTemplate> CreateAsync(WechatMsgTemplate entity);
        Task<WechatMsgTemplate> UpdateAsync(WechatMsgTemplate entity);
        Task DeleteAsync(int id);
        Task SendTemplateMsgAsync(Guid userId, string url, object data);
    }
}
