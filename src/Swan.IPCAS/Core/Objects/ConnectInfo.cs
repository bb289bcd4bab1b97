namespace Swan.IPCAS.Server.Core.Objects
{
    /// <summary>
    /// 数据库连接信息
    /// </summary>
    public class ConnectInfo
    {
        /// <summary>
        /// 程序版本
        /// </summary>
        public string AppVersion { get; set; }

        /// <summary>
        /// 数据库类型：Sqlite 或 Mysql
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// 数据库名（Sqlite 为文件名）
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// MySQL 服务器版本，如 8.0.31-mysql
        /// </summary>
        public string Version { get; set; }

        public string Server { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
