// Stand-in for Hangfire.SqlServer storage: SQL Server cannot be had here, so the storage named by
// the connection string is replaced by Hangfire.InMemory. Jobs do not survive a restart.
namespace Hangfire
{
    public static class SqlServerStorageStandIn
    {
        public static IGlobalConfiguration UseSqlServerStorage(this IGlobalConfiguration configuration, string nameOrConnectionString)
        {
            configuration.UseInMemoryStorage();
            return configuration;
        }
    }
}
