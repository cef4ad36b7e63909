/*
 * Manages WeChat message templates and sends template messages. Create and update save the entity,
 * flush the unit of work, and then write the cache entry keyed by TemplateType. Delete removes
 * both the row and its cache entry. SendTemplateMsgAsync resolves the user's WeChat openid and a
 * template id, then passes both to the send service. The template type is the runtime class name
 * of the message data object.
 */
using Weltenex.Saas.TemplateMessage;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;
using Volo.Abp.Uow;

namespace Weltenex.Saas.Wechat
{
    public class WechatMsgManager : DomainService, IWechatMsgManager
    {
        protected IWechatSendMessageService _weltenexSentMsg => LazyServiceProvider.LazyGetRequiredService<IWechatSendMessageService>();
        protected IIdentityUserRepository _identityUserRepository => LazyServiceProvider.LazyGetRequiredService<IIdentityUserRepository>();
        protected IDistributedCache<MsgTemplateCacheItem> _cache => LazyServiceProvider.LazyGetRequiredService <IDistributedCache<MsgTemplateCacheItem>>();
        protected IRepository<WechatMsgTemplate, int> _repository => LazyServiceProvider.LazyGetRequiredService<IRepository<WechatMsgTemplate, int>>();
        protected IUnitOfWork UnitOfWork => LazyServiceProvider.LazyGetRequiredService<IUnitOfWork>();

        public virtual async Task<WechatMsgTemplate> CreateAsync(WechatMsgTemplate entity)
        {
            await _repository.InsertAsync(entity);
            // Flushing before caching means a failed write leaves the cache untouched.
            await UnitOfWork.SaveChangesAsync();
            // Overwrites any cached item for this type, so later sends see the new TemplateId.
            await _cache.SetAsync(entity.TemplateType, new MsgTemplateCacheItem { TemplateType = entity.TemplateType, TemplateId = entity.TemplateId, LinkMiniProgram = entity.LinkMiniProgram });
            return entity;
        }

        public virtual async Task<WechatMsgTemplate> UpdateAsync(WechatMsgTemplate entity)
        {
            await _repository.UpdateAsync(entity);
            await UnitOfWork.SaveChangesAsync();
            await _cache.SetAsync(entity.TemplateType, new MsgTemplateCacheItem { TemplateType = entity.TemplateType, TemplateId = entity.TemplateId, LinkMiniProgram = entity.LinkMiniProgram });
            return entity;
        }

        public virtual async Task DeleteAsync(int id)
        {
            var entity = await _repository.FirstOrDefaultAsync(u => u.Id == id);
            if (entity is null) return;
            await _repository.DeleteAsync(entity);
            // Clears the cached item so the next send reloads from the database.
            await _cache.RemoveAsync(entity.TemplateType);
        }

        public virtual async Task SendTemplateMsgAsync(Guid userId, string url, object data)
        {
            var openId = await GetWechatOpenId(userId);
            var templateId = await GetTemplateIdAsync(data);

            await _weltenexSentMsg.SendTemplateMessageAsync(openId, templateId, url, data);
        }

        protected virtual async Task<string?> GetTemplateIdAsync(object data)
        {
            // For example, data of a class named OrderPaid looks up the template whose
            // TemplateType is "OrderPaid".
            var typeName = data.GetType().Name;
            var item = await _cache.GetAsync(typeName);
            if (item is  null)
            {
                // On a miss the factory reads the database; GetAsync throws when no template has
                // this type, so sending fails.
                item = await _cache.GetOrAddAsync(typeName, () => GetMsgTemplateByTypeAsync(typeName));
            }
            return item.TemplateId;
        }

        private async Task<MsgTemplateCacheItem> GetMsgTemplateByTypeAsync(string templateType)
        {
            using (CurrentTenant.Change(null))
            {
                // Reads as the host so host-owned templates are found.
                var entity = await _repository.GetAsync(u => u.TemplateType == templateType);
                return new MsgTemplateCacheItem { TemplateType = templateType, TemplateId = entity.TemplateId, LinkMiniProgram = entity.LinkMiniProgram };
            }
        }

        protected virtual async Task<string?> GetWechatOpenId(Guid userId)
        {
            var user = await _identityUserRepository.GetAsync(userId);
            // A user who is not external is mapped to a host account through the key of the
            // "platform_user" login, which is parsed as a Guid.
            if (user.IsExternal == false)
            {
                await _identityUserRepository.EnsureCollectionLoadedAsync(user, u => u.Logins);
                var provider = user.Logins.FirstOrDefault(u => u.LoginProvider == "platform_user")?.ProviderKey;
                userId = Guid.Parse(provider);
            }
            // A tenant user is reloaded from the host by the mapped id, and its logins are loaded
            // there.
            if (user.TenantId != null)
            {
                using (CurrentTenant.Change(null))
                {
                    user = await _identityUserRepository.GetAsync(userId);
                    await _identityUserRepository.EnsureCollectionLoadedAsync(user, u => u.Logins);
                }
            }
            // The "wechat" login's provider key is the openid; the result is null when the user
            // has no such login.
            return user.Logins.FirstOrDefault(u => u.LoginProvider == "wechat")?.ProviderKey;
        }
    }
}
