using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Account
{
    /// <summary>
    /// A user has at most one token row: User.Configure makes this one-to-one on UserId, which EF
    /// backs with a unique index. RefreshToken is NotMapped, so it is never stored.
    /// </summary>
    [Table("login_token")]
    public class LoginToken : EntityBase
    {
        /// <summary>
        /// Token
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// 刷新token
        /// </summary>
        [NotMapped]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Token过期时间
        /// </summary>
        public DateTime Expiration { get; set; }

        /// <summary>
        /// 是否登录成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 临时用户
        /// </summary>
        public bool IsTest { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// 用户信息
        /// </summary>
        [ForeignKey(nameof(UserId))]
        public User User { get; set; }
    }
}
