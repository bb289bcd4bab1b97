/*
 * Persists a login token through the injected LoginToken repository, inserting it immediately and
 * returning the entity as it stands after the insert.
 */
using Furion.DatabaseAccessor;
using Swan.IPCAS.Server.Database.Entitys.Account;

namespace Swan.IPCAS.Server.Services.Account.Impl;

public class TokenService : ITokenService
{
    private readonly IRepository<LoginToken> service;
    public TokenService(IRepository<LoginToken> service)
    {
        this.service = service;
    }
    public async Task<LoginToken> Save(LoginToken token)
    {
      var result  = await service.InsertNowAsync(token);
        return result.Entity;
    }
}
