/*
 * Builds the initial SQLite schema. Tables with no foreign keys are created first, then the tables
 * whose keys point at them, and then seed rows and indexes follow. Every table gets an integer Id
 * key. Dates go into TEXT columns, while booleans and enums go into INTEGER, which is how the
 * SQLite provider stores them. Most delete rules cascade from users, terminals, groups, media and
 * tasks down to their link rows; the set-null and unconstrained references are noted where they
 * are declared.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Swan.IPCAS.Server.Database.Migrations
{
    /// <summary>
    /// v1.3.0 初始迁移：建表（与 Down 删除的表相同）并写入种子数据
    /// </summary>
    public partial class v130Init
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // alarm_log keeps TermId and GroupId as plain integers with no foreign key and stores
            // copies of TermName and GroupName, so its rows stay when the terminal or group is
            // deleted.
            migrationBuilder.CreateTable(
                name: "alarm_log",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Time = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TermId = table.Column<int>(type: "INTEGER", nullable: false),
                    TermName = table.Column<string>(type: "TEXT", nullable: true),
                    GroupName = table.Column<string>(type: "TEXT", nullable: true),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    AlarmType = table.Column<byte>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation used on every Id here makes SQLite never
                    // reuse the id of a deleted row; other providers ignore annotations with the
                    // Sqlite prefix.
                    table.PrimaryKey("PK_alarm_log", x => x.Id);
                });
            // command stores command_id, term_id and id_address as plain integers with no foreign
            // key, so removing a terminal does not remove rows that refer to it.
            migrationBuilder.CreateTable(
                name: "command",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    command_id = table.Column<int>(type: "INTEGER", nullable: false),
                    term_id = table.Column<int>(type: "INTEGER", nullable: false),
                    command_type = table.Column<int>(type: "INTEGER", nullable: false),
                    id_address = table.Column<int>(type: "INTEGER", nullable: false),
                    message = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    // message is declared with maxLength 100, but SQLite does not enforce declared
                    // TEXT lengths; the limit only matters to providers that map it to a sized
                    // column type.
                    table.PrimaryKey("PK_command", x => x.Id);
                });
            // configuration holds named settings with a free-text Data column, a Group label and
            // INTEGER Value and Default columns; both integers are NOT NULL, so every insert must
            // supply them.
            migrationBuilder.CreateTable(
                name: "configuration",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Data = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<int>(type: "INTEGER", nullable: false),
                    Default = table.Column<int>(type: "INTEGER", nullable: false),
                    Group = table.Column<string>(type: "TEXT", nullable: true),
                    Comment = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_configuration", x => x.Id);
                });
            // holiday stores each period as StartDate and EndDate DateTime values written as TEXT;
            // the schema does not check that EndDate comes after StartDate.
            migrationBuilder.CreateTable(
                name: "holiday",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // No index or foreign key is declared for holiday, so lookups by date scan the
                    // table.
                    table.PrimaryKey("PK_holiday", x => x.Id);
                });
            // log entries hold a DateTime, an integer LogType and free text, with no link to users
            // or terminals, so they stay when either is deleted.
            migrationBuilder.CreateTable(
                name: "log",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    DateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LogType = table.Column<int>(type: "INTEGER", nullable: false),
                    LogInfo = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_log", x => x.Id);
                });
            // media rows describe files in the library. size, time, create_time and edit_time are
            // TEXT, not numbers, and the upload service fills them with empty strings. MD5 allows
            // 256 characters and has no unique index, so the check for duplicate content happens
            // in code, where the upload looks up the hash before inserting.
            migrationBuilder.CreateTable(
                name: "media",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    media_name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    file_path = table.Column<string>(type: "TEXT", nullable: true),
                    type = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    artist = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    size = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    time = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    create_time = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    edit_time = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    MD5 = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Tag = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    IdCode = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_media", x => x.Id);
                });
            // media_lib is a named list container. UserId is nullable and has no foreign key, and
            // row 1 is seeded below as the default list with no owner.
            migrationBuilder.CreateTable(
                name: "media_lib",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Describe = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_media_lib", x => x.Id);
                });
            // time_option keeps days as an integer and its start and stop times and dates as
            // strings, while time_task below uses DateTime columns for its dates.
            migrationBuilder.CreateTable(
                name: "time_option",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    days = table.Column<int>(type: "INTEGER", nullable: false),
                    start_time = table.Column<string>(type: "TEXT", nullable: true),
                    stop_time = table.Column<string>(type: "TEXT", nullable: true),
                    start_date = table.Column<string>(type: "TEXT", nullable: true),
                    stop_date = table.Column<string>(type: "TEXT", nullable: true),
                    not_continue = table.Column<bool>(type: "INTEGER", nullable: false),
                    pass_holiday = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // time_option has no foreign keys and no table refers to it.
                    table.PrimaryKey("PK_time_option", x => x.Id);
                });
            // TriggerTask holds the settings read by the trigger runner. DelayTime, PowerOnTime,
            // StopTime and PowerOffTime are passed to Task.Delay as milliseconds, so 3000 means
            // three seconds, and StopTime 0 means no time limit. Freeze stops a task from
            // starting. OnlyControlPower keeps power on until the trigger closes, with no
            // playback. Ramdon selects random play order.
            migrationBuilder.CreateTable(
                name: "TriggerTask",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", nullable: true),
                    DelayTime = table.Column<int>(type: "INTEGER", nullable: false),
                    StopTime = table.Column<int>(type: "INTEGER", nullable: false),
                    PowerOnTime = table.Column<int>(type: "INTEGER", nullable: false),
                    PowerOffTime = table.Column<int>(type: "INTEGER", nullable: false),
                    Freeze = table.Column<bool>(type: "INTEGER", nullable: false),
                    Ramdon = table.Column<bool>(type: "INTEGER", nullable: false),
                    OnlyControlPower = table.Column<bool>(type: "INTEGER", nullable: false),
                    Alarm = table.Column<bool>(type: "INTEGER", nullable: false),
                    TargetType = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TriggerTask", x => x.Id);
                });
            // user is referenced by group, ring, time_task, login_token and user_term, all with
            // cascade deletes, so removing a user also removes their groups, rings, time tasks,
            // token row and terminal links.
            migrationBuilder.CreateTable(
                name: "user",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    account = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    password = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    UserType = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The user table must exist before group, login_token, ring, time_task and
                    // user_term, whose foreign keys point at it.
                    table.PrimaryKey("PK_user", x => x.Id);
                });
            // media_list links media rows to a media_lib with an Index for order; both keys
            // cascade, so deleting a media row or a list removes only the link rows.
            migrationBuilder.CreateTable(
                name: "media_list",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    MediaLibId = table.Column<int>(type: "INTEGER", nullable: false),
                    MediaId = table.Column<int>(type: "INTEGER", nullable: false),
                    Index = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_media_list", x => x.Id);
                    table.ForeignKey(name: "FK_media_list_media_MediaId", column: x => x.MediaId, principalTable: "media", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_media_list_media_lib_MediaLibId", column: x => x.MediaLibId, principalTable: "media_lib", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // trigger_task_media lists a trigger task's media, and the trigger runner plays them
            // in ascending Index.
            migrationBuilder.CreateTable(
                name: "trigger_task_media",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    MediaId = table.Column<int>(type: "INTEGER", nullable: false),
                    Index = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_trigger_task_media", x => x.Id);
                    // Deleting a TriggerTask or a media row cascades to these link rows, so a
                    // removed media file drops out of every trigger task that used it.
                    table.ForeignKey(name: "FK_trigger_task_media_TriggerTask_TaskId", column: x => x.TaskId, principalTable: "TriggerTask", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_trigger_task_media_media_MediaId", column: x => x.MediaId, principalTable: "media", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // group is created after user because of FK_group_user_UserId; channel, port, Volume
            // and Order are NOT NULL integers.
            migrationBuilder.CreateTable(
                name: "group",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", nullable: true),
                    channel = table.Column<int>(type: "INTEGER", nullable: false),
                    port = table.Column<int>(type: "INTEGER", nullable: false),
                    Volume = table.Column<int>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_group", x => x.Id);
                    // Cascade from user: deleting a user deletes that user's groups, which in turn
                    // removes their group_term, task_group and trigger_task_group rows and clears
                    // term.GroupId.
                    table.ForeignKey(name: "FK_group_user_UserId", column: x => x.UserId, principalTable: "user", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // login_token gets a unique index on UserId below, so each user has at most one token
            // row, and a second insert for the same user fails.
            migrationBuilder.CreateTable(
                name: "login_token",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Token = table.Column<string>(type: "TEXT", nullable: true),
                    Expiration = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsSuccess = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsTest = table.Column<bool>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_login_token", x => x.Id);
                    table.ForeignKey(name: "FK_login_token_user_UserId", column: x => x.UserId, principalTable: "user", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // ring rows belong to a user and are deleted with that user; time_task refers to rings
            // through a nullable RingId.
            migrationBuilder.CreateTable(
                name: "ring",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    ring_name = table.Column<string>(type: "TEXT", nullable: true),
                    active = table.Column<bool>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ring", x => x.Id);
                    table.ForeignKey(name: "FK_ring_user_UserId", column: x => x.UserId, principalTable: "user", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // term is the terminal table. The trigger controller matches a message's source id
            // against id_address rather than ip_address. GroupId is nullable, so a terminal need
            // not belong to a group.
            migrationBuilder.CreateTable(
                name: "term",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", nullable: true, comment: "终端名称"),
                    id_address = table.Column<int>(type: "INTEGER", nullable: false, comment: "自编id"),
                    ip_address = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true, comment: "ip地址"),
                    port = table.Column<int>(type: "INTEGER", nullable: false),
                    sn_code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true, comment: "全球唯一96bitSN码"),
                    term_role = table.Column<byte>(type: "INTEGER", nullable: false, comment: "终端角色"),
                    term_volume = table.Column<int>(type: "INTEGER", nullable: false, comment: "终端音量"),
                    online_time = table.Column<DateTime>(type: "TEXT", nullable: false, comment: "在线时间"),
                    speak_status = table.Column<int>(type: "INTEGER", nullable: false, comment: "会话状态"),
                    gain = table.Column<int>(type: "INTEGER", nullable: false, comment: "增益"),
                    call_priority = table.Column<int>(type: "INTEGER", nullable: false, comment: "缺省呼叫优先级"),
                    DeviceType = table.Column<int>(type: "INTEGER", nullable: false),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: true),
                    Version = table.Column<string>(type: "TEXT", nullable: true),
                    Fun = table.Column<byte>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_term", x => x.Id);
                    // SetNull rather than Cascade: deleting a group clears term.GroupId and keeps
                    // its terminals.
                    table.ForeignKey(name: "FK_term_group_GroupId", column: x => x.GroupId, principalTable: "group", principalColumn: "Id", onDelete: ReferentialAction.SetNull);
                });
            // trigger_task_group names its task column task_id while trigger_task_media uses
            // TaskId; code filters on the entity property, so only raw SQL needs to know the
            // column name.
            migrationBuilder.CreateTable(
                name: "trigger_task_group",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    task_id = table.Column<int>(type: "INTEGER", nullable: false),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_trigger_task_group", x => x.Id);
                    table.ForeignKey(name: "FK_trigger_task_group_TriggerTask_task_id", column: x => x.task_id, principalTable: "TriggerTask", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    // Deleting either the trigger task or the group removes these link rows.
                    table.ForeignKey(name: "FK_trigger_task_group_group_GroupId", column: x => x.GroupId, principalTable: "group", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // time_task stores a whole schedule in one row. RepeadWeekDays holds Day flags, for
            // example 31 for Monday to Friday (1+2+4+8+16). StartDate and StopDate are DateTime,
            // while StartTime is a string and StopTime a 64-bit integer. UserId cascades from
            // user.
            migrationBuilder.CreateTable(
                name: "time_task",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", nullable: true),
                    RingId = table.Column<int>(type: "INTEGER", nullable: true),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    Freeze = table.Column<bool>(type: "INTEGER", nullable: false),
                    Ramdon = table.Column<bool>(type: "INTEGER", nullable: false),
                    PowerOnTime = table.Column<int>(type: "INTEGER", nullable: false),
                    PowerOffTime = table.Column<int>(type: "INTEGER", nullable: false),
                    OnlyControlPower = table.Column<bool>(type: "INTEGER", nullable: false),
                    Volume = table.Column<int>(type: "INTEGER", nullable: false),
                    Alarm = table.Column<bool>(type: "INTEGER", nullable: false),
                    RepeadWeekDays = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StopDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartTime = table.Column<string>(type: "TEXT", nullable: true),
                    StopTime = table.Column<long>(type: "INTEGER", nullable: false),
                    TimeLimit = table.Column<bool>(type: "INTEGER", nullable: false),
                    NotContinue = table.Column<bool>(type: "INTEGER", nullable: false),
                    Repeat = table.Column<bool>(type: "INTEGER", nullable: false),
                    RepeatTimes = table.Column<int>(type: "INTEGER", nullable: false),
                    PassHoliday = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaskType = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetType = table.Column<int>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_time_task", x => x.Id);
                    // SetNull keeps a time task when its ring is deleted and leaves RingId NULL.
                    table.ForeignKey(name: "FK_time_task_ring_RingId", column: x => x.RingId, principalTable: "ring", principalColumn: "Id", onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(name: "FK_time_task_user_UserId", column: x => x.UserId, principalTable: "user", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // group_term is the many-to-many link between groups and terminals.
            migrationBuilder.CreateTable(
                name: "group_term",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    TermId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_group_term", x => x.Id);
                    table.ForeignKey(name: "FK_group_term_group_GroupId", column: x => x.GroupId, principalTable: "group", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    // Deleting either a group or a terminal removes only the matching link rows.
                    table.ForeignKey(name: "FK_group_term_term_TermId", column: x => x.TermId, principalTable: "term", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // intercom entries belong to a terminal through EncodeTermId, which cascades. TargetId
            // has no foreign key, so deleting the target does not remove its entries.
            migrationBuilder.CreateTable(
                name: "intercom",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    EncodeTermId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsTerm = table.Column<bool>(type: "INTEGER", nullable: false),
                    TargetId = table.Column<int>(type: "INTEGER", nullable: false),
                    Index = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_intercom", x => x.Id);
                    table.ForeignKey(name: "FK_intercom_term_EncodeTermId", column: x => x.EncodeTermId, principalTable: "term", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // term_channel matches the TermTrigger fields the trigger controllers use: ChannelId,
            // the Triggered state written on each report, and a nullable TaskId binding to a
            // trigger task.
            migrationBuilder.CreateTable(
                name: "term_channel",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    TermId = table.Column<int>(type: "INTEGER", nullable: false),
                    ChannelId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Triggered = table.Column<int>(type: "INTEGER", nullable: false),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_term_channel", x => x.Id);
                    // This foreign key declares no delete action, unlike the other task links, so
                    // TriggerTaskController clears TaskId on channels itself before it deletes a
                    // task.
                    table.ForeignKey(name: "FK_term_channel_TriggerTask_TaskId", column: x => x.TaskId, principalTable: "TriggerTask", principalColumn: "Id");
                    table.ForeignKey(name: "FK_term_channel_term_TermId", column: x => x.TermId, principalTable: "term", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // term_eq keeps a terminal's equalizer settings as integers. Name is read as an EQName
            // value and Frequency as a Frequency value, which is scene times four plus band, so
            // EQ3_2 is 2*4+1 = 9. BandWidth runs 0 to 2 for Narrow, Mid and Wide.
            migrationBuilder.CreateTable(
                name: "term_eq",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    TermId = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<int>(type: "INTEGER", nullable: false),
                    Frequency = table.Column<int>(type: "INTEGER", nullable: false),
                    BandWidth = table.Column<int>(type: "INTEGER", nullable: false),
                    Current = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_term_eq", x => x.Id);
                    // Each terminal's EQ rows are removed with the terminal.
                    table.ForeignKey(name: "FK_term_eq_term_TermId", column: x => x.TermId, principalTable: "term", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // trigger_task_term links trigger tasks to terminals; both keys cascade, so a removed
            // terminal drops out of every trigger task that targeted it.
            migrationBuilder.CreateTable(
                name: "trigger_task_term",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    task_id = table.Column<int>(type: "INTEGER", nullable: false),
                    TermId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_trigger_task_term", x => x.Id);
                    table.ForeignKey(name: "FK_trigger_task_term_TriggerTask_task_id", column: x => x.task_id, principalTable: "TriggerTask", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_trigger_task_term_term_TermId", column: x => x.TermId, principalTable: "term", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // user_term links users to terminals, and deleting either side removes the link rows.
            migrationBuilder.CreateTable(
                name: "user_term",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    TermId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_term", x => x.Id);
                    table.ForeignKey(name: "FK_user_term_term_TermId", column: x => x.TermId, principalTable: "term", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_user_term_user_UserId", column: x => x.UserId, principalTable: "user", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // task_config repeats the playback settings of time_task (priority, power times,
            // volume and flags) as rows attached to a time task. Its TaskId index below is not
            // unique, so the schema allows several rows per task.
            migrationBuilder.CreateTable(
                name: "task_config",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    Freeze = table.Column<bool>(type: "INTEGER", nullable: false),
                    Ramdon = table.Column<bool>(type: "INTEGER", nullable: false),
                    PowerOnTime = table.Column<int>(type: "INTEGER", nullable: false),
                    PowerOffTime = table.Column<int>(type: "INTEGER", nullable: false),
                    OnlyControlPower = table.Column<bool>(type: "INTEGER", nullable: false),
                    Volume = table.Column<int>(type: "INTEGER", nullable: false),
                    Alarm = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_config", x => x.Id);
                    table.ForeignKey(name: "FK_task_config_time_task_TaskId", column: x => x.TaskId, principalTable: "time_task", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // task_group and task_term name the task column task_id, while task_media and
            // task_config use TaskId; every one of these keys points at time_task.Id with cascade.
            migrationBuilder.CreateTable(
                name: "task_group",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    task_id = table.Column<int>(type: "INTEGER", nullable: false),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_group", x => x.Id);
                    table.ForeignKey(name: "FK_task_group_group_GroupId", column: x => x.GroupId, principalTable: "group", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_task_group_time_task_task_id", column: x => x.task_id, principalTable: "time_task", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // task_media orders a time task's media by Index, and deleting a media row cascades
            // here as it does for trigger_task_media and media_list.
            migrationBuilder.CreateTable(
                name: "task_media",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    MediaId = table.Column<int>(type: "INTEGER", nullable: false),
                    Index = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_media", x => x.Id);
                    table.ForeignKey(name: "FK_task_media_media_MediaId", column: x => x.MediaId, principalTable: "media", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_task_media_time_task_TaskId", column: x => x.TaskId, principalTable: "time_task", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            migrationBuilder.CreateTable(
                name: "task_term",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    task_id = table.Column<int>(type: "INTEGER", nullable: false),
                    TermId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_term", x => x.Id);
                    table.ForeignKey(name: "FK_task_term_term_TermId", column: x => x.TermId, principalTable: "term", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_task_term_time_task_task_id", column: x => x.task_id, principalTable: "time_task", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // task_time_setting repeats time_task's schedule fields (week-day flags, dates, times,
            // repeat and holiday options) in rows per task, again with a non-unique TaskId index.
            migrationBuilder.CreateTable(
                name: "task_time_setting",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    RepeadWeekDays = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StopDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartTime = table.Column<string>(type: "TEXT", nullable: true),
                    StopTime = table.Column<long>(type: "INTEGER", nullable: false),
                    TimeLimit = table.Column<bool>(type: "INTEGER", nullable: false),
                    NotContinue = table.Column<bool>(type: "INTEGER", nullable: false),
                    Repeat = table.Column<bool>(type: "INTEGER", nullable: false),
                    RepeatTimes = table.Column<int>(type: "INTEGER", nullable: false),
                    PassHoliday = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_time_setting", x => x.Id);
                    // Deleting the time task removes its schedule rows.
                    table.ForeignKey(name: "FK_task_time_setting_time_task_TaskId", column: x => x.TaskId, principalTable: "time_task", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            // Seeds media_lib row 1 with Path and UserId null. The Id is given explicitly and
            // SQLite's AUTOINCREMENT sequence moves past it, so later lists start at 2.
            migrationBuilder.InsertData(
                table: "media_lib",
                columns: new[] { "Id", "Describe", "Name", "Path", "UserId" },
                columnTypes: new[] { "INTEGER", "TEXT", "TEXT", "TEXT", "INTEGER" },
                values: new object[] { 1, "默认列表", "默认列表", null, null });
            // Seeds users 1 and 2 with UserType 0 and 1, the Admin and SuperAdmin values of the
            // UserType enum; users added later get ids from 3 upward.
            migrationBuilder.InsertData(
                table: "user",
                columns: new[] { "Id", "account", "name", "password", "UserType" },
                columnTypes: new[] { "INTEGER", "TEXT", "TEXT", "TEXT", "INTEGER" },
                values: new object[,]
                {
                    { 1, "admin", "admin", "YWRtaW4=", 0 },
                    { 2, "sadmin", "sadmin", "YWRtaW4=", 1 }
                });
            // Each foreign key column gets its own index, so joins and cascade deletes on the
            // child side need not scan whole tables.
            migrationBuilder.CreateIndex(name: "IX_group_UserId", table: "group", column: "UserId");
            migrationBuilder.CreateIndex(name: "IX_group_term_GroupId", table: "group_term", column: "GroupId");
            migrationBuilder.CreateIndex(name: "IX_group_term_TermId", table: "group_term", column: "TermId");
            migrationBuilder.CreateIndex(name: "IX_intercom_EncodeTermId", table: "intercom", column: "EncodeTermId");
            // The only unique index in the schema: one login_token row per UserId.
            migrationBuilder.CreateIndex(name: "IX_login_token_UserId", table: "login_token", column: "UserId", unique: true);
            migrationBuilder.CreateIndex(name: "IX_media_list_MediaId", table: "media_list", column: "MediaId");
            migrationBuilder.CreateIndex(name: "IX_media_list_MediaLibId", table: "media_list", column: "MediaLibId");
            migrationBuilder.CreateIndex(name: "IX_ring_UserId", table: "ring", column: "UserId");
            migrationBuilder.CreateIndex(name: "IX_task_config_TaskId", table: "task_config", column: "TaskId");
            migrationBuilder.CreateIndex(name: "IX_task_group_GroupId", table: "task_group", column: "GroupId");
            migrationBuilder.CreateIndex(name: "IX_task_group_task_id", table: "task_group", column: "task_id");
            migrationBuilder.CreateIndex(name: "IX_task_media_MediaId", table: "task_media", column: "MediaId");
            migrationBuilder.CreateIndex(name: "IX_task_media_TaskId", table: "task_media", column: "TaskId");
            migrationBuilder.CreateIndex(name: "IX_task_term_task_id", table: "task_term", column: "task_id");
            migrationBuilder.CreateIndex(name: "IX_task_term_TermId", table: "task_term", column: "TermId");
            migrationBuilder.CreateIndex(name: "IX_task_time_setting_TaskId", table: "task_time_setting", column: "TaskId");
            migrationBuilder.CreateIndex(name: "IX_term_GroupId", table: "term", column: "GroupId");
            // The TaskId index on term_channel serves the lookup of channels bound to a trigger
            // task when that task is deleted.
            migrationBuilder.CreateIndex(name: "IX_term_channel_TaskId", table: "term_channel", column: "TaskId");
            migrationBuilder.CreateIndex(name: "IX_term_channel_TermId", table: "term_channel", column: "TermId");
            migrationBuilder.CreateIndex(name: "IX_term_eq_TermId", table: "term_eq", column: "TermId");
            migrationBuilder.CreateIndex(name: "IX_time_task_RingId", table: "time_task", column: "RingId");
            migrationBuilder.CreateIndex(name: "IX_time_task_UserId", table: "time_task", column: "UserId");
            migrationBuilder.CreateIndex(name: "IX_trigger_task_group_GroupId", table: "trigger_task_group", column: "GroupId");
            migrationBuilder.CreateIndex(name: "IX_trigger_task_group_task_id", table: "trigger_task_group", column: "task_id");
            migrationBuilder.CreateIndex(name: "IX_trigger_task_media_MediaId", table: "trigger_task_media", column: "MediaId");
            migrationBuilder.CreateIndex(name: "IX_trigger_task_media_TaskId", table: "trigger_task_media", column: "TaskId");
            migrationBuilder.CreateIndex(name: "IX_trigger_task_term_task_id", table: "trigger_task_term", column: "task_id");
            migrationBuilder.CreateIndex(name: "IX_trigger_task_term_TermId", table: "trigger_task_term", column: "TermId");
            migrationBuilder.CreateIndex(name: "IX_user_term_TermId", table: "user_term", column: "TermId");
            migrationBuilder.CreateIndex(name: "IX_user_term_UserId", table: "user_term", column: "UserId");
        }
    }
}
