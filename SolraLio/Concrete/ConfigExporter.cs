/*
 * Writes shared settings held on a directory object out to a JSON file. ExportConfig reads the
 * "url" attribute of the object at the distinguished name from AdContainerId, re-indents that
 * JSON, or serializes default SelmeRioSharedSettings when the attribute is missing or blank, then
 * creates the target folder and overwrites the file.
 */
using System;
using System.IO;
using SolraLio.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using Newtonsoft.Json;

namespace SolraLio.Concrete
{
	public class ConfigExporter : IConfigExporter
	{
		private readonly IAdDataAccessProvider adDataAccessProvider;

		public ConfigExporter(IAdDataAccessProvider adDataAccessProvider)
		{
			this.adDataAccessProvider = adDataAccessProvider;
		}

		public void ExportConfig(string filename)
		{
			var globalSettingsDn = AdContainerId.GarsaviaGlobalSettingsVersion();
			var globalOb = adDataAccessProvider.GetObjectByDn(globalSettingsDn.DistinguishedName.ToString(), new[] { "url" });
			var jsonText = globalOb?.Attributes["url"]?.Value?.AsString();

			if (!string.IsNullOrWhiteSpace(jsonText))
			{
				// Parsing into an untyped token and serializing it again only reformats the stored
				// text; text that is not valid JSON throws here, before any file is written.
				jsonText = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(jsonText), Formatting.Indented);
				Console.WriteLine("E4AD configuration loaded...");
			}
			else
			{
				jsonText = JsonConvert.SerializeObject(new SelmeRioSharedSettings(), Formatting.Indented);
				Console.WriteLine("E4AD configuration of current schema was not found. Exporting new, empty settings...");
			}

			var fullName = Path.GetDirectoryName(filename);
			// For a bare name such as "out.json" the directory part is empty, so no folder is
			// created and the file goes to the working directory.
			if (!string.IsNullOrWhiteSpace(fullName))
			{
				Directory.CreateDirectory(fullName);
			}

			File.WriteAllText(filename, jsonText);
			Console.WriteLine("E4AD configuration exported.");
		}
	}
}
