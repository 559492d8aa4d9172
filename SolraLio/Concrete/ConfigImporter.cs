/*
 * Replaces the shared part of the stored composite settings with settings read from a JSON file.
 * The local settings already stored are kept, or defaults are used when Load returns nothing, and
 * a new logging config object is paired with them before saving.
 */
using System;
using System.IO;
using SolraLio.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using Newtonsoft.Json;

namespace SolraLio.Concrete
{
	public class ConfigImporter : IConfigImporter
	{
		private readonly ICompositeSettingsProvider settingsProvider;

		public ConfigImporter(ICompositeSettingsProvider settingsProvider)
		{
			this.settingsProvider = settingsProvider;
		}

		public void ImportConfig(string filename)
		{
			// A missing file only prints a message; nothing is loaded or saved.
			if (!File.Exists(filename))
			{
				Console.WriteLine($"Input file {filename} not found.");
			}
			else
			{
				var settings1 = JsonConvert.DeserializeObject<SelmeRioSharedSettings>(File.ReadAllText(filename));
				// Loading first keeps the machine's existing local settings, so an import changes
				// only the shared part.
				var currentSettings = this.settingsProvider.Load()?.LocalSettings ?? new ValdaTec.Models.DataStorage.Local.Settings.SelmeRioLocalSettings();
				var settings2 = new ValdaTec.Models.DataStorage.Settings.SelmeRioCompositeSettings(settings1, currentSettings, new ValdaTec.Models.Logging.GarsaviaLoggingConfig());
				this.settingsProvider.Save(settings2);
			}
		}
	}
}
