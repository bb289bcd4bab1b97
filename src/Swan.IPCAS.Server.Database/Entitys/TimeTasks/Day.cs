/*
 * Weekday flags combined bitwise, so Monday | Friday is 17; the three-letter names are aliases
 * with the same values.
 */
namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

/// <summary>
/// 每周重复的日子（按位组合，存于 TimeTask.RepeadWeekDays）
/// </summary>
[Flags]
public enum Day
{
    None = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 4,
    Thursday = 8,
    Friday = 16,
    Saturday = 32,
    Sunday = 64,
    Mon = Monday,
    Tue = Tuesday,
    Wed = Wednesday,
    Thu = Thursday,
    Fri = Friday,
    Sat = Saturday,
    Sun = Sunday
}
