/*
 * Maps users to the user table and wires every user-owned relation in one Configure method: terms
 * through UserTerm link rows, groups, timed tasks, rings and a single login token. Because User
 * implements IEntityTypeBuilder, Furion calls Configure while it builds the model, so these
 * relations and the two seeded accounts become part of migrations. UserTerm is the many-to-many
 * bridge, holding one user id and one term id per row.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Account
{
    /// <summary>
    /// The MaxLength attributes cap Account, Password and Name at 100 characters each.
    /// </summary>
    [Table("user")]
    public class User : EntityBase, IEntityTypeBuilder<User>
    {
        /// <summary>
        /// 账号
        /// </summary>
        [Column("account")]
        [MaxLength(100)]
        public string Account { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        [Column("password")]
        [MaxLength(100)]
        public string Password { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        [Column("name")]
        [MaxLength(100)]
        public string Name { get; set; }

        /// <summary>
        /// 用户类型
        /// </summary>
        public UserType UserType { get; set; }

        /// <summary>
        /// 登录Token信息
        /// </summary>
        public LoginToken Token { get; set; }

        /// <summary>
        /// 终端成员
        /// </summary>
        public List<UserTerm> Terms { get; set; }

        /// <summary>
        /// 分组
        /// </summary>
        public List<Group> Groups { get; set; }

        /// <summary>
        /// 定时任务
        /// </summary>
        public List<TimeTask> TimeTasks { get; set; }

        /// <summary>
        /// 闹铃
        /// </summary>
        public List<Ring> Rings { get; set; }

        /// <summary>
        /// Relations are declared from the User side only. The Terms, TimeTasks, Rings and Groups
        /// foreign keys all point at UserId on the child rows, and LoginToken.UserId makes the
        /// token a one-to-one dependent.
        /// </summary>
        public void Configure(EntityTypeBuilder<User> entityBuilder, DbContext dbContext, Type dbContextLocator)
        {
            // HasData needs explicit keys to track seed rows across migrations, so the seeds use
            // fixed Ids 1 and 2, one Admin and one SuperAdmin. The Password literal is inserted
            // exactly as written.
            entityBuilder
                .HasData(
                    new User { Id = 1, Account = "admin", Name = "admin", Password = "YWRtaW4=", UserType = UserType.Admin },
                    new User { Id = 2, Account = "sadmin", Name = "sadmin", Password = "YWRtaW4=", UserType = UserType.SuperAdmin }
                );

            // 终端
            entityBuilder.HasMany(u => u.Terms).WithOne(ut => ut.User).HasForeignKey(ut => ut.UserId);
            // 定时任务
            entityBuilder.HasMany(u => u.TimeTasks).WithOne(ut => ut.User).HasForeignKey(ut => ut.UserId);
            // 闹铃
            entityBuilder.HasMany(u => u.Rings).WithOne(ur => ur.User).HasForeignKey(ur => ur.UserId);
            // 群组
            entityBuilder.HasMany(u => u.Groups).WithOne(g => g.User).HasForeignKey(g => g.UserId);

            // 登录Token
            entityBuilder.HasOne(u => u.Token).WithOne(t => t.User).HasForeignKey<LoginToken>(t => t.UserId);
        }
    }

    /// <summary>
    /// 用户终端管理
    /// </summary>
    [Table("user_term")]
    public class UserTerm : EntityBase
    {
        /// <summary>
        /// 用户
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// 用户信息
        /// </summary>
        [ForeignKey(nameof(UserId))]
        public User User { get; set; }

        /// <summary>
        /// 终端
        /// </summary>
        public int TermId { get; set; }

        /// <summary>
        /// 终端信息
        /// </summary>
        [ForeignKey(nameof(TermId))]
        public Entitys.Terms.Term Term { get; set; }
    }
}
