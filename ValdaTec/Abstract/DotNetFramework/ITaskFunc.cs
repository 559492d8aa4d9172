/*
 * Adds a typed Result and a setter for the function to execute.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface ITaskFunc<T> : ITask
    {
        T Result { get; }
        void SetExecute(Func<T> executionFunc);
    }
}
