using RoR2.Orbs;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    /// <summary>
    /// Hadar's lightning tendril: a GenericDamageOrb travelling at a fixed speed and showing
    /// <see cref="orbEffect"/> on its way to the target.
    /// </summary>
    public class HadarTendrilOrb : GenericDamageOrb
    {
        /// <summary>Effect prefab shown while the orb travels.</summary>
        public static GameObject orbEffect;

        public override void Begin()
        {
            // Set before base.Begin, which uses the speed to work out the travel duration.
            speed = 70f;
            base.Begin();
        }

        public override GameObject GetOrbEffect()
        {
            // When this is null, no travel effect is shown.
            return orbEffect;
        }
    }
}
