/*
 * Starts the server: the top-level statement builds the host through IPCASServerHost.Build and
 * runs it until shutdown. Build takes configuration from the executable's directory and lets a
 * caller add more sources. It then registers the database, command, gRPC, networking and JWT
 * services and sets up authentication and authorization ahead of the mapped controllers.
 */
using Dongle;

using Furion;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;

using Swan.IPCAS.Command.Controller;
using Swan.IPCAS.Server.Core.Service;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Extensions;
using Swan.IPCAS.Server.GRPCController;
using Swan.IPCAS.Server.Services;
using Swan.IPCAS.Server.Services.Account;
using Swan.IPCAS.Server.Services.Account.Impl;
using Swan.IPCAS.Server.Services.Network;

using System.Text;

Swan.IPCAS.Server.IPCASServerHost.Build(args).Run();

namespace Swan.IPCAS.Server
{
    /// <summary>
    /// 服务器主机（Program 与测试共用）
    /// </summary>
    public static class IPCASServerHost
    {
        /// <summary>
        /// 创建主机：设置来自 appsettings.json，extra 可追加设置（如测试用的回环端口）
        /// </summary>
        public static WebApplication Build(string[] args, Action<IConfigurationBuilder>? extra = null)
        {
            //始终为生产环境：开发环境会向 255.255.255.255 发送
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory,
                EnvironmentName = Environments.Production,
            });
            // extra runs before any setting is read, so sources it adds, for example a GrpcPort
            // override, take effect in the Kestrel and JWT setup below.
            extra?.Invoke(builder.Configuration);
            IConfiguration config = builder.Configuration;
            // Kestrel listens on every interface at GrpcPort with HTTP/2 only, which gRPC needs; a
            // missing GrpcPort reads as 0.
            builder.WebHost.ConfigureKestrel(o => o.ListenAnyIP(config.GetValue<int>("GrpcPort"), l => l.Protocols = HttpProtocols.Http2));

            var services = builder.Services;
            services.InitDataBase();
            new Startup().ConfigureServices(services);
            services.AddCommandService();
            services.AddGrpc();
            services.AddMemoryCache();
            services.AddHttpContextAccessor();
            services.AddSingleton<ConfigurantionHandler>();
            services.AddSingleton<ConnectionPool>();
            services.AddSingleton<ISocketService, UdpService>();
            services.AddSingleton<IDongleService, DongleService>();
            services.AddScoped<ITokenService, TokenService>();
            // Tokens are checked against Jwt:Issuer, Jwt:Audience and a symmetric key built from
            // the UTF-8 bytes of Jwt:Key. A missing Jwt:Key makes GetBytes throw when this options
            // lambda runs.
            services.AddAuthentication("Bearer").AddJwtBearer("Bearer", o => o.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = config["Jwt:Issuer"],
                ValidAudience = config["Jwt:Audience"],
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["Jwt:Key"]!)),
            });
            services.AddAuthorization();

            var app = builder.Build();
            App.RootServices = app.Services;
            // UseAuthentication must come before UseAuthorization so the Bearer identity is set
            // when the [Authorize] attributes on the controllers are checked.
            app.UseAuthentication();
            app.UseAuthorization();
            app.CustomMapControllers();
            return app;
        }
    }
}
