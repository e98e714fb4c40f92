/*
 * Hands each skill state type (melee, Eldritch Blast, the hex spells, Misty Step, and the gun,
 * roll and bomb states) to Content.AddEntityState, one call per type inside a single Init. A type
 * left off this list is never handed over.
 */
using HexcasterMod.Modules;
using HexcasterMod.Survivors.Hexcaster.SkillStates;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterStates
    {
        public static void Init()
        {
            Content.AddEntityState(typeof(SlashCombo));
            Content.AddEntityState(typeof(RapierThrust));

            Content.AddEntityState(typeof(EldritchBlast));

            Content.AddEntityState(typeof(CastHex));
            Content.AddEntityState(typeof(ArmsOfHadar));
            Content.AddEntityState(typeof(HexbladesCurse));

            Content.AddEntityState(typeof(MistyStep));

            Content.AddEntityState(typeof(Shoot));

            Content.AddEntityState(typeof(Roll));
            Content.AddEntityState(typeof(ThrowBomb));
        }
    }
}
