/*
 * User account operations: login, listing, editing, terminal assignment, deletion and the trial
 * user limit.
 */
using Swan.IPCAS.Server.Database.Entitys.Account;

namespace Swan.IPCAS.Server.Services.Account;

/// <summary>
/// 用户服务
/// </summary>
public interface IUserService
{
    Task<LoginToken> LoginAsync(User loginDto);
    List<User> GetAdmins();
    Task<List<User>> GetAllAsync();
    Task UpdateAsync(User user);
    /// <summary>
    /// Returns false when the replacement fails.
    /// </summary>
    Task<bool> UpdateTermsAsync(int userId, List<int> termIds);
    Task DeleteUsersAsync(List<User> users);
    bool SameUserName(string account);
    bool IsMaxUser();
    /// <summary>
    /// UserService returns null when the insert throws.
    /// </summary>
    Task<User?> InsertAsync(User user);
}
