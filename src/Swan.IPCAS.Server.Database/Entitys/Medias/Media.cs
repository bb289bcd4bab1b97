/*
 * Describes one stored media file for the media table: name, path, type, artist, MD5 and an int
 * IdCode. Size, duration and the create and edit times are kept as strings of at most 100
 * characters, so any arithmetic or sorting on them needs parsing first.
 */
using Furion.DatabaseAccessor;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Swan.IPCAS.Server.Database.Entitys.Medias;

[Table("media")]
public class Media : EntityBase
{
    /// <summary>
    /// 媒体文件名
    /// </summary>
    [Column("media_name")]
    [MaxLength(100)]
    public string MediaName { get; set; }

    /// <summary>
    /// 媒体文件路径
    /// </summary>
    [Column("file_path")]
    public string FilePath { get; set; }

    /// <summary>
    /// 媒体类型
    /// </summary>
    [Column("type")]
    [MaxLength(100)]
    public string Type { get; set; }

    /// <summary>
    /// 媒体工作室
    /// </summary>
    [Column("artist")]
    [MaxLength(100)]
    public string Artist { get; set; }

    /// <summary>
    /// 媒体大小
    /// </summary>
    [Column("size")]
    [MaxLength(100)]
    public string Size { get; set; }

    /// <summary>
    /// 媒体时长
    /// </summary>
    [Column("time")]
    [MaxLength(100)]
    public string Time { get; set; }

    [Column("create_time")]
    [MaxLength(100)]
    public string CreateTime { get; set; }

    [Column("edit_time")]
    [MaxLength(100)]
    public string EditTime { get; set; }

    /// <summary>
    /// 媒体md5值
    /// </summary>
    [Column("MD5")]
    [MaxLength(256)]
    public string MD5 { get; set; }

    /// <summary>
    /// 媒体标签
    /// </summary>
    [MaxLength(100)]
    public string Tag { get; set; }
    /// <summary>
    /// 媒体节目代码
    /// </summary>
    public int IdCode { get; set; }


    /// <summary>
    /// Not stored, so it only carries a position in memory; the persisted order lives in
    /// MediaLibMedia.Index and TaskMedia.Index.
    /// </summary>
    [NotMapped]
    public int Index { get; set; }
}
