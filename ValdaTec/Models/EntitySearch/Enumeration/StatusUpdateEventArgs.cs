using System;

namespace ValdaTec.Models.EntitySearch.Enumeration
{
    /// <summary>
    /// A progress message raised while users are being enumerated.
    /// </summary>
    public class StatusUpdateEventArgs : EventArgs
    {
        public StatusUpdateEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
