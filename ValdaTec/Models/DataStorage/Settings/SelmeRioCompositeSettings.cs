/*
 * Bundles shared, local and logging settings into one mutable object; RestClientSettings reads its
 * values from it.
 */
using ValdaTec.InternalLibraries.Diffing;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Models.Logging;

namespace ValdaTec.Models.DataStorage.Settings
{
	public class SelmeRioCompositeSettings
	{
		public SelmeRioSharedSettings SharedSettings { get; set; }
		public SelmeRioLocalSettings  LocalSettings  { get; set; }
		public GarsaviaLoggingConfig       LoggingConfig  { get; set; }



		/// <summary>
		/// Stores the given objects without null checks or copying, so they stay shared with the
		/// caller.
		/// </summary>
		public SelmeRioCompositeSettings(SelmeRioSharedSettings sharedSettings, SelmeRioLocalSettings localSettings, GarsaviaLoggingConfig loggingConfig)
		{
			SharedSettings = sharedSettings;
			LocalSettings  = localSettings;
			LoggingConfig  = loggingConfig;
		}



		/// <summary>
		/// The parameterless constructor chains to the main one, passing a fresh default instance
		/// of each of the three parts.
		/// </summary>
		public SelmeRioCompositeSettings() : this(new SelmeRioSharedSettings(), new SelmeRioLocalSettings(), new GarsaviaLoggingConfig())
		{
		}
	}
}
