/*
 * Builds a database connection string from a ConnectInfo, choosing the format by its Database
 * field.
 */
using Swan.IPCAS.Server.Core.Objects;

namespace Swan.IPCAS.Server.Core.Utils
{
    public static class DbConfiguration
    {
        /// <summary>
        /// 由连接信息生成连接字符串
        /// </summary>
        public static string CreateConnectString(ConnectInfo connectInfo)
        {
            // "Sqlite" in any letter case, e.g. DatabaseName "app.db", gives "Data Source=app.db";
            // any other value gets the server/port/user form.
            if (string.Equals(connectInfo.Database, "Sqlite", StringComparison.OrdinalIgnoreCase))
            {
                return $"Data Source={connectInfo.DatabaseName}";
            }
            return $"Server={connectInfo.Server};Port={connectInfo.Port};Database={connectInfo.DatabaseName};User ID={connectInfo.User};Password={connectInfo.Password}";
        }
    }
}
