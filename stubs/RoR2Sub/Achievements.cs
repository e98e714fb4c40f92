// Stand-in for the game's achievements (game not available here): the attribute, the base class, and
// the local user's achievements, installed while a run lasts; a granted one unlocks its unlockable.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Achievements;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        protected bool meetsBodyRequirement;
        internal RegisterAchievementAttribute registration;
        private BodyIndex requiredBody = BodyIndex.None;

        public virtual void OnInstall() { requiredBody = LookUpRequiredBodyIndex(); }
        public virtual void OnUninstall() { if (meetsBodyRequirement) Track(BodyIndex.None); }
        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        protected virtual void OnBodyRequirementMet() { }
        protected virtual void OnBodyRequirementBroken() { }
        public void Grant() => AchievementManager.Grant(this);

        // the local user's body changed: the requirement is met while it is the required body
        internal void Track(BodyIndex body)
        {
            bool meets = requiredBody != BodyIndex.None && body == requiredBody;
            if (meets == meetsBodyRequirement) return;
            meetsBodyRequirement = meets;
            if (meets) OnBodyRequirementMet();
            else OnBodyRequirementBroken();
        }
    }
}

namespace RoR2
{
    public static class AchievementManager
    {
        public static readonly HashSet<string> unlocked = new HashSet<string>();
        private static readonly List<BaseAchievement> installed = new List<BaseAchievement>();

        // every achievement marked with RegisterAchievement that the user hasn't got yet
        internal static void Install()
        {
            // The prerequisite identifier and server tracker type are never read here, so every
            // registered achievement is installed at once; the game's manager holds back an
            // achievement until its prerequisite is done and sets up its server tracker.
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()))
            {
                var registration = (RegisterAchievementAttribute)Attribute.GetCustomAttribute(type, typeof(RegisterAchievementAttribute));
                if (registration == null || type.IsAbstract || unlocked.Contains(registration.unlockableRewardIdentifier)) continue;
                var achievement = (BaseAchievement)Activator.CreateInstance(type);
                achievement.registration = registration;
                achievement.OnInstall();
                installed.Add(achievement);
            }
            StandInLoop.frameStep += Track;
        }

        internal static void Uninstall()
        {
            StandInLoop.frameStep -= Track;
            foreach (BaseAchievement achievement in installed) achievement.OnUninstall();
            installed.Clear();
        }

        private static void Track()
        {
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser?.GetCurrentBody();
            foreach (BaseAchievement achievement in installed.ToArray()) achievement.Track(body ? body.bodyIndex : BodyIndex.None);
        }

        internal static void Grant(BaseAchievement achievement)
        {
            // Granting only records the unlockable and prints a line, whereas the game also shows
            // an achievement notification.
            if (!unlocked.Add(achievement.registration.unlockableRewardIdentifier)) return;
            System.Console.WriteLine($"Achievement unlocked: {achievement.registration.identifier} ({achievement.registration.unlockableRewardIdentifier})");
        }
    }
}
