/*
 * Defines the AutoMapper maps between the Database.Entitys types and the Swan.IPCAS.Protobuf
 * messages, mostly in pairs so data can go from storage to the wire and back. Where the two sides
 * hold a value differently the maps convert it: DateTime to a UTC protobuf Timestamp, dates to
 * yyyy-MM-dd strings, and an enum to its name. The string value transformer applies to every map
 * in this profile. A few maps run one way only, such as CommandMessage to CommandInfo and AlarmLog
 * to AlarmLogDto.
 */
using AutoMapper;
using Swan.IPCAS.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Google.Protobuf.Collections;
using Swan.IPCAS.Server.Database.Entitys.Account;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.ActionTasks;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Database.Entitys.Command;
using TaskGroup = Swan.IPCAS.Protobuf.TaskGroup;
using TaskTerm = Swan.IPCAS.Protobuf.TaskTerm;
using TaskMedia = Swan.IPCAS.Protobuf.TaskMedia;
using TriggerTaskMedia = Swan.IPCAS.Protobuf.TriggerTaskMedia;
using TriggerTaskTerm = Swan.IPCAS.Protobuf.TriggerTaskTerm;
using TriggerTaskGroup = Swan.IPCAS.Protobuf.TriggerTaskGroup;
using TextTask = Swan.IPCAS.Protobuf.TextTask;
using SysConfig = Swan.IPCAS.Protobuf.SysConfig;

namespace Swan.IPCAS.Server.Services.AutoMapper;

public class AutoMapperProfile: Profile
{
    public AutoMapperProfile()
    {
        // protobuf 的字符串不接受 null
        ValueTransformers.Add<string>(s => s ?? string.Empty);
        // Both status fields are computed at map time from OnlineTime against local DateTime.Now:
        // more than 10 seconds ago gives Offline and "OFF", so 12 s ago yields Offline/OFF and 8 s
        // ago yields Online/ON. Timestamp.FromDateTime only accepts UTC values, hence
        // ToUniversalTime.
        CreateMap<Term, TermInfo>()
             .ForMember(d => d.OnlineTime , m=>m.MapFrom(s=> Timestamp.FromDateTime(s.OnlineTime.ToUniversalTime())))
             .ForMember(d => d.SpeakStatus , m=>m.MapFrom(s=> s.SpeakStatus.ToString()))
             .ForMember(d => d.OnlineStatus, m => m.MapFrom(s => ((DateTime.Now-s.OnlineTime).TotalSeconds>10)? OnlineStatus.Offline : OnlineStatus.Online))
             .ForMember(d => d.PowerStatus, m => m.MapFrom(s => (DateTime.Now - s.OnlineTime).TotalSeconds > 10 ? "OFF" : "ON"))
             .ForMember(d => d.EQ , m=>m.MapFrom(s=>s.EQ))
             .ForMember(d => d.Intercom , m=>m.MapFrom(s=>s.Intercom));
        // Timestamp.ToDateTime returns a UTC DateTime, so after a round trip OnlineTime is in UTC
        // rather than its original kind.
        CreateMap<TermInfo, Term>()
             .ForMember(d => d.OnlineTime , m=>m.MapFrom(s=> s.OnlineTime.ToDateTime()))
             .ForMember(d => d.EQ , m=>m.MapFrom(s=>s.EQ));
        CreateMap<TermEQ, EQ>();
        CreateMap<EQ, TermEQ>();
        CreateMap<User, UserProp>();
        CreateMap<UserProp,User>();
        CreateMap<UserTerm, UserTermDto>();
        CreateMap<UserTermDto, UserTerm>();
        // Dates leave as yyyy-MM-dd strings; the reverse map has no member setup, so reading those
        // strings back is left to AutoMapper's built-in conversion.
        CreateMap<TimeTask, TimeTaskInfo>()
            .ForMember(ts => ts.StartDate, tts => tts.MapFrom(tts => tts.StartDate.ToString("yyyy-MM-dd")))
            .ForMember(ts => ts.StopDate, tts => tts.MapFrom(tts => tts.StopDate.ToString("yyyy-MM-dd")))
        ;

        CreateMap<TimeTaskInfo, TimeTask>();

        CreateMap<Holiday, HolidayInfo>()
            .ForMember(h => h.StartDate, m => m.MapFrom(h => h.StartDate.ToString("yyyy-MM-dd")))
            .ForMember(h => h.EndDate, m => m.MapFrom(h => h.EndDate.ToString("yyyy-MM-dd")));
        CreateMap<HolidayInfo, Holiday>();

        // Same date-to-string handling as TimeTask, with the reverse map again relying on built-in
        // conversion.
        CreateMap<TaskTimeSetting, TimeSetting>()
            .ForMember(ts => ts.StartDate, tts => tts.MapFrom(tts => tts.StartDate.ToString("yyyy-MM-dd")))
            .ForMember(ts => ts.StopDate, tts => tts.MapFrom(tts => tts.StopDate.ToString("yyyy-MM-dd")));
        
        CreateMap<TimeSetting, TaskTimeSetting>();

        CreateMap<TaskConfig, Protobuf.Config>();
        // The using aliases make the unqualified name the protobuf message, so the qualified
        // Database.Entitys name is the storage side of each pair.
        CreateMap<TaskGroup,Database.Entitys.TimeTasks.TaskGroup>();
        CreateMap<Database.Entitys.TimeTasks.TaskGroup, TaskGroup>();
        CreateMap<TaskTerm,Database.Entitys.TimeTasks.TaskTerm>();
        CreateMap<Database.Entitys.TimeTasks.TaskTerm, TaskTerm>();
        CreateMap<Database.Entitys.TimeTasks.TaskMedia, TaskMedia>();
        CreateMap<TaskMedia, Database.Entitys.TimeTasks.TaskMedia>();
        CreateMap<Protobuf.Config,TaskConfig>();
        CreateMap<Ring, RingInfo>();
        CreateMap<RingInfo,Ring>();
        CreateMap<Group,GroupData>();
        CreateMap<GroupData,Group>();
        CreateMap<CommandMessage,CommandInfo>();
        CreateMap<MediaLibInfo, Medialib>();
        CreateMap<Medialib, MediaLibInfo>();
        CreateMap<MediaData,Media>();
        CreateMap<Media,MediaData>();
        CreateMap<MediaLibMediaDto, MediaLibMedia>();
        CreateMap<MediaLibMedia, MediaLibMediaDto>();
        CreateMap<IntercomInfo, Intercom>();
        CreateMap<Intercom,IntercomInfo>();
        // Converted to UTC before packing into a Timestamp, for the same reason as the terminal
        // online time.
        CreateMap<AlarmLog, AlarmLogDto>()
            .ForMember(d => d.Time, m => m.MapFrom(s => Timestamp.FromDateTime(s.Time.ToUniversalTime())))
        ;

        #region ActionTask
        CreateMap<TriggerTaskInfo, TriggerTask>();
        CreateMap<TriggerTask, TriggerTaskInfo>();
        CreateMap<TriggerTaskMedia, Database.Entitys.ActionTasks.TriggerTaskMedia>();
        CreateMap<Database.Entitys.ActionTasks.TriggerTaskMedia, TriggerTaskMedia>();
        CreateMap<TriggerTaskTerm, Database.Entitys.ActionTasks.TriggerTaskTerm>();
        CreateMap<Database.Entitys.ActionTasks.TriggerTaskTerm, TriggerTaskTerm>();
        CreateMap<TriggerTaskGroup, Database.Entitys.ActionTasks.TriggerTaskGroup>();
        CreateMap<Database.Entitys.ActionTasks.TriggerTaskGroup, TriggerTaskGroup>();
        CreateMap<TermTrigger, TermTriggerInfo>();
        CreateMap<TermTriggerInfo, TermTrigger>();
        // Typed PagedList<TEntity> pages go through PagedListExtension instead, which packs each
        // item as Any.
        CreateMap<System.Collections.Generic.PagedList, PagedListDto>();
        #endregion ActionTask

        #region Medias
        CreateMap<TextTask, Database.Entitys.Medias.TextTask>();
        CreateMap<Database.Entitys.Medias.TextTask, TextTask>();
        #endregion Medias

        #region SysConfig

        CreateMap<SysConfig, Database.Entitys.Conf.SysConfig>(); 
        CreateMap<Database.Entitys.Conf.SysConfig, SysConfig>();
        #endregion SysConfig

        #region TextMedia
        CreateMap<TextMedia, TextMediaDto>();
        CreateMap<TextMediaDto, TextMedia>();
        #endregion TextMedia
    }
}
