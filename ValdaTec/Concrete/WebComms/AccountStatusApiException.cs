/*
 * Exception that carries an ApiKeyStatus alongside its message, so a catcher can read the API
 * key's state.
 */
using System;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.WebComms
{
    public class AccountStatusApiException : Exception
    {
        public ApiKeyStatus Status;

        public AccountStatusApiException(string message, ApiKeyStatus status) : base(message)
        {
            Status = status;
        }
    }
}
