/*
 * Receives a file streamed by the client in chunks, writes it under the directory named by the
 * MediaPath setting and registers it in the media library through IMediumService. The first chunk
 * decides the file name, and every chunk's Data is appended in arrival order. After the stream
 * ends, the file's MD5 is checked against the library. If the same content is already there, the
 * existing record is returned and the copy just written is removed.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.Medias;
using Media = Swan.IPCAS.Server.Database.Entitys.Medias.Media;

namespace Swan.IPCAS.Server.GRPCController.Controllers;

/// <summary>
/// 文件上传gRPC服务
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
public class FileServiceController : FileServiceRpc.FileServiceRpcBase
{
    private readonly ILogger<FileServiceController> _logger;
    private readonly IBaseConfService baseConfService;
    private readonly IMediumService mediumService;

    public FileServiceController(ILogger<FileServiceController> logger, IBaseConfService baseConfService, IMediumService mediumService)
    {
        _logger = logger;
        this.baseConfService = baseConfService;
        this.mediumService = mediumService;
    }

    /// <summary>
    /// 上传媒体文件至媒体文件路径（MediaPath），并加入媒体库
    /// </summary>
    public override async Task<MediaData> Upload(IAsyncStreamReader<FileChunk> requestStream, ServerCallContext context)
    {
        var mediaPathConfig = await baseConfService.GetSysConfigByName("MediaPath");
        // The MediaPath setting must exist with a usable Value. The directory is created when
        // missing, so File.Create below can open the file.
        Directory.CreateDirectory(mediaPathConfig.Value);
        string? filePath = null;
        FileStream? stream = null;
        try
        {
            await foreach (var chunk in requestStream.ReadAllAsync(context.CancellationToken))
            {
                // Only the first chunk's Name is used; names carried by later chunks are ignored.
                if (stream == null)
                {
                    //只取文件名，防止写到媒体目录之外
                    filePath = Path.Combine(mediaPathConfig.Value, Path.GetFileName(chunk.Name));
                    //同名文件已存在时另取文件名，不覆盖已有的媒体文件
                    for (int i = 1; File.Exists(filePath); i++)
                        filePath = Path.Combine(mediaPathConfig.Value, $"{Path.GetFileNameWithoutExtension(chunk.Name)}({i}){Path.GetExtension(chunk.Name)}");
                    // For example, for a chunk named song.mp3 when song.mp3 and song(1).mp3
                    // already exist, the loop above tries song(1).mp3 and settles on song(2).mp3.
                    stream = File.Create(filePath);
                }
                chunk.Data.WriteTo(stream);
            }
        }
        finally
        {
            // The handle is released in finally, so reading that throws or is cancelled still
            // closes the file.
            stream?.Dispose();
        }
        // filePath stays null only when the stream ended without any chunk, so an empty upload is
        // rejected as InvalidArgument.
        if (filePath == null)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "未收到文件"));

        string md5 = MD5AlgorithmUtil.GetMD5HashCodeFromFile(filePath);
        // CheckExist by MD5 is tried first, and a new record with blank metadata strings is
        // inserted only when it returns null. A null result from InsertAsync as well is reported
        // as the library being full.
        var media = mediumService.CheckExist(md5) ?? await mediumService.InsertAsync(new Media
        {
            FilePath = filePath,
            MediaName = Path.GetFileName(filePath),
            CreateTime = "",
            Artist = "",
            EditTime = "",
            Size = "",
            Time = "",
            Type = "",
            Tag = "",
            MD5 = md5,
        });
        if (media == null)
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "媒体数量已达上限"));
        //内容相同的媒体已在库中：删去这次另存的文件
        if (media.FilePath != filePath)
            File.Delete(filePath);
        _logger.LogDebug($"上传媒体文件{filePath}");
        // The reply describes the library record, which may point at an earlier file rather than
        // the one just uploaded.
        return media.AutoMap<MediaData>();
    }
}
