/*
 * Snapshot of a timed task's run state and playback position, built by TaskRunner.
 */
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;

namespace Swan.IPACS.Command.Controller.Tasks;

public class TaskStatus
{
    public TimeTask TimeTask;

    public int FileIndex;

    public TimeSpan TotalTime;

    public TimeSpan CurrentTime;

    public bool IsRunning;
}
