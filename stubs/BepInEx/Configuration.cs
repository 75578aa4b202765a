// Stand-in for BepInEx.Configuration's ConfigFile: the plugin's config file (the plugin binds no setting, so nothing is written).
namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }
    }
}
