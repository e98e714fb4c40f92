/*
 * Turns on RapierThrust's Lifedrinker branch: second swing finishes, heavier tuning, life-drinking
 * damage.
 */
using HexcasterMod.Survivors.Hexcaster.Components;
using R2API;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // RapierThrust empowered by the patron: a two-swing combo whose hits drink life.
    public class Lifedrinker : RapierThrust
    {
        protected override bool IsLifedrinker => true;
    }
}
