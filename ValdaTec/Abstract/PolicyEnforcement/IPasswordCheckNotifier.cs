/*
 * Lets components report password check events: Notify takes a type and a message, and subscribers
 * receive CheckPasswordOperationNotificationEventArgs through the Notification event.
 */
using ValdaTec.Models;
using ValdaTec.Models.Events;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IPasswordCheckNotifier
	{
		event System.EventHandler<CheckPasswordOperationNotificationEventArgs> Notification;

		void Notify(CheckPasswordOperationNotificationType type, string message);
	}
}
