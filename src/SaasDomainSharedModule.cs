/*
 * An ABP module that declares no dependencies and overrides nothing.
 */
using Volo.Abp.Modularity;

namespace Weltenex.Saas
{
    public class SaasDomainSharedModule : AbpModule
    {
    }
}
