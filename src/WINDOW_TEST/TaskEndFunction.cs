/*
 * Callback a task invokes to report that it has finished.
 */
namespace WINDOW_TEST
{
    public delegate void TaskEndFunction();
}
