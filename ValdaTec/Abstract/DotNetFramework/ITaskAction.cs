/*
 * Adds a setter for the action the task executes.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface ITaskAction : ITask
    {
        void SetExecute(Action action);
    }
}
