using System;
using ValdaTec.Abstract;

namespace ValdaTec
{
    /// <summary>
    /// Provides a simple global container manager that allows any class access to the dependency injection container,
    /// even for static types.
    /// <remarks>Use this class for service located dependancy injection.</remarks>
    /// </summary>
    public static class ContainerHolder
    {
        /// <summary>
        /// Provides the dependency container for the project, as a generalized abstraction.
        /// </summary>
        public static IContainerProxy Container { get; set; }

        /// <summary>
        /// Returns null instead of throwing when no Container has been assigned, so callers must
        /// null-check. The args are passed to the proxy unchanged.
        /// </summary>
        public static TService Resolve<TService>(params object[] args) 
            where TService : class
        {
            return Container?.Resolve<TService>(args);
        }

        /// <summary>
        /// Same null-on-missing-container rule as the generic overload.
        /// </summary>
        public static object Resolve(Type type, params object[] args)
        {
            return Container?.Resolve(type, args);
        }
    }
}
