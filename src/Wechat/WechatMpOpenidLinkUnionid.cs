/*
 * A row linking a user id and a WeChat app id to an openid and an optional unionid. IMultiTenant
 * lets ABP's tenant filter scope rows by TenantId.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Weltenex.Saas.Wechat
{
    public class WechatMpOpenidLinkUnionid : Entity<long>, IMultiTenant
    {
        public virtual Guid UseId { get; set; }
        public virtual string AppId { get; set; } = null!;
        public virtual string OpenId { get; set; } = null!;
        public virtual string? UnionId { get; set; }
        public virtual Guid? TenantId { get; set; }

        public WechatMpOpenidLinkUnionid(){ }
    }
}
