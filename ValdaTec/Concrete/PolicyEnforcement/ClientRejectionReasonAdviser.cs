/*
 * Translates a set of check results into rejection reasons and posts them, together with the
 * policy and user identity, through the retrying API client. A failure in either step goes to the
 * error handler instead of propagating, so a reporting error does not interrupt the caller that is
 * rejecting the password.
 */
using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class ClientRejectionReasonAdviser : IClientRejectionReasonAdviser
    {
        private readonly IPasswordRejectionReasonTranslator reasonTranslator;
        private readonly IGarsaviaApiClientWithRetry apiClient;
        private readonly IUnexpectedErrorHandler errorHandler;

        public ClientRejectionReasonAdviser(IPasswordRejectionReasonTranslator reasonTranslator, 
            IGarsaviaApiClientWithRetry apiClient, 
            IUnexpectedErrorHandler errorHandler)
        {
            this.reasonTranslator = reasonTranslator;
            this.apiClient = apiClient;
            this.errorHandler = errorHandler;
        }

        /// <summary>
        /// matchResults is handed whole to the translator, and whatever it returns is posted as is;
        /// isSetOperation passes through unchanged.
        /// </summary>
        public void AdviseClient(string effectivePolicyId, 
            string effectivePolicyName,
            string username,
            string upn, 
            string emailAddress, 
            IEnumerable<CheckPasswordResult> matchResults, 
            bool isSetOperation)
        {
            try
            {
                var reasons = reasonTranslator.GetRejectionReasons(matchResults);
                apiClient.PostPasswordRejectionReason(effectivePolicyId, effectivePolicyName, username, upn, emailAddress, reasons, isSetOperation);
            }
            catch (System.Exception exception)
            {
                // The context is the runtime type name plus the method, for example
                // "ClientRejectionReasonAdviser.AdviseClient", so a derived class reports under
                // its own name.
                errorHandler.Handle(GetType().Name + ".AdviseClient", exception);
            }
        }
    }
}
