/*
 * Reads a configuration value through HttpDI.GetConfigValue and falls back to def when that
 * returns null.
 */
namespace Briraria.Delo.App
{
  class ConfigWrap
  {
    public static string GetConfigValue(string section, string key, string instance = null, string def = null)
    {
      return HttpDI.GetConfigValue(section, key, instance) ?? def;
    }
  }
}
