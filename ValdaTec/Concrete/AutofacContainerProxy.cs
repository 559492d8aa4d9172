using System;
using System.Linq;
using Autofac;
using Autofac.Core;
using ValdaTec.Abstract;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// <see cref="IContainerProxy"/> over an Autofac container (or lifetime scope). Arguments are passed to the
    /// constructor by type, unless they already are Autofac parameters.
    /// </summary>
    public class AutofacContainerProxy : IContainerProxy
    {
        private readonly ILifetimeScope container;

        public AutofacContainerProxy(ILifetimeScope container)
        {
            this.container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public TService Resolve<TService>(params object[] args)
            where TService : class
        {
            return container.Resolve<TService>(ToParameters(args));
        }

        public object Resolve(Type type, params object[] args)
        {
            return container.Resolve(type, ToParameters(args));
        }

        private static Parameter[] ToParameters(object[] args)
        {
            if (args == null || args.Length == 0) return new Parameter[0];

            return args.Where(x => x != null)
                       .Select(x => x as Parameter ?? new TypedParameter(x.GetType(), x))
                       .ToArray();
        }
    }
}
