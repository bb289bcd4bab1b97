namespace Swan.IPCAS.Server.Database
{
    /// <summary>
    /// 任务目标类型（与终端帧一致：终端 0，分组 1）
    /// </summary>
    public enum TargetType
    {
        TargetTypeToTerm = 0,
        TargetTypeToGroup = 1,
        TargetTypeToAll = 2,
        /// <summary>
        /// Alias of TargetTypeToAll; both are 2.
        /// </summary>
        All = TargetTypeToAll
    }

    /// <summary>
    /// 任务类型
    /// </summary>
    public enum TaskType
    {
        TimeedTask
    }
}
