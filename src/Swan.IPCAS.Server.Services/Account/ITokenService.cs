/*
 * Contract for storing a login token record.
 */
using Swan.IPCAS.Server.Database.Entitys.Account;

namespace Swan.IPCAS.Server.Services.Account;

/// <summary>
/// 登录Token服务
/// </summary>
public interface ITokenService
{
    /// <summary>
    /// Returns the token as stored, which UserService hands back to the caller.
    /// </summary>
    Task<LoginToken> Save(LoginToken token);
}
