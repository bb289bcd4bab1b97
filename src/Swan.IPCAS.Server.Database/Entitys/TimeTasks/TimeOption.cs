/*
 * Stores a named, reusable time rule in time_option: a Days value, start and stop times and dates,
 * and the not_continue and pass_holiday flags. All times and dates here are strings, unlike
 * TimeTask's DateTime dates, so copying between the two needs parsing.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

[Table("time_option")]
public class TimeOption : EntityBase
{
    [Column("name")]
    [MaxLength(100)]
    public string Name { get; set; }

    [Column("days")]
    public int Days { get; set; }

    [Column("start_time")]
    public string StartTime { get; set; }

    [Column("stop_time")]
    public string StopTime { get; set; }

    [Column("start_date")]
    public string StartDate { get; set; }

    [Column("stop_date")]
    public string StopDate { get; set; }

    [Column("not_continue")]
    public bool NotContinue { get; set; }

    [Column("pass_holiday")]
    public bool PassHoliday { get; set; }

}
