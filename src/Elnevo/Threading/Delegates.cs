/*
 * Callback signatures for task running: completion, task body, remaining-count progress and
 * per-task finish.
 */
namespace Elnevo.Threading
{
    public delegate void AllTasksCompleteDelegate();
    public delegate void ThreadTaskDelegate();
    public delegate void TaskProgressDelegate(int tasksLeft);
    public delegate void TaskFinishedDelegate(int taskId, int tasksLeft);
}
