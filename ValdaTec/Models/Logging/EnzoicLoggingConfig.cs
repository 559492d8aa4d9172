/*
 * Tracks a logging verbosity and whether it differs from the first value ever assigned;
 * VerbosityChanged is false until a differing value is set.
 */
using Newtonsoft.Json;

namespace ValdaTec.Models.Logging
{
	public class GarsaviaLoggingConfig
	{
		[JsonIgnore] private LogVerbosity? verbosityInitialValue;
		[JsonIgnore] private LogVerbosity verbosityValue;

		[JsonIgnore] public bool VerbosityChanged => verbosityInitialValue.HasValue && !(verbosityInitialValue.Value == verbosityValue);

		public LogVerbosity Verbosity
		{
			get => verbosityValue;
			set
			{
				if (!verbosityInitialValue.HasValue) verbosityInitialValue = value;

				verbosityValue = value;
			}
		}
	}
}
