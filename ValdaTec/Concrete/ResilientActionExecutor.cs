/*
 * Runs caller code under named Polly retry policies. Execute looks up a policy by name, building
 * the fixed policy table under a lock on first use. It stores the call site in the Polly context
 * for retry logging and then runs the function. An LDAP insufficient-rights failure is passed to
 * the security problem notifier and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ValdaTec.Exceptions;
using ValdaTec.Exceptions.Ldap;
using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.PInvoke.Wldap32;
using Polly;

namespace ValdaTec.Concrete
{
    public class ResilientActionExecutor : IResilientActionExecutor
    {
        private const string CallSite = "CALLSITE";
        
        /// <summary>
        /// Keyed case-insensitively by policy name, and filled once, lazily, by PopulatePolicies.
        /// </summary>
        private readonly Dictionary<string, Policy<object>> policies;
        private readonly ILoggerService logger;
        private readonly ISecurityProblemNotifier securityProblemNotifier;
        private readonly object syncObject=new object();

        public ResilientActionExecutor(ILoggerService logger, ISecurityProblemNotifier securityProblemNotifier )
        {
            this.logger = logger;
            this.securityProblemNotifier = securityProblemNotifier;
            policies = new Dictionary<string, Policy<object>>(StringComparer.CurrentCultureIgnoreCase);
        }
        
        public T Execute<T>(string resiliencePolicyName, string callSite, Func<T> func)
        {
            try
            {
                Policy<object> policy = GetPolicy(resiliencePolicyName);

                Context context=new Context();
                context.Add(CallSite,callSite);
                // Results are boxed to object because the policies are typed Policy<object>. A
                // null result maps to default(T), so a value-type T gets its default value.
                object result = policy.Execute(_ =>
                {
                    object rawResult = func();
                    return rawResult;
                }, context);
                if (result == null)
                    return default(T);

                return (T)result;
            }
            catch (LdapCallException ex) when(ex.LdapRetCode==Wldap32Types.LdapRetCode.LDAP_INSUFFICIENT_RIGHTS)
            {
                // Reached after retries are exhausted or when the policy does not handle the
                // exception. Other exceptions, including an unknown policy name, propagate without
                // notification.
                securityProblemNotifier.NotifyInsufficientLdapPermissions(ex);
                throw;
            }
        }

        public void Execute(string resiliencePolicyName, string callSite, Action action)
        {
            // The action is wrapped as a function that returns null, so it shares the same policy
            // and notification path.
            Execute<object>(resiliencePolicyName, callSite, () =>
            {
                action();
                return null;
            });
        }

        private Policy<object> GetPolicy(string name)
        {
            // The lock covers both lazy population and lookup, so concurrent first calls do not
            // build the table twice.
            lock (syncObject)
            {
                EnsurePoliciesPopulated();

                if (!policies.TryGetValue(name, out var policy))
                {
                    throw new ApplicationException("Cannot locate a resilience policy by the name of " + name);
                }

                return policy;
            }
        }

        private void EnsurePoliciesPopulated()
        {
            if (!policies.Any())
            {
                PopulatePolicies();
            }
        }

        private void PopulatePolicies()
        {
            // Retries only LdapCallExceptions marked retryable: up to 3 retries 1 second apart, so
            // at most 4 attempts and 3 seconds of waiting.
            var ifTransientRetryPolicy = Policy<object>
                .Handle<LdapCallException>(ex => ex.IsRetryableProblem)
                .WaitAndRetry(3, i => TimeSpan.FromSeconds(1), LogRetryAttempt);
            policies.Add("WAIT_AND_RETRY_IF_RETRYABLE", ifTransientRetryPolicy);

            var retryableHttpCodes=new [] {HttpStatusCode.RequestTimeout,HttpStatusCode.InternalServerError,HttpStatusCode.BadGateway,HttpStatusCode.ServiceUnavailable,HttpStatusCode.GatewayTimeout};
            // Retries HttpStatusExceptions with status 408, 500, 502, 503 or 504, waiting
            // 2^attempt seconds. That gives waits of 2, 4 and 8 seconds, for up to 4 attempts in
            // all.
            var webRetryPolicy = Policy<object>
                .Handle<HttpStatusException>(ex => retryableHttpCodes.Contains(ex.StatusCode))
                .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)), LogRetryAttempt);
            policies.Add("API_WAIT_AND_RETRY_WITH_BACKOFF", webRetryPolicy);
        }

        private void LogRetryAttempt(DelegateResult<object> delegateResult,TimeSpan delay,int attempt,Context context)
        {
            // Logged under the LDAP category for both policies; the correlation id ties together
            // the attempts of one Execute call.
            logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.General,
                string.Format("[OperationID:{0}] CallSite: {1} Attempt: {2} Previous Error: {3}",
                    context.CorrelationId, context[CallSite], attempt, delegateResult.Exception?.Message));
        }
    }
}
