/*
 * Manages media libraries through three repositories: libraries, media items, and link rows that
 * join a library to its media with a per-library Index. Most writes use the repository's Now
 * methods, and the Add, AddRange, Delete and Edit wrappers turn any exception into false instead
 * of throwing. Reads load libraries together with their link rows and media. GetById also drops
 * entries whose file is missing on disk and copies each link's Index onto its Media.
 * GetLibIdsByMedia returns library IDs that UpdateIndex can renumber into a 0..n-1 sequence.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;


namespace Swan.IPCAS.Server.Services.Medias.Impl
{
    public class MedialibService : IMedialibService
    {
        private IRepository<Medialib> medialibRepository;
        private readonly IRepository<Media> mediaRepository;
        private readonly IRepository<MediaLibMedia> mediaListRepository;

        public MedialibService(IRepository<Medialib> medialibRepository,IRepository<Media> mediaRepository,IRepository<MediaLibMedia> mediaListRepository)
        {
            this.medialibRepository = medialibRepository;
            this.mediaRepository = mediaRepository;
            this.mediaListRepository = mediaListRepository;
        }

        /// <summary>
        /// 添加列表
        /// </summary>
        /// <param name="medialib"></param>
        /// <returns></returns>
        public async Task<bool> Add(Medialib medialib)
        {
            try
            {
                await medialibRepository.InsertNowAsync(medialib);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 添加列表
        /// </summary>
        /// <param name="medialibs"></param>
        /// <returns></returns>
        public bool AddRange(IEnumerable<Medialib> medialibs)
        {
            try
            {
                // Wait blocks the caller until the insert finishes; a failure then arrives as an
                // AggregateException, which the catch maps to false like any other error.
                medialibRepository.InsertNowAsync(medialibs).Wait();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除列表
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<bool> Delete(int id)
        {
            try
            {
                // The link rows are removed before the library itself, so no link row is left
                // referencing a library that no longer exists.
                var lists = mediaListRepository.AsQueryable().Where(list => list.MediaLibId == id);
                await mediaListRepository.DeleteAsync(lists);
                await medialibRepository.DeleteNowAsync(id);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 编辑列表
        /// </summary>
        /// <param name="medialib"></param>
        /// <returns></returns>
        public async Task<bool> Edit(Medialib medialib)
        {
            try
            {
                await medialibRepository.UpdateNowAsync(medialib);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 查询所有媒体列表
        /// </summary>
        /// <returns></returns>
        public List<Medialib> GetAll()
        {
            // Loads every library with its link rows and their Media, ordered by Id; unlike
            // GetById, entries with missing files are kept and Media.Index is not set.
            var medialibs = medialibRepository.Include(m => m.MediaList).ThenInclude(l => l.Media).OrderBy(l => l.Id).ToList();
            return medialibs;
        }
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="libId"></param>
        /// <returns></returns>
        public Medialib? GetById(int libId)
        {
            var medialib = medialibRepository.Entities.Include(m => m.MediaList).ThenInclude(l => l.Media).FirstOrDefault(m => m.Id == libId);

            //移除不存在的媒体
            List<MediaLibMedia> notExist = new();
            // Missing entries are only collected here and removed after the loop, because removing
            // items from a List while ForEach walks it throws. Index is copied onto every entry's
            // Media, including entries removed afterwards.
            medialib?.MediaList?.ForEach(item =>
            {
                // Each entry costs one file-system check; a file that was moved or deleted reports
                // Exists as false.
                FileInfo info = new(item.Media.FilePath);
                if (!info.Exists)
                {
                    notExist.Add(item);
                }

                item.Media.Index = item.Index;
            });
            foreach (var item in notExist)
            {
                // Only the in-memory list changes; this method saves nothing, so the removed links
                // are still returned by GetAll.
                medialib?.MediaList?.Remove(item);
            }

            //重新排序
            if (medialib is not null)
            {
                // Example: links with Index 2, 0, 5 come back ordered 0, 2, 5. Gaps left by
                // removed entries are not closed.
                medialib.MediaList = medialib.MediaList.OrderBy(m => m.Index).ToList();
            }
            return medialib;
        }


        /// <summary>
        /// 删除媒体文件
        /// </summary>
        /// <param name="deleted"></param>
        /// <returns></returns>
        public async Task DeleteAsync(IEnumerable<Media> deleted)
        {
            await mediaRepository.DeleteNowAsync(deleted);
        }

        /// <summary>
        /// 获取磁盘信息
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Drive> DriveInfos()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (var d in drives)
            {
                // Drives that are not ready, such as an empty card reader, are skipped, and so is
                // any drive whose root matches C: in either letter case.
                if (d.IsReady && !System.Text.RegularExpressions.Regex.IsMatch(d.RootDirectory.FullName, @"[Cc]\:"))
                {
                    yield return
                        new()
                        {
                            Info = $"{d.RootDirectory}  FreeSize:{d.TotalFreeSpace / (1024 * 1024 * 1024)}G",
                            FullName = d.RootDirectory.FullName,
                            TotalFreeSpace = d.TotalFreeSpace,
                            TotalSize = d.TotalSize
                        };
                }
            }
        }
        /// <summary>
        /// 保存列表
        /// </summary>
        /// <param name="lib"></param>
        /// <returns></returns>
        public async Task SaveListAsync(Medialib lib)
        {
            try
            {
                // Existing links for the library are marked deleted and the list's links are then
                // written, so the stored links end up matching lib.MediaList. The catch rethrows
                // unchanged, so unlike Add or Edit, callers see the exception.
                var oldList = mediaListRepository.Where(l => l.MediaLibId == lib.Id);
                mediaListRepository.Delete(oldList);
                await mediaListRepository.UpdateNowAsync(lib.MediaList);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 更新索引
        /// </summary>
        /// <returns></returns>
        public async Task UpdateIndex(List<int> libIds)
        {
            foreach (var libId in libIds)
            {
                var lib = medialibRepository.Include(l => l.MediaList).FirstOrDefault(l => l.Id == libId);
                if (lib != null)
                {
                    // Example: Index values 3, 7, 9 become 0, 1, 2, which keeps their relative
                    // order. IDs with no matching library are skipped.
                    var media = lib.MediaList.OrderBy(l => l.Index).ToList();
                    for (var i = 0; i < media.Count; i++)
                    {
                        media[i].Index = i;
                    }
                }
            }
            // One save after the loop writes the new indexes of every library changed above.
            await medialibRepository.SaveNowAsync();
        }


        public List<int> GetLibIdsByMedia(Media[] medias)
        {
            List<int> libIds = new();
            foreach (var media in medias)
            {
                // This runs one query per media. A media held by several libraries adds each of
                // those library IDs, and duplicates across media are removed after the loop.
                var res = mediaListRepository.Where(l => l.MediaId == media.Id).Select(l => l.MediaLibId);
                libIds.AddRange(res);
            }
            libIds = libIds.Distinct().ToList();
            return libIds;
        }
    }
}
