/*
 * Registers an upgraded special skill with the Ancient Scepter item and reads that item's index,
 * keeping every use of the AncientScepter library inside these two methods.
 */
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Skills;
using AncientScepter;

namespace HexcasterMod.Survivors.Hexcaster
{
    /// <summary>
    /// The Ancient Scepter bridge - kept in its own methods with no inlining, so the soft dependency
    /// is only touched when these are actually called
    /// </summary>
    public static class ScepterCompat
    {
        public const string guid = "com.DestroyedClone.AncientScepter";

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void Register(SkillDef scepterSkillDef)
        {
            try
            {
                // Binds the skill to HexcasterBody's special slot as variant 0; success, refusal
                // or an exception is only logged.
                bool ok = ItemBase<AncientScepterItem>.instance.RegisterScepterSkill(scepterSkillDef, "HexcasterBody", SkillSlot.Special, 0);
                Log.Info("Ancient Scepter: The Patron's Dominion " + (ok ? "registered" : "not registered"));
            }
            catch (System.Exception e)
            {
                Log.Warning("Ancient Scepter support failed: " + e.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static ItemIndex ScepterItem()
        {
            // There is no catch here, so any exception goes to the caller.
            return ItemBase<AncientScepterItem>.instance.ItemDef.itemIndex;
        }
    }
}
