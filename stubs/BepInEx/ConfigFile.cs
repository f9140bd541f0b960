// Stand-in for BepInEx 5 (plugin loader): a plugin's configuration file. The plugins import its
// namespace and bind no settings, so it holds none.
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
    }
}
