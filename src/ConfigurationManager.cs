using System.Collections.Specialized;

namespace Minotia.Configuration
{
  public static class ConfigurationManager
  {
    /// <summary>
    /// The appSettings of the program's configuration file.
    /// </summary>
    public static NameValueCollection ServiceAppSettings
    {
      get { return System.Configuration.ConfigurationManager.AppSettings; }
    }
  }
}
