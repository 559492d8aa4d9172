/*
 * Declares handling one exception together with a target-site string.
 */
using System;

namespace ValdaTec.Abstract
{
    public interface IUnexpectedErrorHandler
    {
        void Handle(string targetSite, Exception exception);
    }
}
