/*
 * Rolls back the v1.3.0 initial schema by dropping twenty-nine tables, one call per table, in the
 * order written. Entity Framework Core runs Down when the database is migrated back past this
 * migration. The DbContext and Migration attributes tie this class to DefaultDbContext and to the
 * migration id that EF Core records as applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Swan.IPCAS.Server.Database.DbContexts;

#nullable disable

namespace Swan.IPCAS.Server.Database.Migrations;

/// <inheritdoc />
[DbContext(typeof(DefaultDbContext))]
[Migration("20230220062615_v1.3.0Init")]
public partial class v130Init : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each DropTable removes the table with its rows, so rolling back discards their data for
        // good.
        migrationBuilder.DropTable(
            name: "alarm_log");

        migrationBuilder.DropTable(
            name: "command");

        migrationBuilder.DropTable(
            name: "configuration");

        migrationBuilder.DropTable(
            name: "group_term");

        migrationBuilder.DropTable(
            name: "holiday");

        migrationBuilder.DropTable(
            name: "intercom");

        migrationBuilder.DropTable(
            name: "log");

        migrationBuilder.DropTable(
            name: "login_token");

        migrationBuilder.DropTable(
            name: "media_list");

        migrationBuilder.DropTable(
            name: "task_config");

        migrationBuilder.DropTable(
            name: "task_group");

        migrationBuilder.DropTable(
            name: "task_media");

        migrationBuilder.DropTable(
            name: "task_term");

        migrationBuilder.DropTable(
            name: "task_time_setting");

        migrationBuilder.DropTable(
            name: "term_channel");

        migrationBuilder.DropTable(
            name: "term_eq");

        migrationBuilder.DropTable(
            name: "time_option");

        migrationBuilder.DropTable(
            name: "trigger_task_group");

        migrationBuilder.DropTable(
            name: "trigger_task_media");

        migrationBuilder.DropTable(
            name: "trigger_task_term");

        migrationBuilder.DropTable(
            name: "user_term");

        // From here on come tables whose names match those in the earlier drops, such as term,
        // group and user. If an earlier table holds a foreign key to one of them, dropping it
        // sooner would fail on databases that enforce the constraint.
        migrationBuilder.DropTable(
            name: "media_lib");

        migrationBuilder.DropTable(
            name: "time_task");

        migrationBuilder.DropTable(
            name: "media");

        migrationBuilder.DropTable(
            name: "TriggerTask");

        migrationBuilder.DropTable(
            name: "term");

        migrationBuilder.DropTable(
            name: "ring");

        migrationBuilder.DropTable(
            name: "group");

        // The user table is dropped last, after every table listed above.
        migrationBuilder.DropTable(
            name: "user");
    }
}
