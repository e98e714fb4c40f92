/*
 * A mastery achievement: granted when a run is won while playing RequiredCharacterBody on a
 * difficulty whose scaling is at least RequiredDifficultyCoefficient (3 is Monsoon). The game
 * only listens for the run's end while the local player is on that body.
 */
using RoR2;
using RoR2.Achievements;

namespace HexcasterMod.Modules.Achievements
{
    public abstract class BaseMasteryAchievement : BaseAchievement
    {
        public abstract string RequiredCharacterBody { get; }
        public abstract float RequiredDifficultyCoefficient { get; }

        public override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex(RequiredCharacterBody);
        }

        protected override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        protected override void OnBodyRequirementBroken()
        {
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnBodyRequirementBroken();
        }

        private void OnClientGameOverGlobal(Run run, RunReport runReport)
        {
            if (!runReport.gameEnding || !runReport.gameEnding.isWin)
            {
                return;
            }

            DifficultyDef difficultyDef = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
            if (difficultyDef != null && difficultyDef.scalingValue >= RequiredDifficultyCoefficient)
            {
                Grant();
            }
        }
    }
}
