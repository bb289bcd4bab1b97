namespace Swan.IPCAS.Server.Core.Service;

/// <summary>
/// 加密狗（授权）服务
/// </summary>
public interface IDongleService
{
    /// <summary>
    /// 加密狗存在且有效时为 true；否则为试用模式
    /// </summary>
    bool CheckKey();
}
