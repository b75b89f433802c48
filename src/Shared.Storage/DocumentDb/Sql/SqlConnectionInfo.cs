/*
 * Holds a connection string, a separate password and optional pool settings as one immutable
 * value. The constructor derives a pool key from all three, ToString masks every password it
 * prints, and the With methods return changed copies instead of mutating.
 */
using System.Data.Common;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlConnectionInfo
    {
        public string ConnectionString { get; }
        public string Password { get; }
        public SqlConnectionPoolInfo ConnectionPoolInfo { get; }
        public string ConnectionPoolKey { get; }

        public SqlConnectionInfo(string connectionString, string password, SqlConnectionPoolInfo connectionPoolInfo)
        {
            ConnectionString = connectionString;
            Password = password;
            ConnectionPoolInfo = connectionPoolInfo;
            // A null pool contributes an empty last segment, so the key for connection string
            // "cs", password "pw" and no pool is "cs;pw;".
            ConnectionPoolKey = connectionString + ";" + password + ";" + ConnectionPoolInfo?.Name;
        }

        public override string ToString()
        {
            // The builder parses the connection string so that embedded password entries can be
            // replaced before printing.
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            foreach (var passwordKey in new[] { "Password", "Pwd", "Psw" })
                if (builder.ContainsKey(passwordKey))
                    builder[passwordKey] = "*****";
            // The separate Password is shown only as asterisks, or as empty when it is null.
            return "ConnectionString: " + builder + ", Password: " + (Password == null ? null : "*****");
        }

        /// <summary>
        /// Going through the constructor recomputes ConnectionPoolKey for the new password.
        /// </summary>
        public SqlConnectionInfo WithPassword(string password) => new SqlConnectionInfo(
            connectionString: ConnectionString,
            password: password,
            connectionPoolInfo: ConnectionPoolInfo
        );

        public SqlConnectionInfo WithConnectionString(string connectionString) => new SqlConnectionInfo(
            connectionString: connectionString,
            password: Password,
            connectionPoolInfo: ConnectionPoolInfo
        );
    }
}
