/*
 * Reads and writes a tenant's tenancy name through the ABP extra-properties bag, under one fixed
 * key that both methods share.
 */
using Volo.Abp.Data;
using Volo.Abp.TenantManagement;

namespace Weltenex.Saas.TenantManagement;

public static class TenancyNameExtensions
{
    private const string TenancyNamePropertyName = "TenancyName";

    public static void SetTenancyName(this Tenant tenant, string title)
    {
        tenant.SetProperty(TenancyNamePropertyName, title);
    }

    public static string GetTenancyName(this Tenant tenant)
    {
        return tenant.GetProperty<string>(TenancyNamePropertyName);
    }
}
