/*
 * Only Run has a Func overload, and it returns an ITaskFunc.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface ITaskFactory
    {
        ITaskAction Create(Action action);
        ITaskAction Run(Action action);

        ITaskFunc<T> Run<T>(Func<T> func);
    }
}
