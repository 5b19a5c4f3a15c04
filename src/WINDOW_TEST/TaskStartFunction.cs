/*
 * Entry point of a task, given the callback that reports its completion.
 */
namespace WINDOW_TEST
{
    public delegate void TaskStartFunction(TaskEndFunction TaskEnd);
}
