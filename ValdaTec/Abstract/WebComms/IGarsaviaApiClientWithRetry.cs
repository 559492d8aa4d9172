using System.Collections.Generic;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;

namespace ValdaTec.Abstract.WebComms
{
	public interface IGarsaviaApiClientWithRetry
	{
		/// <summary>
		///   Returns the immediate HTTP result from the API. Caller is responsible for any failure messages / write log detail.
		/// </summary>
		/// <param name="request"></param>
		/// <returns> Result of the HTTP call </returns>
		HttpResponse<object> SendAlertNotificationImmediateOnly(SendAlertRequest request);

		/// <summary>
		/// Unlike SendAlertNotificationImmediateOnly, this returns nothing, so the caller gets no
		/// HTTP result to act on. The same holds for the other void posts below.
		/// </summary>
		void SendAlertNotification(SendAlertRequest request, bool delegateOnly);
		void UploadUsageData<T>(LogUsageData<T> data) where T : LogUsageDetail;
		void PostPasswordRejectionReason(string effectivePolicyId, string effectivePolicyName, string username, string upn, string emailAddress, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons, bool isSetOperation);
		void PostPasswordChanged(string effectivePolicyId, string effectivePolicyName, string username, string upn, string emailAddress, bool isSetOperation);

		/// <summary>
		/// data defaults to null, so an entry can be posted with only the timestamp, level and
		/// event id.
		/// </summary>
		void PostAuditLogEntry(System.DateTime timestamp, int level, int eventId, object data = null);
	}
}
