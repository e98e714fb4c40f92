using BepInEx;

namespace HexcasterMod
{
    //the plugin BepInEx loads: it sets up the survivor and hands its content to the game
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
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
        }
    }
}
