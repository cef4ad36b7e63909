/*
 * Registers no setting definitions; Define leaves the context unchanged.
 */
using Volo.Abp.Settings;

namespace Weltenex.Saas.Settings;

public class SaasSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {

    }
}
