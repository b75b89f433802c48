/*
 * Immutable pool settings: a name plus optional limits on connection count, idle time and
 * connection age, any of which may be null.
 */
using System;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlConnectionPoolInfo
    {
        /// <summary>
        /// The name is the only pool setting that SqlConnectionInfo folds into its
        /// ConnectionPoolKey.
        /// </summary>
        public string Name { get; }
        public int? MaxConnections { get; }
        public TimeSpan? MaxConnectionIdleTime { get; }
        public TimeSpan? MaxConnectionAge { get; }

        public SqlConnectionPoolInfo(string name, int? maxConnections, TimeSpan? maxConnectionIdleTime, TimeSpan? maxConnectionAge)
        {
            Name = name;
            MaxConnections = maxConnections;
            MaxConnectionIdleTime = maxConnectionIdleTime;
            MaxConnectionAge = maxConnectionAge;
        }
    }
}
