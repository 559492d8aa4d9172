/*
 * Loads a native password filter library by name and exposes its exported entry points as managed
 * calls. The constructor starts Winsock, loads the library, then resolves InitializeChangeNotify,
 * PasswordChangeNotify twice and PasswordFilter into delegates, and it throws if any step fails.
 * Each public method forwards straight to its delegate. Dispose unloads the library and then calls
 * WSACleanup to balance the startup.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.PInvoke.Ws2_32;
using static ValdaTec.PInvoke.GarsaviaFilter.GarsaviaFilterTypes;

namespace ValdaTec.PInvoke.GarsaviaFilter
{
    public class GarsaviaFilterExternals : IDisposable
    {
        private readonly string libraryName;
        private readonly ILoggerService logger;
        private readonly IntPtr dllHandle;
        private readonly bool wsaStartupCalled;
        private readonly InitializeChangeNotify initializeChangeNotifyDelegate;
        private readonly PasswordChangeNotify passwordChangeNotifyDelegate;
        private readonly PasswordChangeNotifyNoMarshal passwordChangeNotifyNoMarshalDelegate;
        private readonly PasswordFilter passwordFilterDelegate;

        public GarsaviaFilterExternals(string libraryName, ILoggerService logger)
        {
            this.libraryName = libraryName;
            this.logger = logger;

            // A nonzero return from WSAStartup is treated as failure.
            int err = Ws2_32Externals.WSAStartup();
            wsaStartupCalled = true;
            if (err != 0)
                throw new Exception("Failed to initialize Windows Socket library");

            // A zero handle means the library could not be loaded.
            dllHandle = Utilities.InitializeUnmanagedLibrary(libraryName, logger);

            if (dllHandle == IntPtr.Zero)
            {
                throw new Exception($"Cannot continue because {libraryName} was not loaded.");
            }

            initializeChangeNotifyDelegate = 
                Utilities.LoadFunctionFromLibrary<InitializeChangeNotify>(dllHandle, nameof(InitializeChangeNotify), logger);

            if (initializeChangeNotifyDelegate == null)
            {
                throw new Exception("InitializeChangeNotify entry point not loaded");
            }

            passwordChangeNotifyDelegate = 
                Utilities.LoadFunctionFromLibrary<PasswordChangeNotify>(dllHandle, 
                    nameof(PasswordChangeNotify), logger);

            if (passwordChangeNotifyDelegate == null)
            {
                throw new Exception("PasswordChangeNotify entry point not loaded");
            }

            // Resolves the same exported PasswordChangeNotify symbol under a second signature, so
            // that it can be called with raw 32-bit values instead of marshaled UNICODE_STRINGs.
            passwordChangeNotifyNoMarshalDelegate =
                Utilities.LoadFunctionFromLibrary<PasswordChangeNotifyNoMarshal>(dllHandle,
                    nameof(PasswordChangeNotify), logger);

            if (passwordChangeNotifyNoMarshalDelegate == null)
            {
                throw new Exception("PasswordChangeNotifyNoMarshalDelegate entry point not loaded");
            }

            passwordFilterDelegate = 
                Utilities.LoadFunctionFromLibrary<PasswordFilter>(dllHandle, nameof(PasswordFilter), logger);

            if (passwordFilterDelegate == null)
            {
                throw new Exception("PasswordFilterDelegate entry point not loaded");
            }
        }

        /// <summary>
        /// Unloads the library before cleaning up Winsock; the loaded delegates point into that
        /// library and must not be called after this.
        /// </summary>
        public void Dispose()
        {
            Utilities.FinalizeUnmanagedLibrary(libraryName, dllHandle, logger);

            if (wsaStartupCalled)
            {
                Ws2_32Externals.WSACleanup();
            }
        }

        public bool InitializeChangeNotify()
        {
            // Passes a null pointer as the reserved argument.
            return initializeChangeNotifyDelegate(IntPtr.Zero);
        }

        public int PasswordChangeNotify(UNICODE_STRING username, uint relativeId, UNICODE_STRING newPassword)
        {
            return passwordChangeNotifyDelegate(username, relativeId, newPassword);
        }

        public int PasswordChangeNotifyNoMarshal(uint username, uint relativeId, uint newPassword)
        {
            return passwordChangeNotifyNoMarshalDelegate(username, relativeId, newPassword);
        }

        /// <summary>
        /// The U1 attributes on the delegate type marshal both the bool result and setOperation as
        /// a single byte.
        /// </summary>
        public bool PasswordFilter(
            UNICODE_STRING accountName,
            UNICODE_STRING fullName,
            UNICODE_STRING password,
            bool setOperation)
        {
            return passwordFilterDelegate(accountName, fullName, password, setOperation);
        }
    }
}
