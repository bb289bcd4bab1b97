/*
 * Adds three SQLite tables: SysConfig for name and value rows, text_task for text-to-speech jobs,
 * and text_media, which links a text task to a row of the media table. Up creates text_task before
 * text_media because text_media has foreign keys into it, and both keys cascade on delete. Up can
 * only run where a media table with an Id column already exists, since text_media references it.
 * Down drops the link table before text_task, which reverses that dependency.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Swan.IPCAS.Server.Database.DbContexts;

#nullable disable

namespace Swan.IPCAS.Server.Database.Migrations
{
    /// <summary>
    /// v1.5.6：v1.3.0 之后加入模型的表（系统设置、文本转语音任务）
    /// </summary>
    [DbContext(typeof(DefaultDbContext))]
    [Migration("20230526000000_v1.5.6")]
    public class v156 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row holds one setting as free text: a name, a value and a comment, all
            // nullable.
            migrationBuilder.CreateTable(
                name: "SysConfig",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Comment = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SysConfig", x => x.Id);
                });
            // Rate and SampleRate are non-nullable integers, while the text, voice and output path
            // may be null.
            migrationBuilder.CreateTable(
                name: "text_task",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Text = table.Column<string>(type: "TEXT", nullable: true),
                    Rate = table.Column<int>(type: "INTEGER", nullable: false),
                    Voice = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    SampleRate = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_text_task", x => x.Id);
                });
            // Link table between media rows and text tasks.
            migrationBuilder.CreateTable(
                name: "text_media",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    MediaId = table.Column<int>(type: "INTEGER", nullable: false),
                    TextTaskId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_text_media", x => x.Id);
                    // Deleting a media row also deletes its link rows.
                    table.ForeignKey(name: "FK_text_media_media_MediaId", column: x => x.MediaId, principalTable: "media", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    // Deleting a text task also deletes its link row.
                    table.ForeignKey(name: "FK_text_media_text_task_TextTaskId", column: x => x.TextTaskId, principalTable: "text_task", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });
            migrationBuilder.CreateIndex(name: "IX_text_media_MediaId", table: "text_media", column: "MediaId");
            // The unique index lets a text task appear in at most one link row, while one media
            // row may be linked from several tasks.
            migrationBuilder.CreateIndex(name: "IX_text_media_TextTaskId", table: "text_media", column: "TextTaskId", unique: true);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // text_media is dropped before text_task so no table is left pointing at a dropped
            // one.
            migrationBuilder.DropTable(name: "SysConfig");
            migrationBuilder.DropTable(name: "text_media");
            migrationBuilder.DropTable(name: "text_task");
        }
    }
}
