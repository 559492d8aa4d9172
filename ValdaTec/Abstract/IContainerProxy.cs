using System;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// The dependency container, for code that must locate services itself (static classes).
    /// </summary>
    public interface IContainerProxy
    {
        TService Resolve<TService>(params object[] args)
            where TService : class;

        object Resolve(Type type, params object[] args);
    }
}
