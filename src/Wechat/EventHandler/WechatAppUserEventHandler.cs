/*
 * Keeps a link between a user and a WeChat app's openid and unionid up to date from a distributed
 * event. The handler looks up a row by app id and user id; if none exists it inserts one,
 * otherwise it only updates the unionid.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;

namespace Weltenex.Saas.Wechat.EventHandler
{
    public class WechatAppUserEventHandler : IDistributedEventHandler<WxAppOpenidLinkUnionidEto>, ITransientDependency
    {
        protected readonly IRepository<WechatMpOpenidLinkUnionid,long> _repository;

        public WechatAppUserEventHandler(IRepository<WechatMpOpenidLinkUnionid, long> repository)
        {
            _repository = repository;
        }

        [UnitOfWork]
        public async Task HandleEventAsync(WxAppOpenidLinkUnionidEto eventData)
        {
            // App id plus user id identify one link row; the first match is used.
            var entity = await _repository.FirstOrDefaultAsync(u=>u.AppId==eventData.AppId &&u.UseId==eventData.UseId);

            if (entity is not null)
            {
                // An empty incoming unionid never clears one that is already stored.
                if (string.IsNullOrWhiteSpace(eventData.UnionId))return;
                // An unchanged unionid skips the update, so no write is issued.
                if (eventData.UnionId.Equals(entity.UnionId)) return;

                entity.UnionId=eventData.UnionId;
                await _repository.UpdateAsync(entity);
                return;
            }

            // A new row takes the event's unionid as is, even when it is null or blank.
            await _repository.InsertAsync(new WechatMpOpenidLinkUnionid { UseId=eventData.UseId,AppId=eventData.AppId,OpenId=eventData.OpenId,UnionId=eventData.UnionId });      
        }
    }
}
