using System.Threading;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class CancellationTokenSourceWrapper : ICancellationTokenSource
    {
        private readonly CancellationTokenSource innerSource;

        public CancellationTokenSourceWrapper()
        {
            innerSource = new CancellationTokenSource();
        }

        public CancellationToken Token => innerSource.Token;

        public bool IsDisposed { get; private set; }

        public void Cancel()
        {
            innerSource.Cancel();
        }

        public void Dispose()
        {
            if (IsDisposed) return;

            innerSource.Dispose();
            IsDisposed = true;
        }
    }
}
