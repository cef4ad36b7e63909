/*
 * Declares this domain module's dependencies and configures its services at startup.
 * ConfigureServices registers AutoMapper profiles from this assembly. It lists the languages
 * offered to the UI and turns multi-tenancy on for the whole application. It also replaces the
 * email sender registration with a singleton NullEmailSender, so mail requested through
 * IEmailSender is not delivered. Because of DependsOn, ABP configures every listed module before
 * this one, so these options build on what those modules already registered.
 */
using Saas.Aliyun.Oss;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.AuditLogging;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.FeatureManagement;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.OpenIddict;
using Volo.Abp.PermissionManagement.Identity;
using Volo.Abp.PermissionManagement.OpenIddict;
using Volo.Abp.SettingManagement;
using Volo.Abp.TenantManagement;
using Volo.Abp.Threading;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Emailing;
using Weltenex.Saas.Wechat;

namespace Weltenex.Saas
{
    /// <summary>
    /// Module order matters: ABP initializes each listed module, and its own dependencies, before
    /// SaasDomainModule.
    /// </summary>
    [DependsOn(
        typeof(SaasDomainSharedModule),
        typeof(AbpAuditLoggingDomainModule),
        typeof(AbpBackgroundJobsDomainModule),
        typeof(AbpFeatureManagementDomainModule),
        typeof(AbpIdentityDomainModule),
        typeof(AbpOpenIddictDomainModule),
        typeof(AbpPermissionManagementDomainOpenIddictModule),
        typeof(AbpPermissionManagementDomainIdentityModule),
        typeof(AbpSettingManagementDomainModule),
        typeof(AbpTenantManagementDomainModule),
        typeof(AbpBackgroundWorkersModule),
        typeof(AbpEmailingModule),
        typeof(SaasAliyunOssModule),
        typeof(SaasWeixinModule)
        )]
    public class SaasDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            #region 自动映射

            this.Configure<AbpAutoMapperOptions>(options =>
            {
                // Scans the assembly that contains SaasDomainModule for AutoMapper profiles;
                // profiles in other assemblies need their own AddMaps call.
                options.AddMaps<SaasDomainModule>();
            });

            this.Configure<AbpLocalizationOptions>(options =>
            {
                // Arguments are culture name, UI culture name, display name and an optional flag
                // icon; languages appear in the order they are added, 18 in all.
                options.Languages.Add(new LanguageInfo("ar", "ar", "العربية", "ae"));
                options.Languages.Add(new LanguageInfo("cs", "cs", "Čeština"));
                options.Languages.Add(new LanguageInfo("en", "en", "English", "gb"));
                options.Languages.Add(new LanguageInfo("en-GB", "en-GB", "English (UK)"));
                options.Languages.Add(new LanguageInfo("hu", "hu", "Magyar"));
                options.Languages.Add(new LanguageInfo("hr", "hr", "Croatian"));
                options.Languages.Add(new LanguageInfo("fi", "fi", "Finnish", "fi"));
                options.Languages.Add(new LanguageInfo("fr", "fr", "Français", "fr"));
                options.Languages.Add(new LanguageInfo("hi", "hi", "Hindi", "in"));
                options.Languages.Add(new LanguageInfo("it", "it", "Italiano", "it"));
                options.Languages.Add(new LanguageInfo("pt-BR", "pt-BR", "Português"));
                options.Languages.Add(new LanguageInfo("ru", "ru", "Русский", "ru"));
                options.Languages.Add(new LanguageInfo("sk", "sk", "Slovak", "sk"));
                options.Languages.Add(new LanguageInfo("tr", "tr", "Türkçe", "tr"));
                options.Languages.Add(new LanguageInfo("zh-Hans", "zh-Hans", "简体中文"));
                options.Languages.Add(new LanguageInfo("zh-Hant", "zh-Hant", "繁體中文"));
                options.Languages.Add(new LanguageInfo("de-DE", "de-DE", "Deutsch", "de"));
                options.Languages.Add(new LanguageInfo("es", "es", "Español"));
            });

            #endregion

            #region 多租户全局启用

            // With this false, ABP would ignore tenant resolution, and the tenant switching used
            // by the migrator and the WeChat services would have no effect.
            this.Configure<AbpMultiTenancyOptions>(options =>
            {
                options.IsEnabled = true;
            });

            #endregion

            // Replace removes the existing IEmailSender registration and adds this one, so mail
            // goes to NullEmailSender rather than a real sender.
            context.Services.Replace(ServiceDescriptor.Singleton<IEmailSender, NullEmailSender>());
        }
    }
}
