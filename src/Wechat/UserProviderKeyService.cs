/*
 * Finds the WeChat openid and unionid linked to a user for one app. GetProviderUserKeyAsync first
 * reads the user inside the given tenant and derives a host-side key from it. An external user's
 * own id is the key. For any other user, the key comes from the "platform_user" login. It then
 * switches to the host and looks up the link row by that key and the app id, returning null when
 * either step finds nothing.
 */
using Weltenex.Saas.Mp;
using Weltenex.Saas.Share;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;

namespace Weltenex.Saas.Wechat
{
    [Dependency(ReplaceServices = true)]
    public class UserProviderKeyService : DomainService, IUserProviderKeyService
    {
        protected readonly IRepository<WechatMpOpenidLinkUnionid,long> _repository;
        protected readonly IIdentityUserRepository _identityUserRepository;

        public UserProviderKeyService(IRepository<WechatMpOpenidLinkUnionid, long> repository, IIdentityUserRepository identityUserRepository)
        {
            _repository = repository;
            _identityUserRepository = identityUserRepository;
        }

        public virtual async Task<WechatPlatformOpenIds?> GetProviderUserKeyAsync(string appId, Guid userId,Guid? tenantId=null)
        {
            string hostProviderkey;
            // A null tenantId reads the user from the host.
            using (CurrentTenant.Change(tenantId))
            {
                var user= await _identityUserRepository.GetAsync(userId);
                if (user.IsExternal)
                {
                    // External users are themselves the host-side account, so their own id is the
                    // key.
                    hostProviderkey= user.Id.ToString();
                }
                else
                {
                    hostProviderkey=user.Logins.FirstOrDefault(u => u.LoginProvider == "platform_user")?.ProviderKey;
                }
            }

            // No key means there is no link row to look for, so the method returns null without a
            // second query.
            if (string.IsNullOrWhiteSpace(hostProviderkey))return null;

            using (CurrentTenant.Change(null))
            {
                // Link rows are read as the host; the user id is compared as a string because the
                // key came from a login record.
                var wechatOpenIds = await _repository.FindAsync(u=>u.UseId.ToString()==hostProviderkey && u.AppId == appId);
                if (wechatOpenIds is null) return null;
                return new WechatPlatformOpenIds { UseId = wechatOpenIds.UseId, AppId = wechatOpenIds.AppId, OpenId = wechatOpenIds.OpenId, UnionId = wechatOpenIds.UnionId };
            }
        }
    }
}
