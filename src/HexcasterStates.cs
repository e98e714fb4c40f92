/*
 * Registers each of Hexcaster's skill state types with the mod's content so the game can run them.
 */
using HexcasterMod.Modules;
using HexcasterMod.Survivors.Hexcaster.SkillStates;

namespace HexcasterMod.Survivors.Hexcaster
{
    //entity state registration: the states have to be in the content pack
    public static class HexcasterStates
    {
        /// <summary>
        /// Call this before the content pack is built, so each state listed is registered once.
        /// </summary>
        public static void Init()
        {
            Content.AddEntityState(typeof(RapierThrust));
            Content.AddEntityState(typeof(EldritchBlast));
            Content.AddEntityState(typeof(HexbladesCurse));
            Content.AddEntityState(typeof(HexbladesDominion));
            Content.AddEntityState(typeof(MistyStep));
            Content.AddEntityState(typeof(Lifedrinker));
            Content.AddEntityState(typeof(GraspOfHadar));
            Content.AddEntityState(typeof(ArmorOfAgathys));
            Content.AddEntityState(typeof(HungerOfHadar));
            Content.AddEntityState(typeof(Hexbreaker));
            Content.AddEntityState(typeof(EldritchStorm));

            Content.AddEntityState(typeof(CastHex));
            Content.AddEntityState(typeof(ArmsOfHadar));
        }
    }
}
