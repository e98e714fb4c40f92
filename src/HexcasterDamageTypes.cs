/*
 * Reserves four modded damage types through R2API's DamageAPI and keeps them in static fields, so
 * other code can tag and recognise the character's hits. Init must run before those fields are
 * used.
 */
using BepInEx;
using HexcasterMod;
using RoR2;
using UnityEngine;
using R2API;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterDamageTypes
    {
        //applying a Hex
        public static DamageAPI.ModdedDamageType applyHex;
        //Lifedrinker's drain
        public static DamageAPI.ModdedDamageType lifedrink;
        //the Grasp's pull
        public static DamageAPI.ModdedDamageType graspPull;
        //the Patron's eldritch arcs
        public static DamageAPI.ModdedDamageType patronArc;

        public static void Init()
        {
            applyHex = DamageAPI.ReserveDamageType();
            lifedrink = DamageAPI.ReserveDamageType();
            graspPull = DamageAPI.ReserveDamageType();
            patronArc = DamageAPI.ReserveDamageType();
        }
    }
}
