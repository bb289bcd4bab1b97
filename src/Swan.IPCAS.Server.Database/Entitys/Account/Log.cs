/*
 * Defines the row stored in the log table: when an entry was produced, its LogType level and its
 * text, with the key and shared columns inherited from EntityBase.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Account
{
    [Table("log")]
    public class Log : EntityBase
    {
        /// <summary>
        /// 日志产生时间
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// 日志级别
        /// </summary>
        public LogType LogType { get; set; }

        /// <summary>
        /// 日志内容
        /// </summary>
        public string LogInfo { get; set; }
    }
}
