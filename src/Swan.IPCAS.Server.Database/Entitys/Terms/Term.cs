/*
 * Maps the term table: one device with its addresses, SN code, role, volume, gain, call priority,
 * session state and group. The [Comment] texts become column comments in the schema. Configure
 * links each Term to its Intercom rows with cascade delete. The EQ cascade is set in TermEQ, and
 * Group's SetNull rule depends on GroupId being nullable.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using Swan.IPCAS.Server.Database.Entitys.ActionTasks;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;

namespace Swan.IPCAS.Server.Database.Entitys.Terms;

[Table("term")]
public class Term : EntityBase, IEntityTypeBuilder<Term>
{
    /// <summary>
    /// Public field marked [NotMapped], so it lives only in memory and is never loaded from or
    /// saved to the table.
    /// </summary>
    [NotMapped]
    public int PlayingLevel;

    [Comment("终端名称")]
    [Column("name")]
    public string Name { get; set; }
    [Column("id_address")]
    [Comment("自编id")]
    public int IdAddress { get; set; }
    [Comment("ip地址")]
    [Column("ip_address")]
    [MaxLength(20)]
    public string IPAddress { get; set; }
    [Column("port")]
    public int Port { get; set; }
    [Comment("全球唯一96bitSN码")]
    [Column("sn_code")]
    [MaxLength(20)]
    public string SNCode { get; set; }
    [Comment("终端角色")]
    [Column("term_role")]
    public byte TermRote { get; set; } //终端角色
    /// <summary>
    /// The range is enforced by validation only; a value of 300 fails validation, not the insert.
    /// </summary>
    [Comment("终端音量")]
    [Range(0, 255)]
    [Column("term_volume")]
    public int Volume { get; set; } //终端音量

    [Comment("在线时间")]
    [Column("online_time")]
    public DateTime OnlineTime { get; set; }//在线时间
    [Comment("会话状态")]
    [Column("speak_status")]
    public SpeakStatus SpeakStatus { get; set; }//当前会话状态
    [Comment("增益")]
    [Column("gain")]
    public int Gain { get; set; }//增益
    [Comment("缺省呼叫优先级")]
    [Column("call_priority")]
    public int CallPriority { get; set; }//缺省呼叫优先级
    public int DeviceType { get; set; }

    /// <summary>
    /// Runtime-only alarm flag; every Term read from the database starts with false.
    /// </summary>
    [NotMapped]
    public bool IsAlarm { get; set; } = false;


    /// <summary>
    /// Nullable so a term can exist without a group.
    /// </summary>
    public int? GroupId { get; set; }

    /// <summary>
    /// 分组
    /// </summary>
    [ForeignKey(nameof(GroupId))]
    public Group Group { get; set; }

    public List<TermEQ> EQ { get; set; }

    public List<Intercom> Intercom { get; set; }

    public List<TermTrigger> Triggers { get; set; }

    public string Version { get; set; } //终端版本号
    public byte Fun { get; set; } //终端操作码

    public void Configure(EntityTypeBuilder<Term> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {

        entityBuilder.HasMany(t => t.Intercom).WithOne(b => b.EncodeTerm).HasForeignKey(b => b.EncodeTermId).OnDelete(DeleteBehavior.Cascade);
    }
}
