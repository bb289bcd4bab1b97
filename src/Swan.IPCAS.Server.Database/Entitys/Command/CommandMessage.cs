/*
 * Maps one command message, tied to a terminal by TermId, to the command table with snake_case
 * column names. CommandId is range-checked to 0–65535 and Message is capped at 100 characters.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Command
{
    /// <summary>
    /// Value is a public field marked NotMapped, so it exists only in memory and is never written
    /// to the table.
    /// </summary>
    [Table("command")]
    public class CommandMessage : EntityBase
    {
        /// <summary>
        /// 命令ID
        /// </summary>
        [Column("command_id")]
        [Range(0, 65535)]
        public int CommandId { get; set; }

        /// <summary>
        /// 终端ID
        /// </summary>
        [Column("term_id")]
        public int TermId { get; set; }

        /// <summary>
        /// 命令类型
        /// </summary>
        [Column("command_type")]
        public MessageType MessageType { get; set; }

        /// <summary>
        /// 信息地址
        /// </summary>
        [Column("id_address")]
        public int IdAddress { get; set; }

        /// <summary>
        /// 信息内容
        /// </summary>
        [Column("message")]
        [MaxLength(100)]
        public string Message { get; set; }

        /// <summary>
        /// 命令的额外数值
        /// </summary>
        [NotMapped]
        public string Value;
    }
}
