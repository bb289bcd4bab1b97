/*
 * Manages users and their logins. Passwords are stored as salted PBKDF2 strings, but older Base64
 * values are still accepted and are rewritten as hashes on the first successful login. A
 * successful login replaces any earlier login record for the user and signs a JWT with settings
 * from configuration. The dongle service decides both the IsTest flag on a token and whether the
 * five-user trial limit applies.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Swan.IPCAS.Server.Core.Service;
using Swan.IPCAS.Server.Database.Entitys.Account;

namespace Swan.IPCAS.Server.Services.Account.Impl;

/// <summary>
/// 用户服务（密码以加盐PBKDF2散列保存）
/// </summary>
public class UserService : IUserService
{
    /// <summary>
    /// 无加密狗（试用）时的最大用户数
    /// </summary>
    private const int TestMaxUser = 5;
    /// <summary>
    /// Token有效期
    /// </summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(7);
    private readonly IRepository<User> userRepository;
    private readonly IRepository<UserTerm> userTermRepository;
    private readonly IRepository<LoginToken> loginTokenRepository;
    private readonly ITokenService tokenService;
    private readonly IDongleService dongleService;
    private readonly IConfiguration configuration;

    public UserService(IRepository<User> userRepository, IRepository<UserTerm> userTermRepository, IRepository<LoginToken> loginTokenRepository,
        ITokenService tokenService, IDongleService dongleService, IConfiguration configuration)
    {
        this.userRepository = userRepository;
        this.userTermRepository = userTermRepository;
        this.loginTokenRepository = loginTokenRepository;
        this.tokenService = tokenService;
        this.dongleService = dongleService;
        this.configuration = configuration;
    }

    /// <summary>
    /// Legacy password format: the UTF-8 bytes Base64-encoded, with null treated as an empty
    /// string.
    /// </summary>
    private static string ToBase64(string? text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));

    /// <summary>
    /// 散列后的密码前缀（Base64中没有'$'，不会与旧密码混淆）
    /// </summary>
    private const string HashPrefix = "PBKDF2$";
    /// <summary>
    /// The iteration count is written into every hash, so changing this constant affects only new
    /// hashes.
    /// </summary>
    private const int HashIterations = 100000;

    /// <summary>
    /// 密码散列：PBKDF2$迭代次数$盐$散列
    /// </summary>
    public static string HashPassword(string? password)
    {
        // A fresh 16-byte salt on each call makes two hashes of the same password differ.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, HashIterations, HashAlgorithmName.SHA256, 32);
        // Example layout: "PBKDF2$100000$" followed by a 24-character salt, a "$", and a
        // 44-character hash, since 16 and 32 bytes encode to 24 and 44 Base64 characters.
        return $"{HashPrefix}{HashIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// 校验密码；旧库与初始用户（admin/sadmin）的密码仍是Base64，也予接受，登录时改存散列
    /// </summary>
    public static bool VerifyPassword(string? password, string? stored)
    {
        // Any value without the prefix, including null, is compared as a legacy Base64 string.
        if (!IsHashed(stored)) return stored == ToBase64(password);
        // Splitting on '$' gives the prefix, the iteration count, the salt and the hash. A
        // prefixed value without that shape throws instead of returning false.
        string[] parts = stored!.Split('$');
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", Convert.FromBase64String(parts[2]), int.Parse(parts[1]), HashAlgorithmName.SHA256, 32);
        // Re-derives the hash with the stored salt and count. FixedTimeEquals returns false when
        // the lengths differ.
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[3]));
    }

    /// <summary>
    /// A null stored value counts as not hashed.
    /// </summary>
    private static bool IsHashed(string? stored) => stored?.StartsWith(HashPrefix) == true;

    /// <summary>
    /// 登录：成功时签发JWT（Bearer）并保存登录记录
    /// </summary>
    public async Task<LoginToken> LoginAsync(User loginDto)
    {
        // Loads every row with this account and checks passwords in memory, because VerifyPassword
        // cannot be translated to SQL. The first row that matches wins.
        User? user = (await userRepository.Entities.Where(u => u.Account == loginDto.Account).ToListAsync())
            .FirstOrDefault(u => VerifyPassword(loginDto.Password, u.Password));
        if (user == null) return new LoginToken { IsSuccess = false };
        // The plaintext is known at this point, so a legacy password can be re-hashed here.
        if (!IsHashed(user.Password))
        {
            // 旧的Base64密码改存散列
            user.Password = HashPassword(loginDto.Password);
            await userRepository.UpdateNowAsync(user);
        }

        // 每个用户只保留一条登录记录
        var oldTokens = loginTokenRepository.Entities.Where(t => t.UserId == user.Id).ToList();
        // Removes earlier login rows so that after the save the user has a single login record.
        if (oldTokens.Count > 0) await loginTokenRepository.DeleteNowAsync(oldTokens);

        // The expiry is in UTC and set seven days ahead. The same value goes into the JWT and the
        // stored record.
        DateTime expiration = DateTime.UtcNow.Add(TokenLifetime);
        // Issuer, audience and signing key come from the Jwt section of configuration, and the
        // key's UTF-8 bytes are used directly as the HMAC-SHA256 key.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]!));
        // The claims carry the user id, the account name and the UserType name as the role.
        var jwt = new JwtSecurityToken(configuration["Jwt:Issuer"], configuration["Jwt:Audience"],
            new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.Account),
                new Claim(ClaimTypes.Role, user.UserType.ToString())
            },
            expires: expiration, signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));

        // IsTest is true when no valid dongle is found, and the stored token is what gets
        // returned.
        LoginToken token = await tokenService.Save(new LoginToken
        {
            UserId = user.Id,
            Token = new JwtSecurityTokenHandler().WriteToken(jwt),
            Expiration = expiration,
            IsSuccess = true,
            IsTest = !dongleService.CheckKey()
        });
        // The user is attached after saving, so only the returned object carries it.
        token.User = user;
        return token;
    }

    /// <summary>
    /// 获取管理员
    /// </summary>
    public List<User> GetAdmins()
    {
        // The results are untracked, so edits to them need UpdateAsync to be saved.
        return userRepository.Entities.AsNoTracking()
            .Where(u => u.UserType == UserType.Admin || u.UserType == UserType.SuperAdmin).ToList();
    }

    public async Task<List<User>> GetAllAsync()
    {
        // Loads each user with its terminal links included.
        return await userRepository.Entities.AsNoTracking().Include(u => u.Terms).ToListAsync();
    }

    public async Task UpdateAsync(User user)
    {
        await userRepository.UpdateNowAsync(user);
    }

    /// <summary>
    /// 重新设置用户可管理的终端
    /// </summary>
    public async Task<bool> UpdateTermsAsync(int userId, List<int> termIds)
    {
        // Replaces the user's terminal set: the old links are deleted, then one link is inserted
        // for each distinct id, so an empty list leaves none.
        try
        {
            var oldTerms = userTermRepository.Entities.Where(ut => ut.UserId == userId).ToList();
            if (oldTerms.Count > 0) await userTermRepository.DeleteNowAsync(oldTerms);
            await userTermRepository.InsertNowAsync(termIds.Distinct().Select(id => new UserTerm { UserId = userId, TermId = id }).ToList());
            return true;
        }
        catch
        {
            // Any exception in the delete or insert is reported only as false.
            return false;
        }
    }

    public async Task DeleteUsersAsync(List<User> users)
    {
        // Matches by Id only. Ids not found are ignored, and an empty list deletes nothing.
        var ids = users.Select(u => u.Id).ToList();
        var deleted = userRepository.Entities.Where(u => ids.Contains(u.Id)).ToList();
        if (deleted.Count > 0) await userRepository.DeleteNowAsync(deleted);
    }

    public bool SameUserName(string account)
    {
        // Exact account match, used to reject duplicates before insert.
        return userRepository.Entities.Any(u => u.Account == account);
    }

    /// <summary>
    /// 试用模式（无加密狗）下用户数已达上限
    /// </summary>
    public bool IsMaxUser()
    {
        // The limit applies only without a valid dongle, and it counts every user. With 5 users
        // already stored this returns true.
        return !dongleService.CheckKey() && userRepository.Entities.Count() >= TestMaxUser;
    }

    public async Task<User?> InsertAsync(User user)
    {
        try
        {
            // The caller passes the plaintext password, and it is replaced on this same object
            // before the insert.
            user.Password = HashPassword(user.Password);
            var entry = await userRepository.InsertNowAsync(user);
            return entry.Entity;
        }
        catch
        {
            // Any insert failure, such as a constraint error, gives null.
            return null;
        }
    }
}
