/*
 * Serves gRPC calls for media files, media libraries and text-to-speech tasks. Each handler maps
 * protobuf messages to database entities with AutoMap and hands them to the media, library, task
 * and config services. Media removal always goes through the private Delete, which removes each
 * item, then reindexes the affected libraries and tasks and pushes each task to TaskRunner.
 * TextControl picks an action from a request string, and its insert and update actions call
 * SynthesizerMedia to turn text into an mp3 before registering it as a Media. After deletes and
 * inserts, ConnectionPool.GetInstance().DeleteDb() is called to refresh database state.
 */
using Furion;
using Swan.IPACS.Command.Controller.Tasks;
using Furion.DatabaseAccessor;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using NAudio.MediaFoundation;
using NAudio.Wave;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Services;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.Medias;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.TimeTasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using Media = Swan.IPCAS.Server.Database.Entitys.Medias.Media;
using TextMedia = Swan.IPCAS.Server.Database.Entitys.Medias.TextMedia;
using TextTask = Swan.IPCAS.Server.Database.Entitys.Medias.TextTask;
using SysConfig = Swan.IPCAS.Server.Database.Entitys.Conf.SysConfig;

namespace Swan.IPACS.Server.GRPCController.Controllers
{
    /// <summary>
    /// Every RPC in this controller requires a caller authenticated with the Bearer scheme.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class MediaController : MediaRpc.MediaRpcBase
    {
        private IMedialibService _medialibService;
        private readonly IMediumService _mediumService;
        private readonly ITaskService taskService;
        private readonly IBaseConfService baseConfService;
        private readonly ILogger<MediaController> _logger;

        public MediaController(ILogger<MediaController> logger,IMedialibService medialibService, IMediumService mediumService, ITaskService taskService,
            IBaseConfService baseConfService)
        {
            _medialibService = medialibService;
            _mediumService = mediumService;
            this.taskService = taskService;
            this.baseConfService = baseConfService;
            _logger = logger;
        }

        /// <summary>
        /// Any exception from the private Delete, including a partial failure, turns into IsSuccess
        /// false, so the DeleteDb refresh runs only when nothing was thrown.
        /// </summary>
        public override async Task<SuccessReply> Delete(DeleteMediaRequest request, ServerCallContext context)
        {
            try
            {
                await Delete(request.Medias.ToArray());
            }
            catch
            {
                return new SuccessReply() { IsSuccess = false };
            }

            //刷新数据库状态
            ConnectionPool.GetInstance().DeleteDb();

            return new SuccessReply() { IsSuccess = true };
        }

        /// <summary>
        /// Library and task ids are collected before any media is deleted, so the lists reflect the
        /// references as they stood when the call started.
        /// </summary>
        private async Task Delete(params MediaData[] mediaDatas)
        {
            var medias = mediaDatas.AutoMap<Media[]>();
            List<int> libIds = _medialibService.GetLibIdsByMedia(medias);
            List<int> taskIds = taskService.GetTaskIdsByMedia(medias);
            // A failing item only sets this flag, so the loop goes on. With three media where the
            // second fails, the first and third are still deleted, the indexes are still updated
            // and TaskRunner is still notified, and the IOException comes only at the end.
            bool failed = false;
            foreach (var item in medias)
            {
                try
                {
                    await _mediumService.DeleteAsync(item);
                }
                catch
                {
                    failed = true;
                }
            }

            //执行完成后
            await _medialibService.UpdateIndex(libIds);
            await taskService.UpdateIndex(taskIds);
            // Each affected task is handed to TaskRunner.Update after its index has been
            // rewritten.
            foreach (var item in taskIds)
            {
                TaskRunner.Update(item);
            }
            //有媒体未能删除：调用方返回失败
            if (failed) throw new IOException("delete media error");
        }

        /// <summary>
        /// Returns whatever success value the library service reports, and exceptions are not
        /// caught here.
        /// </summary>
        public override async Task<SuccessReply> AddMediaLib(MediaLibInfo request, ServerCallContext context)
        {
            var medialib = request.AutoMap<Medialib>();
            var IsOK = await _medialibService.Add(medialib);
            return new SuccessReply() { IsSuccess = IsOK };
        }

        public override async Task<SuccessReply> DeleteMediaLib(MediaLibInfo request, ServerCallContext context)
        {
            var IsOk = await _medialibService.Delete(request.Id);
            return new SuccessReply() { IsSuccess = IsOk };
        }
        public override async Task<SuccessReply> EditMediaLib(MediaLibInfo request, ServerCallContext context)
        {
            var IsOk = await _medialibService.Edit(request.AutoMap<Medialib>());
            return new SuccessReply() { IsSuccess = IsOk };
        }

        /// <summary>
        /// Any exception while mapping or saving the list is reported as IsSuccess false without a
        /// message.
        /// </summary>
        public override async Task<SuccessReply> SaveMediaList(MediaLibInfo request, ServerCallContext context)
        {
            try
            {
                Medialib lib = request.AutoMap<Medialib>();
                await _medialibService.SaveListAsync(lib);
                return new SuccessReply() { IsSuccess = true };
            }
            catch
            {
                return new SuccessReply() { IsSuccess = false };
            }
        }

        /// <summary>
        /// Returns every library, dropping entries whose file is missing on disk. The filtering
        /// applies only to the reply, and nothing is removed from the database.
        /// </summary>
        public override Task<GetMediaLibReply> GetAllMediaLib(GetRequest request, ServerCallContext context)
        {
            var reply = new GetMediaLibReply();
            var libs = _medialibService.GetAll();
            var infos = libs.AutoMap<List<MediaLibInfo>>();

            foreach (var item in infos)
            {
                List<MediaLibMediaDto> notExist = new List<MediaLibMediaDto>();
                foreach (var item1 in item.MediaList)
                {
                    // The entry's position is copied onto its Media so the client sees the order
                    // within this library.
                    item1.Media.Index = item1.Index;
                    if (!File.Exists(item1.Media.FilePath))
                        notExist.Add(item1);
                }
                // Missing entries are removed in a second pass because removing items from
                // MediaList inside the foreach over it would throw.
                foreach (var item1 in notExist)
                {
                    item.MediaList.Remove(item1);
                }
            }
            reply.MediaLibs.AddRange(infos);
            return Task.FromResult(reply);
        }

        public override async Task<SuccessReply> EditMedia(MediaData request, ServerCallContext context)
        {
            var media = request.AutoMap<Media>();
            var isOk = await _mediumService.EditMediaName(media);
            return new SuccessReply() { IsSuccess = isOk };
        }

        /// <summary>
        /// If reading drive information throws, the error is swallowed and an empty drive list is
        /// returned.
        /// </summary>
        public override Task<Drives> GetDriveInfo(GetRequest request, ServerCallContext context)
        {
            var reply = new Drives();
            try
            {
                reply.Item.AddRange(_medialibService.DriveInfos());
            }
            catch
            {

            }
            return Task.FromResult(reply);
        }

        public override Task<MediaDatas> GetAllMedia(GetRequest request, ServerCallContext context)
        {
            var reply = new MediaDatas();
            var lib = _mediumService.GetExistMedia();
            var datas = lib?.AutoMap<List<MediaData>>();
            reply.Items.AddRange(datas);
            return Task.FromResult(reply);
        }

        /// <summary>
        /// Limited to Windows because it relies on System.Speech and Media Foundation.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override async Task<TextReply> TextControl(TextRequest request, ServerCallContext context)
        {
            TextReply reply = new TextReply();
            try
            {
                // textTask is null when the request carries no task, and the update, delete and
                // insert branches each reject that.
                TextTask textTask = request.TextTask?.AutoMap<TextTask>();
                // An unknown action string returns IsSuccess false with no message.
                switch (request.Request)
                {
                    case "update":
                        _logger.LogDebug("修改文档" + textTask?.Name);
                        if (textTask == null) throw new ArgumentNullException();
                        if (request == null) throw new ArgumentNullException();

                        // When the audio must be regenerated, the old media goes through the
                        // shared Delete path, which also reindexes libraries and tasks. New audio
                        // is then synthesized and inserted, and the task's TextMedia rows are
                        // replaced by one row that points to the new media.
                        if (request.IsUpdateMedia)
                        {

                            var repo = App.GetService<IRepository<TextMedia>>();

                            var oldMedia = request?.TextTask?.TextMedia?.Media;
                            if (oldMedia != null)
                                try
                                {
                                    await Delete(oldMedia);
                                }
                                catch
                                {
                                    // Failing to remove the old media stops the update before any
                                    // synthesis or database change.
                                    throw new IOException("update error");
                                }


                            //修改音频信息
                            var ret = await  SynthesizerMedia(textTask);
                            var media1 =await _mediumService.InsertAsync(ret);
                            // A null result from InsertAsync is reported as the media count limit
                            // being reached.
                            if (media1 == null) throw new Exception("The number of media exceeds the limit!");
                            TextMedia textMedia = new TextMedia()
                            {
                                MediaId = media1.Id,
                                TextTaskId = textTask.Id

                            };
                            var textMedias = repo.Where(tm => tm.TextTaskId == textTask.Id);
                            if (textMedias.Count() > 0) await repo.DeleteAsync(textMedias);
                            await repo.InsertNowAsync(textMedia);

                        }
                        // The task text and names are saved whether or not the audio was
                        // regenerated.
                        textTask = await _mediumService.UpdateText(textTask, request.Names.ToArray());
                        break;

                    case "delete":
                        if (textTask == null) throw new ArgumentNullException();
                        try
                        {
                            // On failure, Message is set and an IOException is thrown, and the
                            // outer catch reports the same text.
                            await _mediumService.DeleteText(textTask);
                            ConnectionPool.GetInstance().DeleteDb();
                        }
                        catch
                        {
                            reply.Message = "delete error";
                            throw new IOException(reply.Message);
                        }
                        break;

                    case "get":
                        var texts = _mediumService.GetAllText();
                        reply.TextTasks.AddRange(texts.AutoMap<List<Swan.IPCAS.Protobuf.TextTask>>());
                        break;

                    case "insert":
                        _logger.LogDebug("插入文档" + textTask?.Name);
                        // A null task already fails inside SynthesizerMedia with
                        // ArgumentNullException, before any file is written.
                        var res = await SynthesizerMedia(textTask);
                        //添加新文件
                        var media = await _mediumService.InsertAsync(res);
                        if (media == null) throw new Exception("The number of media exceeds the limit!");
                        if (textTask == null) throw new ArgumentNullException();

                        // The link is built through the TextTask navigation property, and the
                        // task's TextMedia is set before InsertText is called.
                        TextMedia tm = new TextMedia()
                        {
                            MediaId = media.Id,
                            TextTask = textTask
                        };
                        textTask.TextMedia = tm;

                        textTask = await _mediumService.InsertText(textTask);
                        //刷新数据库状态
                        ConnectionPool.GetInstance().DeleteDb();
                        break;

                    default:
                        reply.IsSuccess = false;
                        return reply;
                }
            }
            catch (Exception ep)
            {
                reply.IsSuccess = false;
                reply.Message = ep.Message;
                return reply;
            }

            reply.IsSuccess = true;
            return reply;
        }

        [SupportedOSPlatform("windows")]
        private async Task<Media> SynthesizerMedia(TextTask textTask)
        {
            if(textTask == null) throw new ArgumentNullException();

            SysConfig mediaPathConfig = await baseConfService.GetSysConfigByName("MediaPath");
            SysConfig sampleRateConfig =await baseConfService.GetSysConfigByName("SampleRate");

            // Output goes into a subfolder of the configured MediaPath named after the current
            // date in yyyy-MM-dd form, which is created if absent.
            string mediaPath = System.IO.Path.Combine(mediaPathConfig.Value, DateTime.Now.ToString("yyyy-MM-dd"));
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(mediaPath);
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }
            }
            catch
            {
                throw;
            }
            //每次合成用各自的临时文件，同时合成时互不覆盖
            string temp = Path.Combine(mediaPath, $"temp-{Guid.NewGuid():N}.wav");
            string mp3 = Path.Combine(mediaPath, textTask.Name + ".mp3");
            // The resolved MP3 path must start with the media folder plus a separator, compared
            // case-insensitively. A task name such as "..\x" resolves into the parent folder and
            // is rejected.
            string mediaFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(mediaPath)) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(mp3).StartsWith(mediaFullPath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid text name.");

            // A SampleRate value that is not an integer throws FormatException, which TextControl
            // reports as a failure.
            int sampleRate = int.Parse(sampleRateConfig.Value);

            SpeechSynthesizer synthesizer = new SpeechSynthesizer();
            // Speaking rate and voice come from the task, and volume is fixed at the maximum of
            // 100.
            synthesizer.Rate = textTask.Rate;
            synthesizer.SelectVoice(textTask.Voice);
            synthesizer.Volume = 100;
            // The WAV format is the configured sample rate, 16-bit, stereo.
            synthesizer.SetOutputToWaveFile(temp,
                        new SpeechAudioFormatInfo(sampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Stereo));
            synthesizer.Speak(textTask.Text);
            // Switching output to null releases the WAV file so WaveFileReader can open it next.
            synthesizer.SetOutputToNull();

            // Media Foundation must be started before MediaFoundationEncoder is used, and the
            // finally block pairs it with Shutdown.
            MediaFoundationApi.Startup();
            try
            {
                using (var reader = new WaveFileReader(temp))
                {
                    // The MP3 is encoded at 192000 bits per second.
                    MediaFoundationEncoder.EncodeToMp3(reader, mp3, 192000);
                }
            }
            finally
            {
                //编码失败也关闭 Media Foundation 并删去临时文件
                MediaFoundationApi.Shutdown();
                File.Delete(temp);
            }
            Media media = new Media();
            media.MediaName = Path.GetFileName(mp3);
            media.FilePath = mp3;
            // The hash is taken from the finished MP3, not from the temporary WAV, which is
            // already deleted.
            media.MD5 = Swan.IPCAS.Server.Core.Utils.MD5AlgorithmUtil.GetMD5HashCodeFromFile(mp3);
            // The "text" tag marks media produced by speech synthesis.
            media.Tag = "text";

            return  media;
        }
        
    }
}
