/*
 * Looks up a WeChat message template by its type through a distributed cache. On a cache miss,
 * GetMpMsgTemplateAsync asks the repository for the template as the host and caches the result
 * under the type. GetMpMsgTemplateIdAsync reduces that cached item to its template id.
 */
using Weltenex.Saas.Mp;
using System.Threading.Tasks;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Weltenex.Saas.Wechat
{
    [Dependency(ReplaceServices = true)]
    public class WechatMpMessageTemplate : DomainService, IWechatMpMessageTemplate
    {
        /// <summary>
        /// Resolved lazily on first use, so the service is only created when a lookup actually
        /// reaches it.
        /// </summary>
        protected IRepository<WechatMsgTemplate, int> _repository => LazyServiceProvider.LazyGetRequiredService<IRepository<WechatMsgTemplate, int>>();   
        protected IDistributedCache<MsgTemplateCacheItem,string> _cache => LazyServiceProvider.LazyGetRequiredService<IDistributedCache<MsgTemplateCacheItem, string>>();

        public async Task<string> GetMpMsgTemplateIdAsync(string templateType)
        {
            var item = await GetMpMsgTemplateAsync(templateType);
            // Null when no template of this type exists.
            return item?.TemplateId;
        }

        public virtual async Task<MsgTemplateCacheItem?> GetMpMsgTemplateAsync(string templateType)
        {
            return await _cache.GetOrAddAsync(templateType, () => GetMpMsgTemplateFromDbAsync(templateType));
        }

        protected virtual async Task<MsgTemplateCacheItem> GetMpMsgTemplateFromDbAsync(string templateType)
        {
            // Queries as the host so that host-owned templates, whose TenantId is null, pass the
            // tenant filter.
            using (CurrentTenant.Change(null))
            {
                var entity = await _repository.FindAsync(u => u.TemplateType == templateType);
                if (entity is null) return null;
                return new MsgTemplateCacheItem { TemplateId = entity.TemplateId, TemplateType = entity.TemplateType, LinkMiniProgram= entity.LinkMiniProgram };
            }
        }
    }
}
