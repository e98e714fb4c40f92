namespace HexcasterMod.Survivors.Hexcaster.SkillStates {
    // The rapier thrust in its Lifedrinker form.
    public class Lifedrinker : RapierThrust
    {
        protected override bool IsLifedrinker => true;
    }
}
