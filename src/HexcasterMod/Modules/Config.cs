/*
 * Binds the mod's settings to its config file. The plugin hands its ConfigFile to MyConfig in
 * Awake, before anything binds. The min, max and restartRequired arguments describe the setting
 * for an options menu; none is installed, so only the section, name, default and description
 * reach the file.
 */
using BepInEx.Configuration;

namespace HexcasterMod.Modules
{
    public static class Config
    {
        public static ConfigFile MyConfig;

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "", bool restartRequired = false)
        {
            return MyConfig.Bind(section, name, defaultValue, description);
        }

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, float min, float max, string description = "", bool restartRequired = false)
        {
            return MyConfig.Bind(section, name, defaultValue, description);
        }
    }
}
