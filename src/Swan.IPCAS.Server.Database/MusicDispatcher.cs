/*
 * Keeps a shared list of running music tasks, each holding a CancellationTokenSource, and admits
 * new ones through CutLine. CutLine first drops entries whose token is already cancelled. It then
 * cancels and removes every entry that conflicts with the incoming task, and only after that
 * checks the 60-entry limit before appending. TaskDict is the record stored in that list.
 */
using Furion;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Swan.IPCAS.Server.Database
{
    /// <summary>
    /// 音乐任务调度器
    /// </summary>
    public static class MusicDispatcher
    {
        /// <summary>
        /// 最大任务数
        /// </summary>
        private static readonly int MaxTasks = 60;

        /// <summary>
        /// Shared by every caller; entries leave it only through ClearTask or when CutLine cancels
        /// a conflicting task.
        /// </summary>
        public static List<TaskDict> TaskDicts = new List<TaskDict>();

        /// <summary>
        /// 清理任务
        /// </summary>
        public static void ClearTask()
        {
            for (var i = 0; i < TaskDicts.Count; i++)
            {
                if (TaskDicts[i].cts.IsCancellationRequested)
                {
                    TaskDicts.RemoveAt(i);
                    // Stepping the index back after RemoveAt makes the element that shifted into
                    // slot i get checked too; with cancelled entries at 0 and 1, both are removed.
                    i--;
                }
            }
        }

        /// <summary>
        /// 插入任务，取消与之冲突的任务
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public static bool CutLine(TaskDict task)
        {
            ClearTask();
            // 取消与提交任务类型相同，目标相交，优先级相同的任务
            var list = new List<TaskDict>();
            // A timed task conflicts only with a timed task of the same TaskId, whatever its
            // targets or priority.
            if (task.taskType == TaskType.TimeedTask)
            {
                var item = TaskDicts.FirstOrDefault(t => t.taskType == task.taskType && t.TaskId == task.TaskId);
                if (item != null)
                    list.Add(item);
            }
            else
            {
                foreach (var item in TaskDicts)
                {
                    if (item.TargetType == task.TargetType)
                    {
                        // Tasks of a different TargetType never conflict. For other targets a
                        // conflict needs at least one shared id and equal priority; for All, equal
                        // priority alone is enough.
                        if (item.TargetType != TargetType.All && item.TargetIds.Intersect(task.TargetIds).Count() > 0 && item.Priority == task.Priority)
                        {
                            list.Add(item);
                        }
                        else if (item.TargetType == TargetType.All && item.Priority == task.Priority)
                        {
                            list.Add(item);
                        }
                    }
                }
            }
            if (list.Count > 0)
            {
                foreach (var item in list)
                {
                    try
                    {
                        // Any exception from Cancel is swallowed, so the entry is still removed
                        // below.
                        item.cts.Cancel();
                    }
                    catch { }
                    TaskDicts.Remove(item);
                }
            }
            // This is checked after the removals, so conflicting tasks stay cancelled even when
            // the new task is refused; if 60 entries remain, it returns false.
            if (TaskDicts.Count >= MaxTasks)
                return false;
            TaskDicts.Add(task);
            return true;
        }
    }

    public class TaskDict
    {
        public List<IPEndPoint> ip;
        /// <summary>
        /// 课室或者用户id合集
        /// </summary>
        public List<int> TargetIds;
        /// <summary>
        /// 目标类型
        /// </summary>
        public TargetType TargetType;
        /// <summary>
        /// 任务Id
        /// </summary>
        public int TaskId;
        /// <summary>
        /// 任务类型
        /// </summary>
        public TaskType taskType;
        /// <summary>
        /// cts
        /// </summary>
        public CancellationTokenSource cts;
        /// <summary>
        /// 时间
        /// </summary>
        public DateTime Time;
        /// <summary>
        /// 优先级
        /// </summary>
        public int Priority;

        /// <summary>
        /// Both lists start empty rather than null, so the Intersect in CutLine always has a list
        /// to work with.
        /// </summary>
        public TaskDict()
        {
            ip = new List<IPEndPoint>();
            this.TargetIds = new List<int>();
        }
    }
}
