namespace Weltenex.Saas.Data;

/// <summary>
/// The logger category of the database migration.
/// </summary>
public class SaasDbMigrationService
{
}
