/*
 * Offers a blocking initialization call and a variant that takes a cancellation token, an attempt
 * limit and an action to run afterwards.
 */
using System;
using System.Threading;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    public interface ICustomAdContainerInitializer
    {
        void EnsureInitialized();

        void EnsureInitializedAsync(CancellationToken cancelToken,
            int maxAttempts,
            Action afterInitAction);
    }
}
