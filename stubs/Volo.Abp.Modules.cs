// Stand-ins for the other ABP packages that SaasDomainModule names (not served here): plain module types, and
// the settings, localization and emailing types that it and its neighbours use.
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Volo.Abp.AuditLogging { [DependsOn(typeof(AbpDddDomainModule))] public class AbpAuditLoggingDomainModule : AbpModule { } }
namespace Volo.Abp.BackgroundJobs { [DependsOn(typeof(AbpDddDomainModule))] public class AbpBackgroundJobsDomainModule : AbpModule { } }
namespace Volo.Abp.BackgroundWorkers { public class AbpBackgroundWorkersModule : AbpModule { } }
namespace Volo.Abp.FeatureManagement { [DependsOn(typeof(AbpDddDomainModule))] public class AbpFeatureManagementDomainModule : AbpModule { } }
namespace Volo.Abp.OpenIddict { [DependsOn(typeof(AbpDddDomainModule))] public class AbpOpenIddictDomainModule : AbpModule { } }
namespace Volo.Abp.PermissionManagement.Identity { [DependsOn(typeof(AbpDddDomainModule))] public class AbpPermissionManagementDomainIdentityModule : AbpModule { } }
namespace Volo.Abp.PermissionManagement.OpenIddict { [DependsOn(typeof(AbpDddDomainModule))] public class AbpPermissionManagementDomainOpenIddictModule : AbpModule { } }
namespace Volo.Abp.SettingManagement { [DependsOn(typeof(AbpDddDomainModule))] public class AbpSettingManagementDomainModule : AbpModule { } }

namespace Volo.Abp.Settings
{
    /// <summary>
    /// Empty in this stub, unlike ABP's context, which declares members such as Add and GetOrNull
    /// for Define to register and find settings.
    /// </summary>
    public interface ISettingDefinitionContext
    {
    }

    public abstract class SettingDefinitionProvider : ITransientDependency
    {
        public abstract void Define(ISettingDefinitionContext context);
    }
}

namespace Volo.Abp.Localization
{
    public class LanguageInfo
    {
        public LanguageInfo(string cultureName, string uiCultureName, string displayName, string? flagIcon = null)
        {
            CultureName = cultureName;
            UiCultureName = uiCultureName;
            DisplayName = displayName;
            FlagIcon = flagIcon;
        }

        public string CultureName { get; }
        public string UiCultureName { get; }
        public string DisplayName { get; }
        public string? FlagIcon { get; }
    }

    public class AbpLocalizationOptions
    {
        public List<LanguageInfo> Languages { get; } = new();
    }
}

namespace Volo.Abp.Emailing
{
    public class AbpEmailingModule : AbpModule
    {
    }

    /// <summary>
    /// Has no members in this stub, unlike ABP's IEmailSender, which declares SendAsync and
    /// QueueAsync.
    /// </summary>
    public interface IEmailSender
    {
    }

    /// <summary>
    /// Sends nothing.
    /// </summary>
    public class NullEmailSender : IEmailSender
    {
    }
}
