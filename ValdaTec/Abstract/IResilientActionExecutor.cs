/*
 * Declares running an action or function under a resilience policy chosen by name, with a
 * call-site string. The generic form returns the function's result.
 */
using System;

namespace ValdaTec.Abstract
{
    public interface IResilientActionExecutor
    {
        T Execute<T>(string resiliencePolicyName, string callSite, Func<T> func);
        void Execute(string resiliencePolicyName, string callSite, Action action);
    }
}
