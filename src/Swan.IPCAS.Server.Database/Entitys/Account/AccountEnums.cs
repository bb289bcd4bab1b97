namespace Swan.IPCAS.Server.Database.Entitys.Account
{
    /// <summary>
    /// 用户类型
    /// </summary>
    public enum UserType
    {
        /// <summary>
        /// Stored as integers, Admin 0, SuperAdmin 1, User 2; reordering changes what stored rows
        /// mean.
        /// </summary>
        Admin,
        SuperAdmin,
        // 普通用户（非管理员，可删除）
        User
    }

    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogType
    {
        Info,
        Warning,
        Error
    }
}
