using System.Runtime.InteropServices;

namespace ZenveLin.Models
{
    /// <summary>
    /// Status text and icon shown to the user after a logon or password change attempt.
    /// </summary>
    [ComVisible(false)]
    public class ReportStatusResult
    {
        public string Text { get; set; }

        public StatusIconKind IconKind { get; set; }
    }
}
