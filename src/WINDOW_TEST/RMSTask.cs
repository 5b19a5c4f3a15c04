/*
 * Wraps a start delegate that receives a completion callback. Start runs the delegate and passes
 * it TaskEndFunction; the delegate marks the task completed by invoking that callback.
 */
using System;

namespace WINDOW_TEST
{
    public class RMSTask
    {
        private TaskStartFunction Task ;
        private TimeSpan SheduleTime ;
        private Boolean TaskCompleted { get; set; }
        private int TaskID { get; set; }
        private String ErrorMessage { get; set; }
        private String TaskName { get; set; }
        
        public RMSTask(TaskStartFunction task)
        {
            if (task == null)
            {
                throw new Exception("Task Delegate Should Not Blank.");
            }
            
            //Pass delegate
            Task = task;
            TaskCompleted = false;           
        }

        public void Start()
        {
            // The delegate may invoke the callback later, so completion is not tied to Start
            // returning.
            Task.Invoke(TaskEndFunction);
        }

        public void TaskEndFunction()
        {
            TaskCompleted = true;
        }
    }
}
