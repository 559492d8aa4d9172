/*
 * Declares creation of lazily loaded cached values from an async value function, with or without a
 * nullable ttl argument.
 */
using ValdaTec.Models;
using System;
using System.Threading.Tasks;

namespace ValdaTec.Abstract
{
    public interface ILazyLoadedCachedValueFactory
    {
        ILazyLoadedCachedValue<T> Create<T>(Func<Task<T>> valueFunc, TimeSpan? ttl);

        ILazyLoadedCachedValue<T> Create<T>(Func<Task<T>> valueFunc);
    }
}
