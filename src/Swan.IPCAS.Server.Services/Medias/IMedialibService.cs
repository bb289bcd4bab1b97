/*
 * Contract for media libraries, with drive listing and ordering.
 */
using Swan.IPCAS.Server.Database.Entitys.Medias;

namespace Swan.IPCAS.Server.Services.Medias;

/// <summary>
/// 媒体列表服务
/// </summary>
public interface IMedialibService
{
    Task<bool> Add(Medialib medialib);
    Task<bool> Delete(int id);
    Task<bool> Edit(Medialib medialib);
    List<Medialib> GetAll();
    Medialib? GetById(int libId);
    /// <summary>
    /// Drive information as protobuf messages.
    /// </summary>
    IEnumerable<Protobuf.Drive> DriveInfos();
    Task SaveListAsync(Medialib lib);
    /// <summary>
    /// Reorders libraries following the order of the given ids.
    /// </summary>
    Task UpdateIndex(List<int> libIds);
    /// <summary>
    /// Ids of libraries that contain any of the given media.
    /// </summary>
    List<int> GetLibIdsByMedia(Media[] medias);
}
