/*
 * The upgraded curse, identical to the base except that Scepter is true.
 */
namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // The Scepter's curse — the same burst, boosted, with a longer Cursebrand.
    public class HexbladesDominion : HexbladesCurse
    {
        protected override bool Scepter => true;
    }
}
