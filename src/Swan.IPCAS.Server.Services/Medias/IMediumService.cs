/*
 * Contract for media records and text-to-speech tasks.
 */
using Swan.IPCAS.Server.Database.Entitys.Medias;

namespace Swan.IPCAS.Server.Services.Medias;

/// <summary>
/// 媒体服务
/// </summary>
public interface IMediumService
{
    List<Media> All();
    List<Media> GetExistMedia();
    /// <summary>
    /// Looks up a media row by MD5 hash and returns null when none matches.
    /// </summary>
    Media? CheckExist(string MD5);
    Task DeleteAsync(Media item);
    Task<bool> EditMediaName(Media media);
    Task<Media?> InsertAsync(Media media);
    Task UpdateAsync(IEnumerable<Media> medias);
    Task<TextTask?> InsertText(TextTask textTask);
    /// <summary>
    /// Names lists the TextTask properties to update.
    /// </summary>
    Task<TextTask?> UpdateText(TextTask textTask, params string[] names);
    Task DeleteText(TextTask textTask);
    /// <summary>
    /// A query that callers can still filter before it runs.
    /// </summary>
    IQueryable<TextTask> GetAllText();
}
