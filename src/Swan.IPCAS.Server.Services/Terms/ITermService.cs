/*
 * Contract for terminals: a cached list, ID addressing, volume and intercom updates, notifying
 * clients and checking IP conflicts.
 */
using Swan.IPCAS.Server.Database.Entitys.Terms;

namespace Swan.IPCAS.Server.Services.Terms;

/// <summary>
/// 终端服务
/// </summary>
public interface ITermService
{
    List<Term> Terms { get; }
    /// <summary>
    /// Passing refresh as true reloads the cache.
    /// </summary>
    List<Term> QueryCache(bool refresh = false);
    List<Term> GetByGroupId(int groupId);
    /// <summary>
    /// Produces an ID address for a new terminal.
    /// </summary>
    int CreateIdAddress();
    Task<Term> InSertAsync(Term term);
    Task Delete(int id);
    /// <summary>
    /// The bool reports whether the terminal's address changed from the old id to the new one.
    /// </summary>
    Task<bool> UpDateIdAddress(int oldId, int newID);
    Task UpdateVolume(params Term[] terms);
    /// <summary>
    /// Updates only the named properties and returns null on failure.
    /// </summary>
    Task<Term?> UpdateIncludeAsync(Term term, params string[] propertyNames);
    Task<int> SaveChangesAsync(params Term[] terms);
    Task<bool> SaveIntercom(int sourceId, List<Intercom> intercom);
    Task ResetIntercomByDecoder(Term term);
    Task RestIntercomBySourceId(int sourceId);
    void CallClient(Protobuf.ReplyType replyType, Term? term);
    /// <summary>
    /// True when terminals share an IP.
    /// </summary>
    bool IPConflict();
}
