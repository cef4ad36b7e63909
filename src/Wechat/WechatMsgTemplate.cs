/*
 * A WeChat message template record. TemplateType is the lookup key for the caches and queries, and
 * TemplateId is the id passed when a message is sent.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Weltenex.Saas.Wechat
{
    public class WechatMsgTemplate : Entity<int>, IMultiTenant
    {
        /// <summary>
        /// 模板名称
        /// </summary>
        public virtual string? Name { get; set; }

        public virtual string TemplateId { get; set; } = null!;
        public virtual string? Description { get; set; } = null!;
        public virtual string TemplateType { get; set; }=null!;
        public virtual string? LinkMiniProgram { get; set; }
        public virtual Guid? TenantId { get; set; }

        public WechatMsgTemplate(){}
    }
}
