using BepInEx;
using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.Components;

namespace HexcasterMod
{
    //the plugin BepInEx loads: it sets up the survivor and hands its content to the game
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    [BepInDependency(ScepterCompat.guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class HexcasterPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.pelbelia.Hexcaster";
        public const string MODNAME = "Hexcaster";
        public const string MODVERSION = "1.0.0";

        public static HexcasterPlugin instance;

        void Awake()
        {
            instance = this;

            Log.Init(Logger);
            Log.Info($"[Hexcaster] loading {MODNAME} {MODVERSION}");

            // settings are bound from the survivor's setup, so the file goes in first
            Modules.Config.MyConfig = Config;

            new HexcasterSurvivor().Initialize();

            // the content collected above goes to the game when it loads its content
            new Modules.ContentPacks().Initialize();

            // runs only when its flag file is in the config folder
            HexcasterAutoTest.TryStart();
        }
    }
}
