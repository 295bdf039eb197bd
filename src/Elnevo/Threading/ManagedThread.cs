using System.Collections.Generic;
using System.Threading;

namespace Elnevo.Threading {

    /// <summary>
    /// A job for ManagedThread. TaskFinished receives the task's id and how many tasks are left.
    /// </summary>
    public struct ThreadTask{
        private ThreadTaskDelegate task;
        private TaskFinishedDelegate taskFinished;
        private int taskId;

        public ThreadTaskDelegate Task{ get{ return task;}}
        public TaskFinishedDelegate TaskFinished { get { return taskFinished; } }
        public int TaskId { get { return taskId; } }
        public ThreadTask(ThreadTaskDelegate task, TaskFinishedDelegate taskFinished, int taskId) {
            this.task = task;
            this.taskFinished = taskFinished;
            this.taskId = taskId;
        }
        /// <summary>
        /// When omitted, the id defaults to -1 and the finish callback to null.
        /// </summary>
        public ThreadTask(ThreadTaskDelegate task, TaskFinishedDelegate taskFinished) : this(task, taskFinished, -1) { }
        public ThreadTask(ThreadTaskDelegate task) : this(task, null, -1) { }
    }

    /// <summary>
    /// A background worker that runs queued tasks one at a time, first in first out. After each
    /// task its TaskFinished is called on the worker with the number of tasks still queued.
    /// </summary>
    public class ManagedThread {
        private Thread _Thread;
        private Queue<ThreadTask> _Tasks = new Queue<ThreadTask>();
        private bool _Killed = false;

        /// <summary>
        /// hardwareThread is the Xbox hardware thread to run on; the desktop leaves that to the
        /// system.
        /// </summary>
        public ManagedThread(int hardwareThread) {
            _Thread = new Thread(run);
            _Thread.IsBackground = true;
            _Thread.Start();
        }

        public void AddTaskImmediate(ThreadTask task) {
            lock (_Tasks) {
                _Tasks.Enqueue(task);
                Monitor.Pulse(_Tasks);
            }
        }

        /// <summary>
        /// Drops the queued tasks and returns at once; a task already running is finished first.
        /// </summary>
        public void KillImmediately() {
            lock (_Tasks) {
                _Killed = true;
                _Tasks.Clear();
                Monitor.Pulse(_Tasks);
            }
        }

        private void run() {
            while (true) {
                ThreadTask task;
                int tasksLeft;
                lock (_Tasks) {
                    while (_Tasks.Count == 0 && !_Killed)
                        Monitor.Wait(_Tasks);
                    if (_Killed)
                        return;
                    task = _Tasks.Dequeue();
                    tasksLeft = _Tasks.Count;
                }
                task.Task();
                if (task.TaskFinished != null)
                    task.TaskFinished(task.TaskId, tasksLeft);
            }
        }
    }
}
