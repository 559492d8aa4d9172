/*
 * Holds imported client settings as nested objects. Each constructor creates its child, so a new
 * instance always has a non-null Local.Proxy with empty host, user and password and port 8080.
 */
namespace CalroFen.Models
{
  public class ImportClientSettings
  {
    public ImportClientSettings()
    {
      Local = new LocalSettings();
    }

    /// <summary>
    /// The setter accepts any value, including null, so the non-null guarantee holds only until the
    /// property is reassigned.
    /// </summary>
    public LocalSettings Local { get; set; }

    public class LocalSettings
    {
      public LocalSettings()
      {
        Proxy = new ProxySettings();
      }

      public ProxySettings Proxy { get; set; }

      public class ProxySettings
      {
        public ProxySettings()
        {
          // defaults to mirror what is expected during upgrade.

          ServerHost = string.Empty;
          ServerPort = 8080;
          Username = string.Empty;
          Password = string.Empty;
        }

        public string ServerHost { get; set; }

        public int ServerPort { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
      }
    }
  }
}
