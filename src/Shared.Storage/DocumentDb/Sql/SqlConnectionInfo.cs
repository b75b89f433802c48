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
            ConnectionPoolKey = connectionString + ";" + password + ";" + ConnectionPoolInfo?.Name;
        }

        public override string ToString()
        {
            var connectionString = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            foreach (var passwordKey in new[] { "Password", "Pwd", "Psw" })
                if (connectionString.ContainsKey(passwordKey))
                    connectionString[passwordKey] = "*****";
            return "ConnectionString: " + connectionString + ", Password: " + (Password == null ? null : "*****");
        }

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
