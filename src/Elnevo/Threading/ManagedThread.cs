namespace Elnevo.Threading {
    public delegate void ThreadTaskDelegate();
    public delegate void TaskFinishedDelegate(int taskId, int tasksLeft);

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
}
