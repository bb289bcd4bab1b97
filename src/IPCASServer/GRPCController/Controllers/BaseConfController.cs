/*
 * Serves system settings over gRPC to callers that pass the Bearer scheme. Reads go through
 * IBaseConfService and are mapped with AutoMap into protobuf SysConfig messages. Saves are mapped
 * the other way, into SysConfig entities, and handed back to the same service.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Config;
using SysConfigEntity = Swan.IPCAS.Server.Database.Entitys.Conf.SysConfig;

namespace Swan.IPCAS.Server.GRPCController.Controllers;

/// <summary>
/// 系统设置gRPC服务
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
public class BaseConfController : BaseConfRpc.BaseConfRpcBase
{
    private readonly ILogger<BaseConfController> _logger;
    private readonly IBaseConfService baseConfService;

    public BaseConfController(ILogger<BaseConfController> logger, IBaseConfService baseConfService)
    {
        _logger = logger;
        this.baseConfService = baseConfService;
    }

    /// <summary>
    /// 获取所有系统设置项
    /// </summary>
    public override Task<SysConfigList> GetAllSysConfig(GetRequest request, ServerCallContext context)
    {
        var reply = new SysConfigList();
        // The service's full list is mapped and copied into the repeated Configs field in one
        // reply, with no filtering or paging.
        reply.Configs.AddRange(baseConfService.GetAllSysConfig().AutoMap<List<SysConfig>>());
        return Task.FromResult(reply);
    }

    /// <summary>
    /// 保存修改的设置项
    /// </summary>
    public override async Task<SuccessReply> SaveSysConfigs(SysConfigList request, ServerCallContext context)
    {
        try
        {
            await baseConfService.SaveSysConfigsAsync(request.Configs.AutoMap<SysConfigEntity[]>());
            return new SuccessReply { IsSuccess = true };
        }
        catch (Exception e)
        {
            // Any exception from mapping or saving is logged by its message only and turned into
            // IsSuccess = false, so the client gets a normal reply rather than an RpcException.
            _logger.LogError(e.Message);
            return new SuccessReply { IsSuccess = false };
        }
    }
}
