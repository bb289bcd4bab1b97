/*
 * Lets authenticated gRPC clients list the commands held by ICommandMessageService and delete one
 * by its id. Both calls go straight to the service, and listed commands are mapped to protobuf
 * CommandInfo with AutoMap.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Command;

namespace Swan.IPCAS.Server.GRPCController.Controllers;

/// <summary>
/// 待发送终端命令gRPC服务
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
public class CommandController : CommandRpc.CommandRpcBase
{
    private readonly ILogger<CommandController> _logger;
    private readonly ICommandMessageService commandMessageService;

    public CommandController(ILogger<CommandController> logger, ICommandMessageService commandMessageService)
    {
        _logger = logger;
        this.commandMessageService = commandMessageService;
    }

    /// <summary>
    /// 获取所有未完成的命令
    /// </summary>
    public override Task<CommandInfoList> GetAllCommand(GetRequest request, ServerCallContext context)
    {
        var reply = new CommandInfoList();
        reply.Commands.AddRange(commandMessageService.GetAllCommand().AutoMap<List<CommandInfo>>());
        return Task.FromResult(reply);
    }

    /// <summary>
    /// 删除命令
    /// </summary>
    public override async Task<SuccessReply> DeleteCommand(DeleteByIdRequest request, ServerCallContext context)
    {
        // There is no try/catch here, so a failure in DelByCmdId reaches the client as a gRPC
        // error; when the method returns, the reply is always IsSuccess = true.
        await commandMessageService.DelByCmdId(request.Id);
        _logger.LogDebug($"删除命令{request.Id}");
        return new SuccessReply { IsSuccess = true };
    }
}
