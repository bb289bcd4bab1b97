/*
 * Contract for group CRUD, lookup by id or channel, and group volume.
 */
using Swan.IPCAS.Server.Database.Entitys.GroupArea;

namespace Swan.IPCAS.Server.Services.GroupArea;

/// <summary>
/// 分组服务
/// </summary>
public interface IGroupService
{
    List<Group> GetAll();
    Group? GetById(int id);
    /// <summary>
    /// Null means no group uses that channel.
    /// </summary>
    Group? GetByChannel(int channel);
    /// <summary>
    /// Null means the insert did not produce a group.
    /// </summary>
    Task<Group?> InsertAsync(Group group);
    Task DeleteAsync(Group group);
    Task SetVolumAsync(Group group);
    Task UpdateAsync(Group group);
}
