using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using ValdaTec.Exceptions.Ldap;
using ValdaTec.Models.Audit;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EnzoicApi;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Logging;
using Newtonsoft.Json;

namespace ValdaTec.Models.Events
{
	/// <summary>
	/// An object-change monitoring operation is required on this object.
	/// </summary>
	public class AdObjectChangeMonitoringRequiredEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AdObjectChangeMonitoringRequiredEventArgs" /> class.
		/// </summary>
		/// <param name="dn">The distinguished name.</param>
		public AdObjectChangeMonitoringRequiredEventArgs(string dn)
		{
			Dn = dn;
		}

		/// <summary>
		/// Gets the distinguished name.
		/// </summary>
		public string Dn { get; }
	}

	/// <summary>
	/// A performance report of an AD search operation was published.
	/// </summary>
	public class AdSearchStatsEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AdSearchStatsEventArgs" /> class.
		/// </summary>
		/// <param name="stats">The search stats.</param>
		/// <param name="isExpensiveOrInefficient">Whether the search is considered expensive or inefficient.</param>
		public AdSearchStatsEventArgs(IReadOnlyDictionary<string, Ldap.LdapSearchStatsProperty> stats,
			bool isExpensiveOrInefficient)

		{
			Stats = stats;
			IsExpensiveOrInefficient = isExpensiveOrInefficient;
		}

		/// <summary>
		/// Gets the search stats.
		/// </summary>
		public IReadOnlyDictionary<string, Ldap.LdapSearchStatsProperty> Stats { get; }

		/// <summary>
		/// Gets or sets whether to supress writing stats to the log file.
		/// </summary>
		public bool DoNotLogStats { get; set; }

		/// <summary>
		/// Gets or sets whether the search is considered expensive or inefficient.
		/// </summary>
		public bool IsExpensiveOrInefficient { get; set; }
	}

	/// <summary>
	/// Audit event log data has been written to the audit log file.
	/// </summary>
	public class AuditEntryLoggedEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AuditEntryLoggedEventArgs" /> class.
		/// </summary>
		/// <param name="timestamp">The timestamp.</param>
		/// <param name="data">The audit event data.</param>
		public AuditEntryLoggedEventArgs(DateTime timestamp, AuditEvent data)
		{
			Timestamp = timestamp;
			Data = data;
		}

		/// <summary>
		/// Gets the timestamp.
		/// </summary>
		public DateTime Timestamp { get; }
		/// <summary>
		/// Gets the audit event data.
		/// </summary>
		public AuditEvent Data { get; }
	}

	/// <summary>
	/// An item's asynchronous processing is complete. See <see cref="Results" />.
	/// </summary>
	public class CheckPasswordItemCompletedEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CheckPasswordItemCompletedEventArgs" /> class.
		/// </summary>
		/// <param name="detectionMethod">The compromised password detection method.</param>
		/// <param name="results">The results of the async processing.</param>
		public CheckPasswordItemCompletedEventArgs(CompromiseDetectionMethod detectionMethod,
			IReadOnlyList<CheckPasswordResult> results)
		{
			DetectionMethod = detectionMethod;
			Results = results.ToArray();
		}

		/// <summary>
		/// Gets the compromised password detection method used.
		/// </summary>
		public CompromiseDetectionMethod DetectionMethod { get; }

		/// <summary>
		/// Gets the results of the async processing.
		/// </summary>
		public IReadOnlyList<CheckPasswordResult> Results { get; }
	}

	/// <summary>
	/// A <see cref="ContainerPayload" /> JSON data was unable to be deserialized because of invalid JSON formatting or
	/// sub-nodes.
	/// </summary>
	public class ContainerPayloadDeserializationErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the distinguished name.
		/// </summary>
		public string DistinguishedName { get; }

		/// <summary>
		/// Gets the invalid JSON.
		/// </summary>
		public string Payload { get; }

		/// <summary>
		/// Gets the underlying JSON library exception.
		/// </summary>
		public Exception Exception { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ContainerPayloadDeserializationErrorEventArgs" /> class.
		/// </summary>
		/// <param name="distinguishedName">The distinguished name.</param>
		/// <param name="payload">The invalid JSON.</param>
		/// <param name="exception">The underlying JSON library exception.</param>
		public ContainerPayloadDeserializationErrorEventArgs(string distinguishedName, string payload, Exception exception)
		{
			DistinguishedName = distinguishedName;
			Payload = payload;
			Exception = exception;
		}
	}

	/// <summary>
	/// An <see cref="DeferredApiCall" /> was attempted. See <see cref="Response" />.
	/// </summary>
	public class DeferredApiCallQueueItemEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DeferredApiCallQueueItemEventArgs" /> class.
		/// </summary>
		/// <param name="containerDn">The queue container distinguished name.</param>
		/// <param name="record">The queueable API call.</param>
		/// <param name="response">The response from the API call.</param>
		public DeferredApiCallQueueItemEventArgs(string containerDn, DeferredApiCall record,
			HttpResponse<object> response)
		{
			ContainerDn = containerDn;
			Record = record;
			Response = response;
		}

		/// <summary>
		/// Gets the distinguished name.
		/// </summary>
		public string ContainerDn { get; }

		/// <summary>
		/// Gets the queueable API call.
		/// </summary>
		public DeferredApiCall Record { get; }

		/// <summary>
		/// Gets the response from the API call.
		/// </summary>
		public HttpResponse<object> Response { get; }
	}

	/// <summary>
	/// A file modification or creation was handled.
	/// </summary>
	public class FileChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FileChangedEventArgs" /> class.
		/// </summary>
		/// <param name="filename">The filename.</param>
		public FileChangedEventArgs(string filename)
		{
			Filename = filename;
		}

		/// <summary>
		/// Gets the filename.
		/// </summary>
		public string Filename { get; }
	}

	/// <summary>
	/// An exception occured while an <see cref="Action" /> was in progress. See <see cref="Exception" />.
	/// </summary>
	public class FileOperationAttemptExceptionEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the callsite name for identifiability.
		/// </summary>
		public string Callsite { get; }

		/// <summary>
		/// Gets the path.
		/// </summary>
		public string Path { get; }

		/// <summary>
		/// Gets the current attempt number.
		/// </summary>
		public int Attempt { get; }

		/// <summary>
		/// Gets the total number of attempts to be made before <see cref="IOException" /> will be thrown and this class
		/// will lose visibility of the operation.
		/// </summary>
		public int TotalAttempts { get; }

		/// <summary>
		/// Gets the exception.
		/// </summary>
		[JsonIgnore]
		public Exception Exception { get; }

		/// <summary>
		/// Gets the exception type's short name.
		/// </summary>
		public string ExceptionType => Exception.GetType().Name;

		/// <summary>
		/// Gets the exception message.
		/// </summary>
		public string ExceptionMessage => Exception.Message;

		/// <summary>
		/// Initializes a new instance of the <see cref="FileOperationAttemptExceptionEventArgs" /> class.
		/// </summary>
		/// <param name="callsite">The callsite name for identifiability.</param>
		/// <param name="path">The path.</param>
		/// <param name="attempt">The current attempt number.</param>
		/// <param name="totalAttempts">
		/// The total number of attempts to be made before <see cref="IOException" /> will be thrown and
		/// this class will lose visibility of the operation.
		/// </param>
		/// <param name="exception">The exception.</param>
		public FileOperationAttemptExceptionEventArgs(string callsite, string path, int attempt, int totalAttempts,
			Exception exception)
		{
			Callsite = callsite;
			Path = path;
			Attempt = attempt;
			TotalAttempts = totalAttempts;
			Exception = exception;
		}

		/// <summary>
		/// <see cref="object.ToString" />
		/// </summary>
		/// <returns>A <see cref="string" /> that represents this instance.</returns>
		public override string ToString()
		{
			return $"[{Callsite}] [{Path}] Attempt {Attempt}/{TotalAttempts} - {ExceptionType} - {ExceptionMessage}";
		}
	}

	/// <summary>
	/// An attempt accesses of a filesystem resource resulted in access control related errors. See
	/// <see cref="InsufficientPermissionErrorEventArgs.Exception" />.
	/// </summary>
	public class InsufficientPermissionErrorEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="InsufficientPermissionErrorEventArgs" /> class.
		/// </summary>
		/// <param name="ex">The exception.</param>
		public InsufficientPermissionErrorEventArgs(SystemException ex)
		{
			Exception = ex;
		}

		/// <summary>
		/// Gets the exception.
		/// </summary>
		public SystemException Exception { get; }
	}

	/// <summary>
	/// An attempt accesses of an LDAP resource resulted in access control related errors. See
	/// <see cref="InsufficientLdapPermissionErrorEventArgs.Exception" />.
	/// </summary>
	public class InsufficientLdapPermissionErrorEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="InsufficientLdapPermissionErrorEventArgs" /> class.
		/// </summary>
		/// <param name="ex">The exception.</param>
		public InsufficientLdapPermissionErrorEventArgs(LdapCallException ex)
		{
			Exception = ex;
		}


		/// <summary>
		/// Gets the exception.
		/// </summary>
		public LdapCallException Exception { get; }
	}

	/// <summary>
	/// The log level changed.
	/// </summary>
	public class LogVerbosityChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LogVerbosityChangedEventArgs" /> class.
		/// </summary>
		/// <param name="verbosity">The verbosity.</param>
		public LogVerbosityChangedEventArgs(LogVerbosity verbosity)
		{
			Verbosity = verbosity;
		}

		/// <summary>
		/// Gets the log verbosity.
		/// </summary>
		public LogVerbosity Verbosity { get; }
	}

	/// <summary>
	/// An error ocurred while handling a log verbosity update command. See <see cref="Error" />.
	/// </summary>
	public class LogVerbosityHandlingErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LogVerbosityHandlingErrorEventArgs" /> class.
		/// </summary>
		/// <param name="message">The friendly message.</param>
		/// <param name="error">The error.</param>
		/// <param name="isCritical">Whether the error was considered a failure that prevented the enforcement.</param>
		public LogVerbosityHandlingErrorEventArgs(string message, Exception error, bool isCritical)
		{
			Message = message;
			Error = error;
			IsCritical = isCritical;
		}

		/// <summary>
		/// Gets the friendly message.
		/// </summary>
		public string Message { get; }

		/// <summary>
		/// Gets the error.
		/// </summary>
		public Exception Error { get; }

		/// <summary>
		/// Gets whether the error was considered a failure that prevented the enforcement.
		/// </summary>
		public bool IsCritical { get; }
	}

	/// <summary>
	/// Shared settings were loaded successfully.
	/// </summary>
	public class SharedSettingsLoadedEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SharedSettingsLoadedEventArgs" /> class.
		/// </summary>
		/// <param name="settings">The settings.</param>
		public SharedSettingsLoadedEventArgs(SelmeRioSharedSettings settings)
		{
			Settings = settings;
		}

		/// <summary>
		/// Gets the settings.
		/// </summary>
		public SelmeRioSharedSettings Settings { get; }
	}
}
