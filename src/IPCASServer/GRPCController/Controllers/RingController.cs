/*
 * Serves gRPC calls for timed ring tasks, holidays and rings. Task changes go through ITaskService
 * and are then mirrored into TaskRunner's in-memory runners, so the running schedule follows the
 * stored tasks. Holiday calls resolve IHolidayService from a new scope per call, while ring calls
 * use the injected IRingService. Status queries read TaskRunner.MemoryTaskRunner directly rather
 * than the database. Protobuf messages and entities are converted with AutoMap, except SaveRing,
 * which uses BeanCopyHelper.
 */
using AutoMapper;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Swan.IPACS.Command.Controller.Tasks;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.TimeTasks;
using TaskMedia = Swan.IPCAS.Protobuf.TaskMedia;

namespace Swan.IPACS.Server.GRPCController.Controllers;
/// <summary>
/// Every RPC in this controller requires a caller authenticated with the Bearer scheme.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
public class RingController : RingRpc.RingRpcBase
{
    private readonly ILogger<RingController> _logger;

    /// <summary>
    /// Used only by the holiday calls; each call disposes its scope when it returns.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IRingService ringService;
    private readonly Swan.IPCAS.Server.Services.Terms.ITermService termService;
    private readonly Swan.IPCAS.Server.Services.Medias.IMediumService mediumService;
    private readonly ITaskService taskService;

    public RingController(ILogger<RingController> logger, 
                            IServiceScopeFactory scopeFactory,
                            IRingService ringService,
                            Swan.IPCAS.Server.Services.Terms.ITermService termService,
                            Swan.IPCAS.Server.Services.Medias.IMediumService mediumService,
                            ITaskService taskService)
    {
        _logger = logger;
        this.scopeFactory = scopeFactory;
        this.ringService = ringService;
        this.termService = termService;
        this.mediumService = mediumService;
        this.taskService = taskService;
    }

    /// <summary>
    /// The in-memory runner is removed only when the delete reports success; on false it stays
    /// scheduled.
    /// </summary>
    public override async Task<SaveReply> DeleteTaskById(DeleteTaskByIdRequest request, ServerCallContext context)
    {
        var res = await taskService.Delete(request.Id);
        if (res)
        {
            TaskRunner.Remove(request.Id);
        }
        return new SaveReply() { IsOK = res };
    }

    public override Task<GetAllTaskReply> GetAllTask(GetRequest request, ServerCallContext context)
    {
        var headers = context.RequestHeaders;
        // The service call is synchronous, so the reply is wrapped in an already completed task.
        var res = taskService.GetAllRingTask();
        var task = new GetAllTaskReply();

        foreach (var item in res)
        {
            task.Tasks.Add(MapToInfo(item));
        }
        return Task.FromResult(task);
    }

    public override async Task<SaveReply> UpdateTask(TimeTaskInfo request, ServerCallContext context)
    {
        var timeTask = request.AutoMap<TimeTask>();
        // A RingId of 0 in the message means no ring and is stored as null.
        if (timeTask.RingId == 0)
        {
            timeTask.RingId = null;
        }
        var res = await taskService.UpdateNowAsync(timeTask);
        // The runner is refreshed by id whatever UpdateNowAsync returned.
        TaskRunner.Update(timeTask.Id);
        return new SaveReply() { IsOK = res };
    }

    public override async Task<SaveReply> SaveTask(TimeTaskInfo request, ServerCallContext context)
    {
        var timeTask =  request.AutoMap<TimeTask>();
        // A newly saved task never carries a ring. Add returns the stored entity, and its Id
        // registers the runner. The reply is always IsOK = true.
        timeTask.RingId = null;
        timeTask = await taskService.Add(timeTask);
        TaskRunner.AddTaskRunner(timeTask.Id);
        return new SaveReply() { IsOK = true };
    }


    public override async Task<SaveReply> SaveHolidayList(HolidayList request, ServerCallContext context)
    {
        // The scope lives until the method returns, so it outlasts the awaited SaveRange.
        using var scope = scopeFactory.CreateScope();
        var holidayService = scope.ServiceProvider.GetRequiredService<IHolidayService>();
        var holidays = request.Holidays.AutoMap<List<Holiday>>();
        var res = await holidayService.SaveRange(holidays);

        return new SaveReply() { IsOK = res };
    }

    public override async Task<SaveReply> UpdateHolidayList(HolidayList request, ServerCallContext context)
    {
        using var scope = scopeFactory.CreateScope();
        var holidayService = scope.ServiceProvider.GetRequiredService<IHolidayService>();
        var Holidays = new List<Holiday>();
        foreach (var item in request.Holidays)
        {
            var holiday = item.AutoMap<Holiday>();
            Holidays.Add(holiday);
        }
        var res = await holidayService.UpdateRange(Holidays);

        return new SaveReply() { IsOK = res };
    }
    public override Task<HolidayList> GetAllHoliday(GetRequest request, ServerCallContext context)
    {
        // All holidays are enumerated and mapped inside the method, before the scope is disposed.
        using var scope = scopeFactory.CreateScope();
        var holidayService = scope.ServiceProvider.GetRequiredService<IHolidayService>();
        var holidays = holidayService.GetAll();
        var infos = new HolidayList();
        foreach (var item in holidays)
        {
            infos.Holidays.Add(item.AutoMap<HolidayInfo>());
        }
        return Task.FromResult(infos);
    }

    public override Task<AllRingsReply> AllRings(GetRequest request, ServerCallContext context)
    {
        var rings = ringService.GetAll();
        var result = new AllRingsReply();
        foreach (var ring in rings)
        {
            var item = ring.AutoMap<RingInfo>();
            result.Rings.Add(item);
        }
        return Task.FromResult(result);
    }

    public override async Task<SaveReply> SaveRing(RingInfo request, ServerCallContext context)
    {

        var ring = Swan.IPCAS.Server.Core.Utils.BeanCopyHelper.Copy<RingInfo, Ring>(request);
        var res = await ringService.Save(ring);
        return new SaveReply() { IsOK = res };
    }

    public override Task<TimeTaskControlReply> GetAllTaskStatus(GetRequest request, ServerCallContext context)
    {
        // The reply holds one status per in-memory runner, in MemoryTaskRunner order.
        var taskStatuses = TaskRunner.MemoryTaskRunner.Select(t => t.TaskStatus);
        var res = new TimeTaskControlReply();

        foreach (var item in taskStatuses)
        {
            var timeTask = item.TimeTask.AutoMap<TimeTaskInfo>();
            var status = new TimeTaskStatus();

            // Media entries are sorted by their Index field before the task is returned.
            timeTask.TaskMedias.CustomSort(nameof(TaskMedia.Index));
            status.TimeTask = timeTask;
            // The mapped StartDate and the entity StartTime are joined with a space and parsed
            // with Convert.ToDateTime. A string that does not parse throws and fails the whole
            // call.
            var startTimeStr = timeTask.StartDate + " " + item.TimeTask.StartTime;
            var time = Convert.ToDateTime(startTimeStr);
            // A running task always reports Running. Otherwise && binds tighter than ||, so a task
            // is Stopped when it has no repeat days (0) and its start has passed, or when
            // NotContinue is set and StopDate has passed. A one-off task that started yesterday is
            // Stopped, and a repeating task with NotContinue unset is Waiting.
            if (item.IsRunning)
            {
                status.IsRunning = true;
                status.FileIndex = item.FileIndex;
                // Progress times go out as seconds, as doubles.
                status.TotalTime = item.TotalTime.TotalSeconds;
                status.CurrentTime = item.CurrentTime.TotalSeconds;
                status.RunStatus = RunStatus.Running;
            }
            else if (item.TimeTask.RepeadWeekDays == 0 && time  < DateTime.Now
                        || (item.TimeTask.NotContinue && item.TimeTask.StopDate < DateTime.Now))
            {
                status.RunStatus = RunStatus.Stopped;
            }
            else
            {
                status.RunStatus = RunStatus.Waiting;
            }

            res.Status.Add(status);
        }
        return Task.FromResult(res);
    }

    private TimeTaskInfo MapToInfo(TimeTask timeTask)
    {
        return timeTask.AutoMap<TimeTaskInfo>();
    }
}
