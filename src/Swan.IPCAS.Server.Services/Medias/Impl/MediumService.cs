/*
 * Manages media records and their files on disk, plus text tasks whose generated audio is stored
 * as media. Reads come from the Media repository. The "ExistMedias" memory-cache entry holds the
 * list of media whose files exist; insert, update, rename and delete of media remove that key so
 * the next read rebuilds it. New media get an IdCode from Code(), which scans existing codes.
 * Deleting a media also removes its TaskMedia and MediaLibMedia link rows.
 */
using Furion;
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services.TimeTasks;

namespace Swan.IPCAS.Server.Services.Medias.Impl;

/// <summary>
///     媒体服务
/// </summary>
public class MediumService : IMediumService
{
    private IRepository<Media> mediaRepository;

    private IRepository<Medialib> medialibRepository;


    private readonly IRepository<MediaLibMedia> mediaListRepository;

    /// <summary>
    /// Used to resolve the TaskMedia, TimeTask and task-service dependencies at call time rather
    /// than through the constructor.
    /// </summary>
    private readonly IServiceProvider serviceProvider;

    private readonly IMemoryCache memoryCache;

    private IRepository<TextTask> textRepository;
    public MediumService(IRepository<Media> mediaRepository, IRepository<Medialib> medialibRepository, IRepository<MediaLibMedia> mediaListRepository, IRepository<TextTask> textRepository, IServiceProvider serviceProvider, IMemoryCache memoryCache)
    {
        this.mediaRepository = mediaRepository;
        this.medialibRepository = medialibRepository;
        this.mediaListRepository = mediaListRepository;
        this.serviceProvider = serviceProvider;
        this.memoryCache = memoryCache;
        this.textRepository = textRepository;
    }

    /// <summary>
    /// 获取所有媒体
    /// </summary>
    public List<Media> All()
    {
        return mediaRepository.Entities.OrderByDescending(m=>m.MediaName).ToList();
    }

    /// <summary>
    /// 获取存在的文件
    /// </summary>
    public List<Media> GetExistMedia()
    {
        // A cache hit returns the stored list directly, skipping the file checks and index
        // numbering below.
        var isexist = memoryCache.TryGetValue("ExistMedias", out List<Media> existmeias);
        if (isexist&&existmeias!=null)
        {
            return existmeias;
        }
        var medias = All();
        var delList = new List<Media>();
        var index = 0;
        isexist = false;
        foreach (var item in medias)
        {
            // Rows with IdCode 0 get a code here and are saved one at a time, so each later Code()
            // call sees the codes assigned before it.
            if (item.IdCode == 0)
            {
                item.IdCode = Code();
                medialibRepository.Context.SaveChanges();
            }
            // Missing files are collected and removed after the loop, because the list cannot be
            // changed while it is being enumerated.
            if (!File.Exists(item.FilePath))
            {
                delList.Add(item);
            }
            else
            {
                // Index counts only existing files, in name-descending order. For example, if the
                // second of three media is missing, the other two get Index 0 and 1.
                item.Index = index++;
            }
        }
        foreach (var item in delList)
        {
            medias.Remove(item);
        }
        if (isexist) memoryCache.Set("ExistMedias", medias);
        return medias;
    }
    /// <summary>
    /// 检索MD5,判断是否存在
    /// </summary>
    public Media? CheckExist(string MD5)
    {
        // A matching MD5 only counts if the file is still on disk, so a stale row lets the caller
        // import the file again.
        var media = mediaRepository.FirstOrDefault(m => m.MD5 == MD5);
        if (media != null)
        {
            if (File.Exists(media.FilePath))
            {
                return media;
            }
        }
        return null;
    }
    /// <summary>
    /// 检索Media,判断是否存在
    /// </summary>
    public Media? CheckExist(Media media)
    {
        // Matches on both name and MD5 and does not check the file on disk, unlike the MD5-only
        // overload.
        var md = mediaRepository.FirstOrDefault(m => m.MediaName.Equals(media.MediaName)&&m.MD5.Equals(media.MD5));
        if (md != null)
        {
            return md;
        }
        return null;
    }

    /// <summary>
    /// 删除媒体
    /// </summary>
    public async Task DeleteAsync(Media item)
    {
        // The file is removed even when no database row matches the given Id.
        FileInfo info = new FileInfo(item.FilePath);
        if (info.Exists)
        {
            info.Delete();
        }
        if (mediaRepository.Any(m => m.Id == item.Id))
        {
            await mediaRepository.DeleteNowAsync(item);
            var taskMediaService = serviceProvider.GetRequiredService<IRepository<TaskMedia>>();
            var task = serviceProvider.GetRequiredService<ITaskService>();
            var taskMedias = taskMediaService.Entities.ToList();
            var taskMedia = taskMediaService.Where(tm=>tm.MediaId == item.Id).ToList();
            // Link rows pointing at the media are removed, so no task or media library keeps a
            // dangling MediaId.
            if (taskMedia.Count() > 0) await taskMediaService.DeleteNowAsync(taskMedia);
            var listMedia = mediaListRepository.Where(l => l.MediaId == item.Id).ToList();
            if (listMedia.Count() > 0) await mediaListRepository.DeleteNowAsync(listMedia);
            memoryCache.Remove("ExistMedias");
        }
    }

    /// <summary>
    /// 删除多个媒体
    /// </summary>
    public async Task Delete(List<Media> medias)
    {
        foreach (var item in medias)
        {
            // Each item's exceptions are swallowed, so one failing media does not stop the rest of
            // the batch from being deleted.
            try
            {
                await DeleteAsync(item);
                memoryCache.Remove("ExistMedias");
            }
            catch
            {

            }
        }
    }
    /// <summary>
    /// 根据路径获取媒体
    /// </summary>
    public Media? ByFilePath(string Path)
    {
        return mediaRepository.FirstOrDefault(m => m.FilePath == Path);
    }
    /// <summary>
    /// 根据id获取媒体
    /// </summary>
    public Media? GetById(int mediaId)
    {
        return mediaRepository.FirstOrDefault(m=>m.Id == mediaId);
    }

    public Media? GetByIdCode(int musicId)
    {
        return mediaRepository.FirstOrDefault(m=>m.IdCode == musicId);
    }

    public List<Media> GetByTaskId(int id)
    {
        try
        {
            var taskService = serviceProvider.GetRequiredService<IRepository<TimeTask>>();
            // Eager-loads each TaskMedia together with its Media so the projection below works on
            // loaded navigation properties. A missing task or any exception yields an empty list.
            var task = taskService.Where(tt => tt.Id == id).Include(tt=>tt.TaskMedias).ThenInclude(tm=>tm.Media).FirstOrDefault();
            if (task == null) return new List<Media>();
            var media = task.TaskMedias.Select(tm => tm.Media).ToList();
            return media;
        }
        catch
        {
            return new List<Media>();
        }
    }

    /// <summary>
    /// 获取媒体库中最小的序号
    /// </summary>
    private int GetLastIndex(int mediaLibId)
    {
         // Returns the smallest Index in the library, or 0 when the library has no entries,
         // because FirstOrDefault on int gives 0.
         return mediaListRepository.Where(l => l.MediaLibId == mediaLibId).OrderBy(l=>l.Index).Select(i => i.Index).FirstOrDefault();
    }

    /// <summary>
    /// 修改媒体名称
    /// </summary>
    public async Task<bool> EditMediaName(Media media)
    {
        try
        {
            var md = mediaRepository.First(m => m.Id == media.Id);
            if (md == null) return false;
            md.MediaName = media.MediaName;
            // md is tracked by the repository's context, so saving writes the changed name without
            // an explicit update call.
            await mediaRepository.SaveNowAsync();
            memoryCache.Remove("ExistMedias");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 生成idcode
    /// </summary>
    private int Code()
    {
        // Looks for the highest free code, searching down from one past the number of assigned
        // codes. For example, with codes {1,2,4}, count is 3: 4 is taken and 3 is free, so the
        // result is 3. If every candidate is taken, it falls back to 1.
        var count = mediaRepository.Count(m=>m.IdCode != 0);
        var code = 1;
        for (int i = count+1; i > 0; i--)
        {
            if (!mediaRepository.Any(m=>m.IdCode == i))
            {
                code = i;
                break;
            }
        }
        return code;
    }

    public List<Media> GetByIds(Google.Protobuf.Collections.RepeatedField<int> mediaIds)
    {
        return mediaRepository.Entities.Where(m => mediaIds.Contains(m.Id)).OrderByDescending(m => m.Id).ToList();
    }

    /// <summary>
    /// 添加媒体
    /// </summary>
    public async Task<Media?> InsertAsync(Media media)
    {
        var idCode = Code();
        // Codes above 60000 are refused, and the media is not inserted.
        if (idCode > 60000) return null;
        media.IdCode = idCode;
        var model = await mediaRepository.InsertNowAsync(media);
        memoryCache.Remove("ExistMedias");
        return model.Entity;
    }

    /// <summary>
    /// 添加多个媒体
    /// </summary>
    public async Task InsertAsync(List<Media> media)
    {
        foreach (var item in media) 
            {
                // Unlike the single insert, this batch insert applies no 60000 limit.
                item.IdCode = Code();
                // 逐个保存，下一个的Code()才能查到前一个的节目代码
                await mediaRepository.InsertNowAsync(item);
            }
        memoryCache.Remove("ExistMedias");
    }

    /// <summary>
    /// 更新多个媒体
    /// </summary>
    public async Task UpdateAsync(IEnumerable<Media> medias)
    {
        await mediaRepository.UpdateNowAsync(medias);
        memoryCache.Remove("ExistMedias");
    }

    /// <summary>
    /// 添加文本任务
    /// </summary>
    public async Task<TextTask?> InsertText(TextTask textTask)
    {
        var model = await textRepository.InsertNowAsync(textTask);
        return model.Entity;
    }

    /// <summary>
    /// 修改文本任务
    /// </summary>
    /// <param name="names">要更新的属性名</param>
    public async Task<TextTask?> UpdateText(TextTask textTask, params string[] names)
    {
        // Only the properties named in names are written back. Other columns of the row are left
        // as stored.
        var model = await textRepository.UpdateIncludeNowAsync(textTask,names);
        return model.Entity;
    }

    /// <summary>
    /// 删除文本任务
    /// </summary>
    public async Task DeleteText(TextTask textTask)
    {
        // The generated media file and its row are removed before the task itself, and only when
        // the task carries its media navigation.
        if (textTask.TextMedia != null && textTask.TextMedia.Media!=null)
        {
            var path = textTask.TextMedia.Media.FilePath;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            if(mediaRepository.Any(m=>m.Id == textTask.TextMedia.Media.Id))await mediaRepository.DeleteNowAsync(textTask.TextMedia.Media.Id);
        }
        await textRepository.DeleteNowAsync(textTask.Id);
    }

    /// <summary>
    /// 获取所有文本任务
    /// </summary>
    public IQueryable<TextTask> GetAllText()
    {
       // Loaded with AsNoTracking, so changes made to the returned entities are not saved by
       // SaveChanges unless they are attached or updated explicitly.
       return textRepository.Include(t => t.TextMedia).ThenInclude(tm=>tm.Media).AsNoTracking();
    }
}
