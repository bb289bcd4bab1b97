/*
 * Contract for timed tasks, including their order and a lookup by media.
 */
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;

namespace Swan.IPCAS.Server.Services.TimeTasks;

/// <summary>
/// 定时任务服务
/// </summary>
public interface ITaskService
{
    Task<bool> UpdateNowAsync(TimeTask timeTask);
    Task<TimeTask> Add(TimeTask timeTask);
    List<TimeTask> GetAllRingTask();
    Task<bool> Delete(int id);
    Task<TimeTask> GetById(int id);
    /// <summary>
    /// Reorders tasks following the order of the given ids.
    /// </summary>
    Task UpdateIndex(List<int> taskIds);
    /// <summary>
    /// Ids of tasks that use any of the given media.
    /// </summary>
    List<int> GetTaskIdsByMedia(Media[] medias);
}
