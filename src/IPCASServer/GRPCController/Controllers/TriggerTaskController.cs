/*
 * Provides gRPC create, read, update and delete for trigger tasks, and binds tasks to terminal
 * trigger channels (TermTrigger rows). A task owns three child lists, media, terms and groups, and
 * these are never edited in place. ToEntity zeroes their ids so they are saved as new rows, and
 * DeleteChildren removes the old rows before an update or delete. The task and trigger
 * repositories are resolved once in the constructor. The child repositories are resolved on each
 * call from the same IServiceProvider.
 */
using Furion.DatabaseAccessor;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.ActionTasks;
using Swan.IPCAS.Server.Services.AutoMapper;
using TriggerTaskGroup = Swan.IPCAS.Server.Database.Entitys.ActionTasks.TriggerTaskGroup;
using TriggerTaskMedia = Swan.IPCAS.Server.Database.Entitys.ActionTasks.TriggerTaskMedia;
using TriggerTaskTerm = Swan.IPCAS.Server.Database.Entitys.ActionTasks.TriggerTaskTerm;

namespace Swan.IPCAS.Server.GRPCController.Controllers;

/// <summary>
/// 触发任务gRPC服务
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
public class TriggerTaskController : TriggerTaskRpc.TriggerTaskRpcBase
{
    private readonly ILogger<TriggerTaskController> _logger;
    private readonly IServiceProvider serviceProvider;
    private readonly IRepository<TriggerTask> taskRepository;
    private readonly IRepository<TermTrigger> triggerRepository;

    public TriggerTaskController(ILogger<TriggerTaskController> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        this.serviceProvider = serviceProvider;
        // Both repositories come from the injected IServiceProvider rather than from constructor
        // parameters; DeleteChildren resolves its three repositories from the same provider.
        taskRepository = serviceProvider.GetRequiredService<IRepository<TriggerTask>>();
        triggerRepository = serviceProvider.GetRequiredService<IRepository<TermTrigger>>();
    }

    /// <summary>
    /// 获取所有触发任务
    /// </summary>
    public override Task<TriggerTaskList> GetTriggerTasks(GetRequest request, ServerCallContext context)
    {
        // AsNoTracking with the three Includes loads each task with its media, group and term rows
        // so AutoMap can fill the nested lists; the entities are only read and mapped.
        var tasks = taskRepository.Entities.AsNoTracking()
            .Include(t => t.TaskMedias).Include(t => t.TaskGroups).Include(t => t.TaskTerms).ToList();
        var reply = new TriggerTaskList();
        reply.Tasks.AddRange(tasks.AutoMap<List<TriggerTaskInfo>>());
        return Task.FromResult(reply);
    }

    /// <summary>
    /// 添加触发任务，返回保存后的任务（含Id）
    /// </summary>
    public override async Task<TriggerTaskInfo> SaveTriggerTask(TriggerTaskInfo request, ServerCallContext context)
    {
        var task = ToEntity(request);
        // InsertNowAsync saves at once, so entry.Entity carries the database-generated Id; the
        // child rows, all with Id 0 from ToEntity, are added together with the task.
        var entry = await taskRepository.InsertNowAsync(task);
        _logger.LogDebug($"添加触发任务{entry.Entity.Name}");
        return entry.Entity.AutoMap<TriggerTaskInfo>();
    }

    /// <summary>
    /// 修改触发任务：先删除原有的终端、群组、音频，再保存
    /// </summary>
    public override async Task<SuccessReply> UpdateTriggerTask(TriggerTaskInfo request, ServerCallContext context)
    {
        try
        {
            var task = ToEntity(request);
            // The old children must go first: the request's children arrive with Id 0, so the
            // update adds them as new rows, and without this delete the task would hold both the
            // old and the new lists.
            await DeleteChildren(task.Id);
            await taskRepository.UpdateNowAsync(task);
            return new SuccessReply { IsSuccess = true };
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
            return new SuccessReply { IsSuccess = false };
        }
    }

    /// <summary>
    /// 删除触发任务，并解除通道与它的关联
    /// </summary>
    public override async Task<SuccessReply> DeleteTriggerTask(DeleteByIdRequest request, ServerCallContext context)
    {
        try
        {
            // The task's own child rows are removed before channels are unbound and before the
            // task row itself is deleted.
            await DeleteChildren(request.Id);
            foreach (var trigger in triggerRepository.Where(t => t.TaskId == request.Id).ToList())
            {
                trigger.TaskId = null;
                // Only the TaskId column is written, so other channel fields such as Triggered
                // keep their stored values.
                await triggerRepository.UpdateIncludeAsync(trigger, new[] { nameof(TermTrigger.TaskId) });
            }
            await taskRepository.DeleteNowAsync(request.Id);
            return new SuccessReply { IsSuccess = true };
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
            return new SuccessReply { IsSuccess = false };
        }
    }

    /// <summary>
    /// 获取所有终端的触发通道
    /// </summary>
    public override Task<TermTriggerList> GetTermTriggers(GetRequest request, ServerCallContext context)
    {
        var triggers = triggerRepository.Entities.AsNoTracking().ToList();
        var reply = new TermTriggerList();
        reply.Triggers.AddRange(triggers.AutoMap<List<TermTriggerInfo>>());
        return Task.FromResult(reply);
    }

    /// <summary>
    /// 为触发通道指定任务（TaskId为0时取消）
    /// </summary>
    public override async Task<SuccessReply> SetTermTriggerTask(TermTriggerTaskRequest request, ServerCallContext context)
    {
        var trigger = triggerRepository.FirstOrDefault(t => t.Id == request.TriggerId);
        // An unknown TriggerId gives IsSuccess = false instead of throwing.
        if (trigger == null)
            return new SuccessReply { IsSuccess = false };
        // TaskId 0 is the proto3 default and is stored as null, which means no task; for example
        // TaskId = 5 binds task 5 and TaskId = 0 unbinds the channel.
        trigger.TaskId = request.TaskId == 0 ? null : request.TaskId;
        await triggerRepository.UpdateIncludeNowAsync(trigger, new[] { nameof(TermTrigger.TaskId) });
        return new SuccessReply { IsSuccess = true };
    }

    /// <summary>
    /// 转为实体；终端、群组、音频作为新记录保存
    /// </summary>
    private static TriggerTask ToEntity(TriggerTaskInfo info)
    {
        // The task keeps its own Id (0 for a new task, the existing Id for an update), but every
        // child gets Id 0 and the task's Id, so children are always saved as new rows.
        var task = info.AutoMap<TriggerTask>();
        task.TaskMedias?.ForEach(m => { m.Id = 0; m.TaskId = task.Id; });
        task.TaskTerms?.ForEach(t => { t.Id = 0; t.TaskId = task.Id; });
        task.TaskGroups?.ForEach(g => { g.Id = 0; g.TaskId = task.Id; });
        return task;
    }

    /// <summary>
    /// Deletes all media, term and group rows whose TaskId matches. Each query is materialised with
    /// ToArray before the delete, and an id with no children passes empty arrays.
    /// </summary>
    private async Task DeleteChildren(int taskId)
    {
        var medias = serviceProvider.GetRequiredService<IRepository<TriggerTaskMedia>>();
        var terms = serviceProvider.GetRequiredService<IRepository<TriggerTaskTerm>>();
        var groups = serviceProvider.GetRequiredService<IRepository<TriggerTaskGroup>>();
        await medias.DeleteAsync(medias.Where(m => m.TaskId == taskId).ToArray());
        await terms.DeleteAsync(terms.Where(t => t.TaskId == taskId).ToArray());
        await groups.DeleteAsync(groups.Where(g => g.TaskId == taskId).ToArray());
    }
}
