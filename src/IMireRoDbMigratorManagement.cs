/*
 * Declares one asynchronous operation, DbMigrator, which takes a tenant's Guid.
 */
using System;
using System.Threading.Tasks;

namespace Weltenex.Saas
{
    public interface IMireRoDbMigratorManagement
    {
        Task DbMigrator(Guid tenantId);
    }
}
