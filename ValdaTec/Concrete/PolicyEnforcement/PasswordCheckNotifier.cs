/*
 * Raises a notification event and writes a log entry for each distinct notification, choosing the
 * log level from the notification type. A case-insensitive set of type-and-message keys suppresses
 * repeats for the lifetime of the instance. As a result, the same message of the same type is
 * raised and logged only once.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.Events;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class PasswordCheckNotifier : IPasswordCheckNotifier
    {
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Keys take the form "{type}-{message}" and are compared ignoring case, so Warning with
        /// "Timeout" and then Warning with "TIMEOUT" count as one; entries are never removed.
        /// </summary>
        private readonly HashSet<string> notificationDeDuper;

        public PasswordCheckNotifier(ILoggerService loggerService)
        {
            this.loggerService = loggerService;
            notificationDeDuper = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        }

        public event EventHandler<CheckPasswordOperationNotificationEventArgs> Notification;

        public void Notify(CheckPasswordOperationNotificationType type, string message)
        {
            // Add returns false for a key already present, which skips both the event and the log
            // write.
            if (notificationDeDuper.Add($"{type}-{message}"))
            {
                // The event fires first and the log is written second; the key has already been
                // recorded by this point.
                Notification?.Invoke(this, new CheckPasswordOperationNotificationEventArgs(message, type));

                var loggerMethod = GetLoggerMethodForNotificationType(type);
                loggerMethod(LogEventCategory.UserInterface, LogEventFunctionalArea.PasswordCheck, message);
            }
        }

        private Action<LogEventCategory, LogEventFunctionalArea, string> GetLoggerMethodForNotificationType(CheckPasswordOperationNotificationType type)
        {
            switch (type)
            {
                case CheckPasswordOperationNotificationType.Information:
                case CheckPasswordOperationNotificationType.PasswordNotCompromised:
                case CheckPasswordOperationNotificationType.PasswordCompromised:
                    return loggerService.Info;
                case CheckPasswordOperationNotificationType.Warning:
                    return loggerService.Warn;
                case CheckPasswordOperationNotificationType.Error:
                    return loggerService.Error;
                case CheckPasswordOperationNotificationType.Debug:
                case CheckPasswordOperationNotificationType.LogDebugUIInformation:
                    return loggerService.Debug;
                case CheckPasswordOperationNotificationType.Trace:
                    return loggerService.Trace;
                // Types not listed above fall back to the Debug level.
                default:
                    return loggerService.Debug;
            }
        }
    }
}
