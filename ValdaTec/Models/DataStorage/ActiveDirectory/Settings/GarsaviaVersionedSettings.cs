namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
	//Not every settings class will or should implement this, however it will be required to implement this
	//   for latest settings crawled from SettingsCrawler.Load()
	public class GarsaviaVersionedSettings
	{
		/// <summary>
		/// Classes that inherit from this expose their settings version here.
		/// </summary>
		public int Version { get; set; }
	}
}
