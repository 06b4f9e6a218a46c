// Stand-in for the maker's Redis-backed task manager (SELRIVEX.Redis): an in-process registry of
// tasks keyed by process id, with the members mScope calls.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SELRIVEX.Redis
{
    public class taskProcess
    {
        public enum taskState
        {
            Enlisted,
            Running,
            Completed,
            Failed,
            canceled,
            Terminated
        }
        public Guid processId;
        public string account;
        public string processName;
        public volatile taskState state;
        public int position;
        public int total;
        public string message;
        public string error;
    }

    public static class DLMTaskManager
    {
        public enum enlistResult
        {
            Enlisted,
            AlreadyEnlisted,
            LimitReached
        }

        private static ConcurrentDictionary<Guid, taskProcess> tasks = new ConcurrentDictionary<Guid, taskProcess>();

        /// <summary>
        /// Starts the registry empty.
        /// </summary>
        public static void Initialize()
        {
            tasks.Clear();
        }

        /// <summary>
        /// Registers a task for the account unless the id is taken or the account already has
        /// maxAccountTasks unfinished tasks.
        /// </summary>
        public static enlistResult EnlistTask(Guid processId, string account, string processName, int maxAccountTasks)
        {
            lock (tasks)
            {
                if (tasks.Values.Count(t => t.account == account && (t.state == taskProcess.taskState.Enlisted || t.state == taskProcess.taskState.Running)) >= maxAccountTasks)
                    return enlistResult.LimitReached;
                var task = new taskProcess() { processId = processId, account = account, processName = processName, state = taskProcess.taskState.Enlisted };
                return tasks.TryAdd(processId, task) ? enlistResult.Enlisted : enlistResult.AlreadyEnlisted;
            }
        }

        public static taskProcess getTask(Guid processId)
        {
            taskProcess task;
            return tasks.TryGetValue(processId, out task) ? task : null;
        }

        /// <summary>
        /// Records progress on a live task; unknown or finished tasks are left as they are.
        /// </summary>
        public static void TaskProgress(Guid processId, int position, int total, string message)
        {
            var task = getTask(processId);
            if (task == null || (task.state != taskProcess.taskState.Enlisted && task.state != taskProcess.taskState.Running))
                return;
            task.position = position;
            task.total = total;
            task.message = message;
            task.state = taskProcess.taskState.Running;
        }

        public static void NotifyError(Guid processId, string error)
        {
            var task = getTask(processId);
            if (task != null)
                task.error = error;
        }

        public static void TaskFailed(Guid processId, string error)
        {
            var task = getTask(processId);
            if (task == null)
                return;
            task.error = error;
            task.state = taskProcess.taskState.Failed;
        }

        public static void CompleteTask(Guid processId, string message)
        {
            var task = getTask(processId);
            if (task == null)
                return;
            task.position = task.total = 100;
            task.message = message;
            task.state = taskProcess.taskState.Completed;
        }

        public static void DeleteTask(Guid processId)
        {
            taskProcess task;
            tasks.TryRemove(processId, out task);
        }

        public static bool IsTerminated(Guid processId)
        {
            return getTask(processId)?.state == taskProcess.taskState.Terminated;
        }
    }
}
