/*
 * Seeds and reconciles the system configuration table from a fixed set of SysConfig defaults.
 * InitSysConfigSeed walks the list from GetConfigs and looks each entry up by Name. It either
 * refreshes that entry's Comment metadata or inserts the default, then saves once. Each default is
 * an expression-bodied property, so every read builds a new SysConfig. The Comment string carries
 * JSON-like UI metadata: a localized title, display Index, value type, default, allowed list or
 * min/max, and admin, super and auto flags.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;

namespace Swan.IPCAS.Server.Database.Entitys.Conf
{
    public class ConfigSeed
    {
        /// <summary>
        /// Rows whose names are not in GetConfigs are left untouched. Pending changes are flushed
        /// only by the SaveNowAsync call at the end.
        /// </summary>
        public static async Task InitSysConfigSeed(IRepository<SysConfig> repo)
        {
            List<SysConfig> configs = GetConfigs();
            // save stays false when every entry already matches, so a run with nothing to change
            // never calls SaveNowAsync.
            bool save = false;
            foreach (SysConfig conf in configs)
            {
                // The lookup is by Name only, so Name acts as the identity of a setting even
                // though the table key is the EntityBase id.
                IQueryable<SysConfig> items = repo.Where(c => c.Name == conf.Name);
                // Exactly one match keeps the stored Value and only refreshes metadata. Zero
                // matches or several matches fall to the else branch.
                if (items.Count() == 1)
                {
                    SysConfig item = items.First();

                    // Comparing first skips the update when the Comment text is unchanged.
                    // UpdateIncludeAsync writes only the Comment column, leaving Value as it was
                    // stored.
                    if (item.Comment != conf.Comment)
                    {
                        item.Comment = conf.Comment;
                        await repo.UpdateIncludeAsync(item, new[] { "Comment" });
                        save = true;
                    }

                    // UsePCM is reset to "False" on the loaded row, which is the text
                    // false.ToString() yields. A stored "True" is replaced; a stored "False"
                    // changes nothing and does not set save.
                    if (item.Name == "UsePCM" && item.Value != false.ToString())
                    {
                        item.Value = false.ToString();
                        save = true;
                    }
                }
                else
                {
                    // Duplicates are all deleted rather than merged, so the setting ends with a
                    // single row holding the default Value. With no match, nothing is deleted.
                    if (items.Count() > 1)
                        await repo.DeleteAsync(items);

                    // conf is a fresh instance built by GetConfigs, so inserting it shares no
                    // object with later reads of the same property.
                    await repo.InsertAsync(conf);
                    save = true;
                }
            }

            // One SaveNowAsync call after the loop flushes every queued update, delete and insert.
            if (save)
                await repo.SaveNowAsync();
        }

        /// <summary>
        /// List order sets the order in which settings are checked and inserted. The Index values
        /// inside each Comment are separate from this order. A setting left out of this list is
        /// never seeded.
        /// </summary>
        public static List<SysConfig> GetConfigs() => new()
        {
            PlayLinkSuccessVoice,
            ExamMode,
            SampleRate,
            PlayMode,
            UsePCM,
            MediaPath,
            MaxVolume,
            
            PriorityRealTimeCaptureToAll,
            PriorityRealTimeCaptureToGroup,
            PriorityRealTimeCaptureToSelectedTerm,

            PriorityRealTimePlaybackToAll,
            PriorityRealTimePlaybackToGroup,
            PriorityRealTimePlaybackToSelectedTerm,

            PriorityTimedPlaybackToAll,
            PriorityTimedPlaybackToGroup,
            PriorityTimedPlaybackToSelectedTerm,

            PriorityPlayOnDemandToAll,
            PriorityPlayOnDemandToGroup,
            PriorityPlayOnDemandToSelectedTerm,

        };

        /// <summary>
        /// A bool setting's Value is stored as its string form, "False" or "True" as bool.ToString
        /// produces, and the JSON default false matches it.
        /// </summary>
        public static SysConfig ExamMode => new()
        {
            Name = "ExamMode",
            Value = "False",
            Comment = 
@"{
    ""title"":{
        ""zh-CN"": ""考试模式"",
        ""en-US"": ""Exam Mode"",
    },
    ""Index"":0,
    ""default"": false,
    ""type"": ""bool"",
    ""admin"": true,
    ""super"": false,
    ""auto"": true,
}"
        };

        /// <summary>
        /// Same bool layout as ExamMode, but with admin set to false.
        /// </summary>
        public static SysConfig PlayLinkSuccessVoice => new()
        {
            Name = "PlayLinkSuccessVoice",
            Value = "False",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""播放连接成功语音"",
        ""en-US"": ""Play link success voice"",
    },
    ""Index"":1,
    ""default"": false,
    ""type"": ""bool"",
    ""admin"": false,
    ""super"": false,
    ""auto"": true,
}"
        };

        /// <summary>
        /// Value "48000" equals the JSON default and is one of the three strings in list.
        /// </summary>
        public static SysConfig SampleRate => new()
        {
            Name = "SampleRate",
            Value = "48000",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""默认采样率（实时采播、语音合成）"",
        ""en-US"": ""Sample rate (real time capture, speech synthesis)"",
    },            
    ""Index"":10,
    ""type"": ""list"",
    ""default"": ""48000"",
    ""list"": [""22050"",""44100"",""48000""],
    ""admin"": true,
    ""super"": false,
    ""auto"": true,
}"
        };

        /// <summary>
        /// List-type setting whose Value "InOrder" is the default and the first of the five names
        /// offered in list.
        /// </summary>
        public static SysConfig PlayMode => new()
        {
            Name = "PlayMode",
            Value = "InOrder",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""默认音乐切换模式"",
        ""en-US"": ""Music switch mode"",
    },
    ""Index"":11,
    ""type"": ""list"",
    ""default"": ""InOrder"",
    ""list"": [
        ""InOrder"",            
        ""Single"",            
        ""SingleCycle"",
        ""Cycle"",
        ""Ramdon"",
    ],
    ""admin"": false,
    ""super"": false,
    ""auto"": true,
}"
        };

        /// <summary>
        /// In the verbatim string each doubled quote becomes one quote, so the pattern text
        /// ^[c-zC-Z]:\\\\ decodes as JSON to the regex ^[c-zC-Z]:\\. That regex matches a drive
        /// letter c to z, a colon and one backslash. The default D:\\Swan\\IPCAS\\Media likewise
        /// decodes to the Value.
        /// </summary>
        public static SysConfig MediaPath => new()
        {
            Name = "MediaPath",
            Value = @"D:\Swan\IPCAS\Media",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""媒体文件路径"",
        ""en-US"": ""Media path"",
    },
    ""Index"":15,
    ""type"": ""string"",
    ""default"": ""D:\\Swan\\IPCAS\\Media"",
    ""admin"": true,
    ""super"": false,
    ""auto"": false,
    ""pattern"" :""^[c-zC-Z]:\\\\"",
}"
        };

        /// <summary>
        /// Value "200" lies inside the min 150 to max 255 range given in the metadata and is the
        /// same number as the JSON default.
        /// </summary>
        public static SysConfig MaxVolume => new()
        {
            Name = "MaxVolume",
            Value = @"200",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""最大音量"",
        ""en-US"": ""Max volume"",
    },
    ""Index"":16,
    ""default"": 200,
    ""type"": ""int"",
    ""min"": 150,
    ""max"": 255,
    ""admin"": true,
    ""super"": true,
    ""auto"": false,
}"
        };

        /// <summary>
        /// InitSysConfigSeed also resets this setting's stored Value to "False" whenever a single
        /// UsePCM row exists.
        /// </summary>
        public static SysConfig UsePCM => new()
        {
            Name = "UsePCM",
            Value = @"False",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""Mp3文件使用PCM推流"",
        ""en-US"": ""Mp3 files use PCM push stream"",
    },
    ""Index"":1,
    ""default"": false,
    ""type"": ""bool"",
    ""admin"": true,
    ""super"": true,
    ""auto"": true,
}"
        };

        /// <summary>
        /// All priority settings share type int, range 1 to 30 and group "priority". Their defaults
        /// come in blocks of three, each ordered all, group, selected term: real-time playback 1–3,
        /// timed playback 6–8, play on demand 11–13 and real-time capture 16–18.
        /// </summary>
        public static SysConfig PriorityRealTimePlaybackToAll => new()
        {
            Name = "PriorityRealTimePlaybackToAll",
            Value = "1",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：广播实时播放"",
        ""en-US"": ""Priority: Real time playback to all term"",
    },
    ""Index"":21,
    ""default"": 1,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        public static SysConfig PriorityRealTimePlaybackToGroup => new()
        {
            Name = "PriorityRealTimePlaybackToGroup",
            Value = "2",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：分区实时播放"",
        ""en-US"": ""Priority: Real time playback to group"",
    },
    ""Index"":22,
    ""default"": 2,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        public static SysConfig PriorityRealTimePlaybackToSelectedTerm => new()
        {
            Name = "PriorityRealTimePlaybackToSelectedTerm",
            Value = "3",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：指定终端实时播放"",
        ""en-US"": ""Priority: Real time playback to selected term"",  
    },      
    ""Index"":23,    
    ""default"": 3,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        /// <summary>
        /// The timed playback block starts at 6, leaving 4 and 5 unused between it and real-time
        /// playback.
        /// </summary>
        public static SysConfig PriorityTimedPlaybackToAll => new()
        {
            Name = "PriorityTimedPlaybackToAll",
            Value = "6",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：广播定时播放"",
        ""en-US"": ""Priority: Timed playback to all term"",
    },
    ""Index"":30,
    ""default"": 6,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false, 
    ""auto"": false,
}"
        };

        public static SysConfig PriorityTimedPlaybackToGroup => new()
        {
            Name = "PriorityTimedPlaybackToGroup",
            Value = "7",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：分区定时播放"",
        ""en-US"": ""Priority: Timed playback to group"",
    },
    ""Index"":31,
    ""default"": 7,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        public static SysConfig PriorityTimedPlaybackToSelectedTerm => new()
        {
            Name = "PriorityTimedPlaybackToSelectedTerm",
            Value = "8",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：指定终端定时播放"",
        ""en-US"": ""Priority: Timed playback to selected term"",
    },
    ""Index"":32,
    ""default"": 8,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        /// <summary>
        /// The on-demand block uses 11 to 13, and its Index values continue from 33 after the timed
        /// block's 30 to 32.
        /// </summary>
        public static SysConfig PriorityPlayOnDemandToAll => new()
        {
            Name = "PriorityPlayOnDemandToAll",
            Value = "11",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：广播点播播放"",
        ""en-US"": ""Priority: Play on demand to all term"",
    },
    ""Index"":33,
    ""default"": 11, 
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        public static SysConfig PriorityPlayOnDemandToGroup => new()
        {
            Name = "PriorityPlayOnDemandToGroup",
            Value = "12",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：分区点播播放"",
        ""en-US"": ""Priority: Play on demand to group"",
    },
    ""Index"":34,
    ""default"": 12,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        public static SysConfig PriorityPlayOnDemandToSelectedTerm => new()
        {
            Name = "PriorityPlayOnDemandToSelectedTerm",
            Value = "13",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：指定终端点播播放"",
        ""en-US"": ""Priority: Play on demand to selected term"",
    },
    ""Index"":35,
    ""default"": 13,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        /// <summary>
        /// The capture block, 16 to 18, comes first among the priorities in GetConfigs but carries
        /// the highest Index values, 36 to 38.
        /// </summary>
        public static SysConfig PriorityRealTimeCaptureToAll => new()
        {
            Name = "PriorityRealTimeCaptureToAll",
            Value = "16",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：广播实时采播"",
        ""en-US"": ""Priority: Real time capture to all term"",
    },
    ""Index"":36,
    ""default"": 16,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        public static SysConfig PriorityRealTimeCaptureToGroup => new()
        {
            Name = "PriorityRealTimeCaptureToGroup",
            Value = "17",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：分区实时采播"",
        ""en-US"": ""Priority: Real time capture to group"",
    },
    ""Index"":37,
    ""default"": 17,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };

        /// <summary>
        /// Last priority entry; its default 18 is the largest of all priority defaults and still
        /// within max 30.
        /// </summary>
        public static SysConfig PriorityRealTimeCaptureToSelectedTerm => new()
        {
            Name = "PriorityRealTimeCaptureToSelectedTerm",
            Value = "18",
            Comment =
@"{
    ""title"":{
        ""zh-CN"": ""优先级：指定终端实时采播"",
        ""en-US"": ""Priority: Real time capture to selected term"",
    },    
    ""Index"":38,
    ""default"": 18,
    ""type"": ""int"",
    ""min"": 1,
    ""max"": 30,
    ""group"": ""priority"",
    ""admin"": false,
    ""super"": false,
    ""auto"": false,
}"
        };
    }
}
