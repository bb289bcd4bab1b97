using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Swan.IPCAS.Server.Database.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Swan.IPCAS.Server.Database.DbContexts;

    [DbContext(typeof(DefaultDbContext))]
    [Migration("20230220062615_v1.3.0Init")]
    public partial class v130Init : Migration
    {
    }
}
