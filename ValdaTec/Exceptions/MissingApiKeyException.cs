using System;

namespace ValdaTec.Exceptions
{
    /// <summary>
    /// Thrown before an authorised API call is sent when no API key is configured.
    /// </summary>
    public class MissingApiKeyException : Exception
    {
        public MissingApiKeyException(string message)
            : base(message)
        {
        }
    }
}
