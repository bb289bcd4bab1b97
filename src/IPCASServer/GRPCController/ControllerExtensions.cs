/*
 * Registers the server's gRPC services on the endpoint route builder so that requests reach them.
 * The server calls CustomMapControllers once at startup. Each service is routed by its gRPC
 * service name, so the order of these calls does not change which controller handles a request.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Swan.IPACS.Server.GRPCController.Controllers;
using Swan.IPCAS.Server.GRPCController.Controllers;

namespace Swan.IPCAS.Server.GRPCController;

public static class ControllerExtensions
{
    /// <summary>
    ///     控制器映射  
    /// </summary>
    public static void CustomMapControllers(this IEndpointRouteBuilder endpoints)
    {
        // To expose a new gRPC controller, add a MapGrpcService call for it here.
        endpoints.MapGrpcService<GroupController>();
        endpoints.MapGrpcService<MediaController>();
        endpoints.MapGrpcService<RealTimeController>();
        endpoints.MapGrpcService<RingController>();
        endpoints.MapGrpcService<UserController>();
        endpoints.MapGrpcService<TermController>();
        endpoints.MapGrpcService<FileServiceController>();
        endpoints.MapGrpcService<TriggerTaskController>();
        endpoints.MapGrpcService<BaseConfController>();
        endpoints.MapGrpcService<CommandController>();
    }
}
