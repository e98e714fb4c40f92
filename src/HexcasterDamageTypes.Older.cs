using R2API;

namespace HexcasterMod.Survivors.Hexcaster
{
    // custom damage type marking hits that apply Hex
    public static class HexcasterDamageTypes
    {
        /// <summary>
        /// This stays unset until Init runs, which must happen before the blast projectile adds it.
        /// </summary>
        public static DamageAPI.ModdedDamageType applyHex;

        public static void Init()
        {
            applyHex = DamageAPI.ReserveDamageType();
        }
    }
}
