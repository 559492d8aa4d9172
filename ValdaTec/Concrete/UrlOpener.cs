/*
 * Opens a URL with the shell's default handler by calling ShellExecute with the "open" verb
 * through P/Invoke, and logs and returns false when the shell reports failure.
 */
namespace ValdaTec.Concrete
{
    using System;
    using System.Runtime.InteropServices;

    using ValdaTec.Abstract;
    using ValdaTec.Models;

    public class UrlOpener: IUrlOpener
    {
        [DllImport("Shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        extern static IntPtr ShellExecute(
            IntPtr hwnd, 
            string lpOperation,
            string lpFile,
            string lpParameters, 
            string lpDirectory,
            int nShowCmd);

        private readonly ILoggerService loggerService;

        public UrlOpener(ILoggerService loggerService)
        {
            this.loggerService = loggerService;
        }

        /// <inheritdoc />
        public bool OpenUrl(string url)
        {
            // There is no owner window, parameters or working directory; the final 1 is
            // SW_SHOWNORMAL.
            var result = ShellExecute(IntPtr.Zero, "open", url, null, null, 1);

            // ShellExecute returns a value above 32 on success; a value of 32 or less is an error
            // code, and it is logged.
            if (result.ToInt32() <= 32)
            {
                this.loggerService.Error(
                    LogEventCategory.UserInterface,
                    LogEventFunctionalArea.ExternalComms,
                    $"Failed to open URL. Result = {result.ToInt32()}");

                return false;
            }

            return true;
        }
    }
}
