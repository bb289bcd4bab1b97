namespace Swan.IPCAS.Server.Database.Entitys.Command
{
    /// <summary>
    /// 命令类型（EQ1..EQ5 与 EQName 同名，可互相 Enum.Parse）
    /// </summary>
    public enum MessageType
    {
        Channel = 0,
        Volume,
        InterCommunication,
        /// <summary>
        /// Here EQ1..EQ5 are 3..7 but in EQName they are 0..4, so only the names match.
        /// </summary>
        EQ1,
        EQ2,
        EQ3,
        EQ4,
        EQ5
    }
}
