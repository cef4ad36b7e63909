/*
 * Defines the EF Core context for tenant file records, user notification items, WeChat
 * openid-to-unionid links and message templates, alongside ABP's identity users and tenants.
 * AddAbpDbContext registers a repository for each of these DbSet properties, and the unit of work
 * builds one instance per connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Abp.TenantManagement;
using Weltenex.Saas.TenantOssFiles;
using Weltenex.Saas.UserNotifications;
using Weltenex.Saas.Wechat;

namespace Weltenex.Saas.EntityFrameworkCore;

public class SaasDbContext : AbpDbContext<SaasDbContext>
{
    public DbSet<TenantOssFile> TenantOssFiles { get; set; }
    public DbSet<UserNotifyItem> UserNotifyItems { get; set; }
    public DbSet<WechatMpOpenidLinkUnionid> WechatMpOpenidLinkUnionids { get; set; }
    public DbSet<WechatMsgTemplate> WechatMsgTemplates { get; set; }
    public DbSet<IdentityUser> Users { get; set; }
    public DbSet<Tenant> Tenants { get; set; }

    public SaasDbContext(DbContextOptions<SaasDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Text columns may be empty (a folder has no OssKey), whatever the entities' nullable annotations say.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Conventions.Remove(typeof(NonNullableReferencePropertyConvention));
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // The base call comes first because it adds the soft-delete and tenant query filters to
        // the entity types already in the model.
        base.OnModelCreating(builder);
        builder.ConfigureIdentity();
        builder.ConfigureTenantManagement();
    }
}
